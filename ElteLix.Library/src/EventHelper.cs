/*
 * Raises events with a null check, so having no subscribers is not an error. Invoke calls the
 * delegate directly: subscribers run in order on the caller's thread, and an exception stops the
 * rest and reaches the caller. InvokeAsync queues each subscriber separately on the thread pool,
 * so subscribers may run concurrently and in no fixed order.
 */
using System;
using System.Threading;

namespace ElteLix.Library
{
    /// <summary>
    /// Raises events: Invoke on the caller's thread, InvokeAsync with each subscriber on a pool
    /// thread (a subscriber's exception is logged). A null handler (no subscribers) does nothing.
    /// </summary>
    public static class EventHelper
    {
        public static void Invoke<T>(EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public static void Invoke(EventHandler handler, object sender, EventArgs e)
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public static void InvokeAsync<T>(EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            if (handler != null)
            {
                // GetInvocationList takes a snapshot, so subscribers added after this call are not
                // queued.
                foreach (EventHandler<T> subscriber in handler.GetInvocationList())
                {
                    QueueSubscriber(() => subscriber(sender, e));
                }
            }
        }

        public static void InvokeAsync<T>(EventHandler handler, object sender, T e) where T : EventArgs
        {
            if (handler != null)
            {
                foreach (EventHandler subscriber in handler.GetInvocationList())
                {
                    QueueSubscriber(() => subscriber(sender, e));
                }
            }
        }

        private static void QueueSubscriber(Action call)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    call();
                }
                catch (Exception exception)
                {
                    // The exception is logged and not rethrown, because an unhandled exception on
                    // a pool thread ends the process; other subscribers are unaffected.
                    Log.ReportException(exception);
                }
            });
        }
    }
}
