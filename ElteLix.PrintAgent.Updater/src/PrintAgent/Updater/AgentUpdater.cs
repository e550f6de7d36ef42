using System;
using System.Threading;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// Runs an updater on a background thread and reports its progress and result to the progress
    /// UI through the notification server.
    /// </summary>
    public static class AgentUpdater
    {
        public static Thread StartUpdater(Usage usage, UpdaterBase updater)
        {
            Helper.InitializeNotificationServer();

            var thread = new Thread(() =>
            {
                bool success = false;
                try
                {
                    // The update goes on when no progress UI answers within 2 seconds.
                    if (!Helper.NotificationServer.WaitForClientReady(2000))
                        Logger.Log("[AgentUpdater](StartUpdater) No active ProgressUI client detected in 2 seconds");
                    Thread.Sleep(200); // lets the client see the first notification

                    updater.Run();
                    success = true;
                }
                catch (Exception e)
                {
                    string reason = e is UpdateException ? ((UpdateException)e).Reason.Description() : e.Message;
                    Logger.LogError(e, "[AgentUpdater](StartUpdater) {0} failed: {1}", usage.ExecutionType, reason);
                    Helper.NotifyProgress(reason);
                    Helper.NotifyError("{0} {1} failed.\r\n\r\n{2}", Helper.BrandedApplicationTitle, usage.ExecutionType, reason);
                }

                Thread.Sleep(200); // keeps the last progress line visible
                Helper.NotifyClose(string.Format("{0} {1}", usage.ExecutionType, success ? "succeeded" : "failed"));
            });
            thread.Start();
            return thread;
        }
    }
}
