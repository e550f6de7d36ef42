/*
 * Base for anything that takes events. Receive enqueues each event the subclass accepts and makes
 * sure one thread-pool worker drains the queue in arrival order, calling Process on each event.
 * The running flag allows at most one drain loop per receiver at a time, so Process calls on the
 * same receiver never overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.Eventing
{
    public abstract class EventReceiver : IEventProcessor, IEventAcceptor
    {
        private readonly Queue<IEvent> _events = new Queue<IEvent>();
        /// <summary>
        /// 0 while idle and 1 while a drain worker is scheduled or running; it is changed only
        /// through Interlocked.
        /// </summary>
        private long running = 0;

        public abstract void Process(IEvent e);
        public abstract bool Accepted(IEvent e);

        public void Receive(IEvent e)
        {
            if (this.Accepted(e))
            {
                lock (this._events)
                {
                    this._events.Enqueue(e);
                }
                this.ProcessCurrentEvents();
            }
        }

        public void Clear()
        {
            lock (this._events)
            {
                this._events.Clear();
            }
        }

        private void ProcessCurrentEvents()
        {
            // Only the caller that flips the flag from 0 to 1 starts a worker; any other caller
            // relies on the running worker to pick up the event it just enqueued.
            if (Interlocked.CompareExchange(ref this.running, 1L, 0L) == 0L)
            {
                ThreadPool.QueueUserWorkItem(
                    (state) =>
                        {
                            while (true)
                            {
                                IEvent e = null;
                                lock (this._events)
                                {
                                    if (this._events.Count == 0)
                                    {
                                        // The flag is cleared while the queue lock is still held,
                                        // so an event enqueued after this empty check finds 0 and
                                        // starts a new worker, and no event is left waiting.
                                        Interlocked.CompareExchange(ref this.running, 0L, 1L);
                                        break;
                                    }
                                    e = this._events.Dequeue();
                                }

                                try
                                {
                                    // Exceptions from Process are logged, so the loop keeps
                                    // draining and the flag is still reset when the queue empties.
                                    this.Process(e);
                                }
                                catch (System.Exception ex)
                                {
                                    ElteLix.AssetManagement.Library.Logging.Logger.LogError(ex,
                                        "[EventReceiver] (ProcessCurrentEvents)");
                                }
                            }
                        }, null);
            }
        }
    }
}
