using System;
using System.Security.Principal;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// Provides access to the request and response objects used by the HttpListener class.
	/// </summary>
	public sealed class HttpListenerContext
	{
		internal string ErrorMessage;
		internal int ErrorStatus;
		internal int Reuses;
		private object lockObj = new Object();
		/// <summary>
		/// Set once and never cleared, so each context carries exactly one response.
		/// </summary>
		private volatile bool responseReady;

		internal HttpListenerContext()
		{
			Request = new HttpListenerRequest(this);
			Response = new HttpListenerResponse(this);
		}

		/// <summary>
		/// Gets the HttpListenerRequest that represents a client's request for a resource.
		/// </summary>
		public HttpListenerRequest Request { get; private set; }

		/// <summary>
		/// Gets the HttpListenerResponse object that will be sent to the client in response to the client's request.
		/// </summary>
		public HttpListenerResponse Response { get; private set; }

		/// <summary>
		/// Gets the object used to obtain identity, authentication information, and security roles for the client whose request is represented by this HttpListenerContext object. (it is always null)
		/// </summary>
		public IPrincipal User { get; private set; }
		
		internal bool WaitForResponse(int millisecondsTimeout)
		{
			lock (lockObj) {
				// The flag is checked under the lock, so a signal sent before this wait is not
				// lost.
				if (!responseReady) {
					System.Threading.Monitor.Wait(lockObj, millisecondsTimeout);
				}
				// Returns false only when a finite timeout expired before the signal.
				return responseReady;
			}
		}
		internal void SignalResponseReady()
		{
			lock (lockObj) {
				responseReady = true;
				// Pulse wakes only one waiting thread.
				System.Threading.Monitor.Pulse(lockObj);
			}
		}
	}

}
