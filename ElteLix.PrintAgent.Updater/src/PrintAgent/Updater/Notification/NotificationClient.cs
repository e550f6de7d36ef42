/*
 * Runs a background thread that receives progress notifications and passes each one to an
 * INotificationHandler, replying to questions through feedback messages. Start and Stop flip the
 * running flag atomically. The listener loop rechecks that flag between receives, so Stop returns
 * only after the current receive and handler call finish. Dispose calls Stop before the base
 * cleanup.
 */
using System;
using System.Threading;

namespace ElteLix.PrintAgent.Updater.Notification
{
    /// <summary>
    /// A client to handler incoming notification messages.
    /// </summary>
    public class NotificationClient : NotificationChannel
    {
        /// <summary>
        /// Handler methods run on the listener thread, not on the caller's thread.
        /// </summary>
        private readonly INotificationHandler notificationHandler;
        private Thread listenerThread;
        /// <summary>
        /// 0 means stopped and 1 means running; it only changes through Interlocked so concurrent
        /// Start and Stop calls cannot both succeed.
        /// </summary>
        private int running;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="handler">INotificationHandler callback</param>
        public NotificationClient(INotificationHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            notificationHandler = handler;
        }

        /// <summary>
        /// Start this client. This method will create a thread to handle notification messages.
        /// </summary>
        public void Start()
        {
            // Only the caller that moves 0 to 1 creates a thread, so a repeated Start never starts
            // a second listener.
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                Logger.Log("[NotificationClient](Start) NotificationClient already started");
                return;
            }

            Logger.Log("starting NotificationClient listener");

            // A background thread does not keep the process alive if Stop is never called.
            listenerThread = new Thread(Listener)
            {
                IsBackground = true
            };
            listenerThread.Start();
        }

        /// <summary>
        /// Stop this client. This method shuts down the listener thread.
        /// </summary>
        public void Stop()
        {
            // Stop before Start, or a second Stop, returns here, so a null or finished
            // listenerThread is never joined.
            if (Interlocked.CompareExchange(ref running, 0, 1) != 1)
            {
                Logger.Log("[NotificationClient](Start) NotificationClient already stopped");
                return;
            }

            // Waits until the loop sees running as 0, which happens only after any pending
            // ReceiveNotification and handler call return.
            listenerThread.Join();

            Logger.Log("NotificationClient listener stopped");
        }

        /// <summary>
        /// Clean up client side resources.
        /// </summary>
        /// <param name="disposing">true when called from Dispose</param>

        protected override void Dispose(bool disposing)
        {
            Stop();
            base.Dispose(disposing);
        }

        private void Listener()
        {
            Logger.Log("NotificationClient listener started");
            // Say hello
            var greeting = new ProgressNotification
            {
                Type = ProgressNotification.NotificationType.Acknowledge,
                Message = "Client Ready"
            };
            // The Acknowledge greeting is posted once, before any notification is read.
            PostFeedback(greeting);

            while (running != 0)
            {
                // A null result is skipped and the loop rechecks running.
                ProgressNotification notification = ReceiveNotification();
                if (notification != null)
                {
                    // Acknowledge and Answer types have no case here and are dropped.
                    switch (notification.Type)
                    {
                        case ProgressNotification.NotificationType.Close:
                            notificationHandler.OnCloseMessage(notification.Message);
                            break;
                        case ProgressNotification.NotificationType.Display:
                            notificationHandler.OnNotifyProgress(
                                notification.Message, notification.Current, notification.Total);
                            break;
                        case ProgressNotification.NotificationType.Question:
                            string answer =
                                notificationHandler.OnShowMessageBox(notification.Message, notification.MessageBoxButtons);
                            // The reply keeps the request's Id so the server's ReceiveFeedback for
                            // that Id can match it; a null answer is written as an empty string by
                            // WriteTo.
                            var feedback = new ProgressNotification
                            {
                                Id = notification.Id,
                                Type = ProgressNotification.NotificationType.Answer,
                                Message = answer,
                            };
                            PostFeedback(feedback);
                            break;
                    }
                }
            }
        }
    }
}
