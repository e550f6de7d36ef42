using System;
using System.Linq;
using System.Threading;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common
{
    /// <summary>
    /// While it lives, closes the program's UI (WPF or Windows Forms) when the updater signals the
    /// global shutdown event (<see cref="SignalShutdown"/>).
    /// </summary>
    public sealed class ShutdownEventHandler : IDisposable
    {
        public const string ShutdownEventName = "Global\\8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956-ShutdownEvent";

        private readonly EventWaitHandle shutdownEvent;
        private readonly RegisteredWaitHandle registeredWait;

        public ShutdownEventHandler()
        {
            this.shutdownEvent = Utility.CreateSecuredEvent(ShutdownEventName);
            this.registeredWait = ThreadPool.RegisterWaitForSingleObject(this.shutdownEvent, (state, timedOut) => OnShutdownSignalled(), null, Timeout.Infinite, true);
        }

        /// <summary>
        /// Asks every program listening on the event to close; does nothing when none listens.
        /// </summary>
        public static void SignalShutdown(string eventName)
        {
            if (EventWaitHandle.TryOpenExisting(eventName, out EventWaitHandle shutdownEvent))
            {
                using (shutdownEvent)
                {
                    shutdownEvent.Set();
                }
            }
        }

        public void Dispose()
        {
            this.registeredWait.Unregister(null);
            this.shutdownEvent.Dispose();
        }

        private static void OnShutdownSignalled()
        {
            Logger.Log("[ShutdownEventHandler] Shutdown requested, closing the application.");
            bool isWpf = AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "PresentationFramework")
                && ShutdownWpfApplication();
            if (!isWpf)
            {
                System.Windows.Forms.Application.Exit();
            }
        }

        private static bool ShutdownWpfApplication()
        {
            var application = System.Windows.Application.Current;
            application?.Dispatcher.BeginInvoke(new Action(application.Shutdown));
            return application != null;
        }
    }
}
