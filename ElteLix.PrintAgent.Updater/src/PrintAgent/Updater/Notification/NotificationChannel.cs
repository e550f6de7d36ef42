/*
 * Carries progress notifications one way and feedback the other way between processes, through
 * named kernel objects in the global namespace that processes in different sessions can share. A
 * mutex guards one 4096-byte shared memory block, which holds a single ProgressNotification that
 * both directions overwrite. An auto-reset event announces each notification, and a manual-reset
 * event announces feedback and stays set until it has been read. Only an administrator process
 * creates the memory block; the other side opens it on first use and sleeps 200 ms whenever it is
 * still missing. A received Question is acknowledged at once with an Acknowledge feedback carrying
 * the same Id.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ElteLix.PrintAgent.Updater.Notification
{
    /// <summary>
    /// Notification Channel for communication between server and client processes
    /// </summary>
    ///
    public class NotificationChannel : IDisposable
    {
        /// <summary>
        /// 200 millisecond.
        /// </summary>
        public  const int DefaultTimeout = 200;

        /// <summary>
        /// This is the capacity of the shared block that ProgressNotification.CreateFrom and
        /// WriteTo use, for messages in both directions.
        /// </summary>
        private const int MemoryFileSize = 4096;

        /// <summary>
        /// The "Global\" prefix puts every object in the global kernel namespace, so a process in
        /// session 0 and a user-session UI open the same objects.
        /// </summary>
        private const string prefix = "Global\\PrintAgent notification - ";
        private const string MutexName = prefix + "mutex";
        private const string NotifyEventName = prefix + "notify event";
        private const string FeedbackEventName = prefix + "feedback event";
        private const string MemoryMappedFileName = prefix + "memory mapped file";

        private Mutex mutex;
        private EventWaitHandle notifyEvent;
        private EventWaitHandle feedbackEvent;
        private MemoryMappedFile memoryMappedFile;

        /// <summary>
        /// Constructor
        /// </summary>
        public NotificationChannel()
        {
            Initialize();
        }

        private void Initialize()
        {
            bool createdNew;

            //VERY IMPORTANT: this is required to be deny access to a non-elevated process.
            //DO NOT DELETE THIS!!
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(new MutexAccessRule(sid, (MutexRights.Synchronize | MutexRights.Modify), AccessControlType.Allow));
            // The mutex is not taken by either side at construction. The first process to create
            // an object sets its security; later processes open the existing object, and the
            // createdNew result is not used.
            mutex = new Mutex(false, MutexName, out createdNew, mutexSecurity);

            var eventWaitHandlesecurity = new EventWaitHandleSecurity();
            eventWaitHandlesecurity.AddAccessRule(new EventWaitHandleAccessRule(sid, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            // Auto-reset: one successful wait consumes the signal, so each PostNotification wakes
            // at most one ReceiveNotification.
            notifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, NotifyEventName, out createdNew, eventWaitHandlesecurity);
            // Manual-reset: the signal stays until ReceiveFeedback resets it, so PostFeedback can
            // see a feedback that has not been read yet.
            feedbackEvent = new EventWaitHandle(false, EventResetMode.ManualReset, FeedbackEventName, out createdNew, eventWaitHandlesecurity);

            var windowsIdentity = WindowsIdentity.GetCurrent();
            var windowsPrincipal = new WindowsPrincipal(windowsIdentity);
            // A process without the Administrator role leaves the block null here and opens it
            // later in MemoryMappingIsReady, once an administrator side has created it.
            if (windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                var ms = new MemoryMappedFileSecurity();
                ms.AddAccessRule(new AccessRule<MemoryMappedFileRights>(sid, MemoryMappedFileRights.ReadWrite, AccessControlType.Allow));
                memoryMappedFile = MemoryMappedFile.CreateOrOpen(MemoryMappedFileName, MemoryFileSize, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, ms, HandleInheritability.None);
            }
        }

        private ProgressNotification ReadNotification()
        {
            ProgressNotification notification = null;
            // A read gives null when the block is still missing or when the mutex is not free
            // within 200 ms. Reads are not retried, unlike writes.
            if (MemoryMappingIsReady())
            {
                Synchronise(() =>
                {
                    notification = ProgressNotification.CreateFrom(memoryMappedFile);
                });
            }
            else
            {
                Logger.Log("[NotificationChannel](ReadNotification) Memory file not yet created");
            }
            return notification;
        }

        private void WriteNotification(ProgressNotification notification)
        {
            if (MemoryMappingIsReady())
            {
                // The write is retried until the mutex is acquired, each try waiting up to 200 ms,
                // so a write blocks rather than being dropped once the block exists.
                while (!Synchronise(() =>
                {
                    notification.WriteTo(memoryMappedFile);
                }))
                {
                    Logger.Log("[NotificationChannel](WriteNotification) Mutex not acquired, retrying");
                }
            }
            else
            {
                Logger.Log("[NotificationChannel](WriteNotification) Memory file not yet created");
            }
        }

        private bool MemoryMappingIsReady()
        {
            // After Dispose the mutex is null, so a disposed channel no longer tries to open the
            // block.
            if (memoryMappedFile == null && mutex != null)
            {
                try
                {
                    memoryMappedFile = MemoryMappedFile.OpenExisting(MemoryMappedFileName, MemoryMappedFileRights.ReadWrite);
                }
                catch
                {
                    // A failed open costs the caller 200 ms, so a receive can take longer than its
                    // own timeout while the block is still missing.
                    Thread.Sleep(DefaultTimeout); // avoids busy loop
                }
            }
            return memoryMappedFile != null;
        }
        private bool Synchronise(Action action)
        {
            bool signalled = false;
            try
            {
                signalled = mutex.WaitOne(DefaultTimeout);
            }
            catch (AbandonedMutexException)
            {
                // lock was abandoned by a process that died (shouldnt happen, but apparently sometimes does)
                signalled = true;
            }

            // Ownership comes either from the wait or from an abandoned mutex, which the catch
            // treats as acquired. Either way the release below is owed.
            if (signalled)
            {
                try
                {
                    action();
                }
                finally
                {
                    // The release is in finally, so an exception from reading or writing the block
                    // does not leave the mutex held across processes.
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Posts a notification
        /// </summary>
        /// <param name="notification">notification to post</param>
        public void PostNotification(ProgressNotification notification)
        {
            Logger.Log("[NotificationChannel] (PostNotification) Posting " + notification.Type.ToString() + ": " + notification.Message);
            // Clearing feedback before writing keeps an old feedback from being taken as the
            // answer to this notification.
            feedbackEvent.Reset();
            WriteNotification(notification);
            // The event is set only after the write, so the woken receiver reads the new content.
            // Sleep(0) then gives up the rest of the time slice so the receiver can run.
            notifyEvent.Set();
            Thread.Sleep(0);
        }

        /// <summary>
        /// Receives notifications
        /// </summary>
        /// <param name="timeoutInMilliseconds">maximum time to wait for a notification</param>
        /// <returns>notification (if received)</returns>
        public ProgressNotification ReceiveNotification(int timeoutInMilliseconds = DefaultTimeout)
        {
            ProgressNotification notification = null;
            if (notifyEvent.WaitOne(timeoutInMilliseconds))
            {
                notification = ReadNotification();
                //create acknowledge and post
            }
            // The Acknowledge is written into the same block, replacing the Question there, and it
            // carries the Question's Id so the sender's ReceiveFeedback for that Id matches it.
            if ((notification != null) && (notification.Type == ProgressNotification.NotificationType.Question))
            {
                var acknowledgement = new ProgressNotification
                {
                    Id = notification.Id,
                    Type = ProgressNotification.NotificationType.Acknowledge
                };
                PostFeedback(acknowledgement);
                

            }
            if (notification != null)
            {
                Logger.Log("[NotificationChannel] (ReceiveNotification) Received {0} : {1}", notification.Type, notification.Message);
            }
            return notification;
        }

        /// <summary>
        /// Posts a feedback from server to client
        /// </summary>
        /// <param name="feedback">notification to post</param>
        public void PostFeedback(ProgressNotification feedback)
        {
            // While the feedback event is still set, an earlier feedback has not been read. The
            // loop waits up to 4 × 200 = 800 ms for it to clear and then writes anyway.
            for (var i = 0; i < 4; i++)
            {
                if (!feedbackEvent.WaitOne(0))
                {
                    break;
                }
                Thread.Sleep(DefaultTimeout);
            }

            Logger.Log("[NotificationChannel] (PostFeedback) Posting {0} : {1}", feedback.Type, feedback.Message);
            WriteNotification(feedback);
            // The manual-reset event stays signalled until the receiving side's ReceiveFeedback
            // resets it.
            feedbackEvent.Set();
            Thread.Sleep(0);
        }

        /// <summary>
        /// Receives a feedback from server to client
        /// </summary>
        /// <param name="notificationId">notification id to wait for a feedback.  If -1, wait for any feedback</param>
        /// <param name="timeoutInMilliseconds">maximum time to wait for a notification</param>
        /// <returns></returns>
        public ProgressNotification ReceiveFeedback(int notificationId, int timeoutInMilliseconds = DefaultTimeout)
        {
            ProgressNotification notification = null;
            if (feedbackEvent.WaitOne(timeoutInMilliseconds))
            {
                notification = ReadNotification();
                // The reset happens before the Id check, so a feedback with another Id is consumed
                // too. For example, a wait for Id 5 that finds Id 4 returns null, and the Id 4
                // feedback is gone.
                feedbackEvent.Reset();
               

                if (notification != null)
                {
                    Logger.Log("[NotificationChannel] (ReceiveFeedback) Received {0} : {1}", notification.Type, notification.Message);
                }
                if ((notification != null) && (notification.Id != notificationId) && (notificationId != -1))
                {
                    notification = null;
                }
            }
            return notification;
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "Batch Disposed")]
        protected virtual void Dispose(bool disposing)
        {
            // The same release runs from Dispose() and from the finalizer, whatever the disposing
            // flag says. Null fields are skipped, such as a memory block that a process without
            // the Administrator role never opened.
            foreach (IDisposable disposable in new IDisposable[] { mutex, notifyEvent, feedbackEvent, memoryMappedFile })
            {
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            // With the fields null, a second Dispose does nothing, and MemoryMappingIsReady no
            // longer reopens the block.
            mutex = null;
            notifyEvent = null;
            feedbackEvent = null;
            memoryMappedFile = null;
        }

        /// <summary>
        /// Class destructor.
        /// </summary>
        ~NotificationChannel()
        {
            Dispose(false);
        }
    }
}
