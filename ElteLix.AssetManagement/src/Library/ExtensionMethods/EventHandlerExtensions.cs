/*
 * Raises a generic event handler only when both the handler and the arguments are non-null, so
 * null arguments silently skip the call.
 */
using System;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class EventHandlerExtensions
    {
        public static void TryInvoke<T>(this EventHandler<T> eventHandler, object sender, T eventArgs) where T : EventArgs
        {
            if ((eventHandler != null) && (eventArgs != null))
                eventHandler(sender, eventArgs);
        }
    }
}
