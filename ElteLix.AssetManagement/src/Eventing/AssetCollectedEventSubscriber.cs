using System;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library.Eventing;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Eventing
{
    /// <summary>
    /// Subscribes to asset data collected events.
    /// </summary>
    public class AssetCollectedEventSubscriber : OperationEventSubscriber, IAssetDataCollectedEvent
    {
        public AssetCollectedEventSubscriber() : this(null, string.Empty)
        { }

        public AssetCollectedEventSubscriber(string eventSubPath) : this(eventSubPath, string.Empty)
        { }

        /// <summary>
        /// A null or empty sub-path passes null as the event path to the base, and any other value
        /// is prefixed with "AssetManagement/".
        /// </summary>
        public AssetCollectedEventSubscriber(string eventSubPath, string correlationIdentifier) :
            base(!string.IsNullOrEmpty(eventSubPath) ? $"AssetManagement/{eventSubPath}" : null, correlationIdentifier)
        { }

        /// <summary>
        /// Handlers are cleared once, on the first explicit dispose, so the subscriber no longer
        /// holds references to listeners.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(!IsDisposed)
                    AssetDataCollected = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Throws once disposed. Event names other than "AssetDataCollected" fall through to the
        /// base subscriber.
        /// </summary>
        public override void Process(IEvent e)
        {
            if (IsDisposed)
                throw new ObjectDisposedException("AssetCollectedEventSubscriber");

            Logger.LogVerbose(
                "[AssetCollectedEventSubscriber] (Process) process '{0}'", e.EventUri);

            switch (EventName(e))
            {
                case "AssetDataCollected":
                    // TryInvoke is used because AssetDataCollected may have no listeners. The
                    // event args are converted with As to the collected-data type.
                    AssetDataCollected.TryInvoke(this, e.EventArgs.As<AssetDataCollectedEventArgs>());
                    break;
                default:
                    base.Process(e);
                    break;
            }
        }

        public event EventHandler<AssetDataCollectedEventArgs> AssetDataCollected;

        #region Publish Event
        /// <summary>
        /// Publish event to EventPath.
        /// </summary>
        /// <param name="publishEvent">Broadcasting Event</param>
        /// <param name="sender">Sender object</param>
        /// <param name="eventName">Event Path to publish to</param>
        /// <param name="eventArgs">Data to pass to subscribers</param>
        public void PublishEvent(EventHandler<PublishEventArgs> publishEvent, object sender, string eventName, EventArgs eventArgs)
        {
            // The URI is built from this subscriber's EventPath, so the event goes under its own
            // path and not a global one.
            publishEvent.Publish(sender, EventSubscriber.CreateEventUri(EventPath, eventName), eventArgs);
        }

        /// <summary>
        /// Publish event to EventPath.
        /// </summary>
        /// <param name="correlationIdentifier">Correlation Id. Can be used by subscribers to ignore event from early subscription.</param>
        /// <param name="eventName">Event Path to publish to</param>
        /// <param name="eventArgs">Data to pass to subscribers</param>
        public void PublishEvent(string correlationIdentifier, string eventName, EventArgs eventArgs)
        {
             // The correlation id is part of the URI, which lets subscribers ignore events from an
             // earlier subscription.
             EventManager.Publish(new Library.Eventing.Event { EventUri = EventSubscriber.CreateEventUri(EventPath, eventName, correlationIdentifier), EventArgs = eventArgs });
        }
        #endregion
    }
}
