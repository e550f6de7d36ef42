/*
 * Process-wide hub that passes each published event on to every registered subscriber. Publish
 * hands the event to the singleton's inherited Receive, which queues it and later calls Process on
 * a thread-pool worker. Process snapshots the subscriber list under its lock and gives the event
 * to each subscriber's own Receive, so each subscriber filters and queues it on its own. A
 * subscriber leaves the list through Remove or by being disposed, because Add hooks its Disposed
 * event to Remove.
 */
using System.Collections.Generic;
using System.Linq;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public class EventManager : EventReceiver
    {
        /// <summary>
        /// Created once at type initialization; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static EventManager instance = new EventManager();

        private readonly IList<EventSubscriber> _eventSubscribers = new List<EventSubscriber>();

        private EventManager()
        {
        }

        public static EventManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The manager queues every event, and each subscriber's own Accepted does the filtering.
        /// </summary>
        public override bool Accepted(IEvent e)
        {
            return true;
        }

        public override void Process(IEvent e)
        {
            IEnumerable<EventSubscriber> eventSubscribers = null;

            lock (this._eventSubscribers)
            {
                // Copying under the lock lets Add and Remove run while the loop below calls
                // subscribers, including a subscriber that disposes itself and so removes itself
                // during the loop.
                eventSubscribers = this._eventSubscribers.ToList(); // thread safe copy
            }

            Logger.LogVerbose(
                "[EventManager] (Process) event {0}; subscribers {1}",
                e.EventUri,
                eventSubscribers.Count());

            eventSubscribers.ForEach(
                eventSubscriber =>
                    {
                        // A subscriber that throws is logged and skipped, so the subscribers after
                        // it still get the event.
                        try
                        {
                            eventSubscriber.Receive(e);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.LogError(ex, "[EventManager] (Process) subscriber '{0}' throws exception", eventSubscriber.EventPath);
                        }
                    });
        }

        public static void Publish(IEvent e)
        {
            Logger.LogVerbose("[EventManager] (Publish) event captured {0}", e.EventUri);
            Instance.Receive(e);
        }

        private void EventSubscriberDisposed(object sender, System.EventArgs e)
        {
            this.Remove(sender as EventSubscriber);
        }

        public void Add(EventSubscriber eventSubscriber)
        {
            // Null is ignored, and a subscriber already in the list is neither added twice nor
            // hooked to Disposed twice.
            eventSubscriber.IfNotNull(
                es =>
                    {
                        lock (this._eventSubscribers)
                        {
                            if (!this._eventSubscribers.Contains(es))
                            {
                                this._eventSubscribers.Add(es);
                                es.Disposed += this.EventSubscriberDisposed;
                            }
                        }
                    });
        }

        public void Remove(EventSubscriber eventSubscriber)
        {
            eventSubscriber.IfNotNull(es =>
                    {
                        lock (this._eventSubscribers)
                        {
                            // Unhooks the handler that Add attached; removing a subscriber that is
                            // not in the list changes nothing.
                            es.Disposed -= this.EventSubscriberDisposed;
                            this._eventSubscribers.Remove(es);
                        }
                    });
        }
    }
}
