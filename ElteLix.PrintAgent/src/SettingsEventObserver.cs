/*
 * Listens for a named auto-reset system event and refreshes settings synchronously each time it is
 * signalled. Start registers a repeating thread-pool wait on it; Stop unregisters and disposes it,
 * and both log failures instead of throwing.
 */
using System;
using System.Threading;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    internal static class SettingsEventObserver
    {
        public static void StartWaitingForInvalidateEvent()
        {
            try
            {
                // Opens the named event or creates it; auto-reset lets each Set release one wait
                // and then reset, so one signal triggers one refresh.
                waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset,
                    Constants.InvalidateSettingsEventName);

                WaitOrTimerCallback waitOrTimerCallback = delegate(object state, bool timedOut)
                {
                    // The 10-second timeout only wakes the registered wait periodically; such
                    // wakeups do nothing.
                    if (timedOut)
                        return;

                    Logger.LogVerbose("Handling settings cache invalidation signal from Agent Control");
                    SettingsManager.Instance.RefreshSettingsIfNeeded(DateTime.Now, synchronous: true);
                };

                registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                    waitHandle,
                    waitOrTimerCallback,
                    null,
                    10 * 1000, // set-timeout to 10s so we can gracefully stop on tear-down
                    executeOnlyOnce: false);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to register wait for SettingsInvalidationEventName! - !{0}!", ex.Message);
            }
        }

        public static void StopWaitingForInvalidateEvent()
        {
            try
            {
                // Unregistering with a null handle does not wait for a callback already running;
                // the fields are nulled, so a repeated Stop does nothing.
                registeredWaitHandle?.Unregister(null);
                registeredWaitHandle = null;
                waitHandle?.Dispose();
                waitHandle = null;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to unregister wait for SettingsInvalidationEventName! - !{0}!", ex.Message);
            }
        }

        static RegisteredWaitHandle registeredWaitHandle;
        static EventWaitHandle waitHandle;
    }
}
