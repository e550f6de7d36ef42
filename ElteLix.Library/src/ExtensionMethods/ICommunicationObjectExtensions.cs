/*
 * Closes a communication object, or aborts it instead when it is already faulted. If closing
 * throws, the object is aborted: timeout and communication exceptions are swallowed, and any other
 * exception is rethrown unless rethrowExceptions is false.
 */
using System.ServiceModel;

namespace ElteLix.Library.ExtensionMethods
{
	public static class ICommunicationObjectExtensions
	{
		public static void CloseRobust(this ICommunicationObject communicationObject, bool rethrowExceptions = true)
		{
			try
			{
				if (communicationObject.State == CommunicationState.Faulted)
				{
					communicationObject.Abort();
				}
				else
				{
					communicationObject.Close();
				}
			}
			catch (System.TimeoutException)
			{
				communicationObject.Abort();
			}
			catch (CommunicationException)
			{
				communicationObject.Abort();
			}
			catch (System.Exception)
			{
				communicationObject.Abort();

				if (rethrowExceptions)
				{
					throw;
				}
			}
		}
	}
}
