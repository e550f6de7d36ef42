/*
 * Raises the handler only when it has subscribers and the event arguments are non-null; otherwise
 * the call does nothing.
 */
using System;

namespace ElteLix.Library.ExtensionMethods
{
	public static class EventHandlerExtensions
	{
		public static void TryInvoke<T>(this EventHandler<T> eventHandler, object sender, T eventArgs) where T : EventArgs
		{
			if (eventHandler != null && eventArgs != null)
			{
				eventHandler(sender, eventArgs);
			}
		}
	}
}
