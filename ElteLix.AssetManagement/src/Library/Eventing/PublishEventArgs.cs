/*
 * Lets a component expose an EventHandler<PublishEventArgs> and raise it with an event URI and a
 * payload bundled together; Publish does nothing when no handler is attached.
 */
using System;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public class PublishEventArgs : EventArgs
    {
        public Uri EventUri { get; set; }
        public EventArgs EventArgs { get; set; }
    }

    public static class EventPublisherExtensions
    {
        public static void Publish(this EventHandler<PublishEventArgs> publishEvent, object sender,
            Uri eventUri, EventArgs eventArgs)
        {
            publishEvent.TryInvoke(
                sender,
                new PublishEventArgs
                    {
                        EventUri = eventUri,
                        EventArgs = eventArgs
                    });
        }
    }
}
