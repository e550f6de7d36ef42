/*
 * Runs the profiler as a single-instance process. A named global mutex turns away a second copy,
 * and the ProfilerEnabled setting gates startup. A named manual-reset event is then created, or
 * opened if it already exists, so another process can signal a stop. Profiler.Run blocks on that
 * event. The static profiler field is shared with the process-exit and unhandled-exception
 * handlers, which call Stop when the process ends outside the normal path. Main returns 0 after
 * Run returns, 1 when the profiler is disabled, and 2 when another instance holds the mutex or an
 * exception escapes.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ElteLix.PrintAgent.PrintTracker
{
    class Program
    {
        /// <summary>
        /// Stays null until Main assigns it, so OnNonGracefulExit does nothing if the process ends
        /// before the profiler is constructed.
        /// </summary>
        static Profiler profiler;
        /// <summary>
        /// The "Global\" prefix puts the event in the machine-wide kernel namespace, so processes
        /// in other sessions can open it by this name.
        /// </summary>
        const string SharedProfilerStopWaitHandleName = @"Global\ElteLix-ServerProfiler-Stop";
        const string ServerProfilerMutexName = @"Global\ElteLix.PrintAgent.PrintProfiler";

        static int Main()
        {
            Profiler.InitializeLogging();

            // Mutex that will ensure that we are the only profiler running within this environment
            bool mutexCreated;
            // The mutex is requested as initially owned; mutexCreated is false when the name
            // already exists, and that case ends with exit code 2 before any settings are read.
            using (Mutex mutex = new Mutex(true, ServerProfilerMutexName, out mutexCreated))
            {
                if (!mutexCreated)
                {
                    ElteLix.Library.Log.ReportWarning("[Program.Main] Another instance of the profiler is already running.");
                    Console.Error.WriteLine("[PrintProfiler] Another instance of the profiler is already running.");
                    return 2;
                }

                try
                {
                    if (!Settings.ProfilerEnabled)
                    {
                        ElteLix.Library.Log.ReportError("[Program.Main] The profiler is not enabled.");
                        Console.Error.WriteLine("[PrintProfiler] The profiler is not enabled.");
                        return 1;
                    }

                    EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
                    // The access rule lets authenticated users wait on and set the event. It takes
                    // effect only when this call creates the event; an existing event keeps its
                    // own security.
                    eventSecurity.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));

                    bool stopEventCreated;
                    // The event starts unsignaled, and manual reset keeps it signaled once set, so
                    // the stop request is not lost however many waits observe it.
                    using (EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, SharedProfilerStopWaitHandleName, out stopEventCreated, eventSecurity))
                    {
                        // Object that contains the main logic
                        using (profiler = new Profiler())
                        {
                            // The handlers are attached only after profiler is assigned, so both
                            // can reach the running instance.
                            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnAppDomainUnhandledException);
                            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnAppDomainProcessExit);

                            // Synchronous invocation; the next line should block until the profiler stops running
                            profiler.Run(stopEvent);
                        }
                    }

                    // Detaching stops the normal return from being logged as a non-graceful exit
                    // and from calling Stop on the already disposed profiler.
                    AppDomain.CurrentDomain.ProcessExit -= OnAppDomainProcessExit;
                    return 0;

                }
                catch (Exception e)
                {
                    ElteLix.Library.Log.ReportError("[Program.Main] An error occurred while attempting to run the profiler: {0}", e.Message);
                    ElteLix.Library.Log.ReportException(e);

                    Console.Error.WriteLine("[PrintProfiler] An error occurred while attempting to run the profiler: {0}", e.Message);
                    return 2;
                }
            }  // using mutex
        }

        static void OnAppDomainProcessExit(object sender, EventArgs e)
        {
            ElteLix.Library.Log.ReportWarning("[Program.OnAppDomainProcessExit] The process is exiting.");
            OnNonGracefulExit();
        }

        /// <summary>
        /// Called when the AppDomain has an unhandled exception.
        /// </summary>
        static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.IsTerminating)
            {
                ElteLix.Library.Log.ReportWarning("[Program.OnAppDomainUnhandledException] The Common Language Runtime is terminating.");
            }

            // ExceptionObject can be null or an object that does not derive from Exception; only a
            // real Exception is passed to ReportException.
            if (e.ExceptionObject is Exception exceptionObject)
            {
                ElteLix.Library.Log.ReportException(exceptionObject);
            }
            else
            {
                ElteLix.Library.Log.ReportWarning("[Program.OnAppDomainUnhandledException] Exception object is null or does not inherit from the Exception class.");
                if (e.ExceptionObject != null)
                {
                    ElteLix.Library.Log.ReportDebug("[Program.OnAppDomainUnhandledException] Exception Object Type: {0}", e.ExceptionObject.GetType().FullName);
                }
            }

            // Runs whether or not the runtime is terminating.
            OnNonGracefulExit();
        }

        /// <summary>
        /// Called on a non-graceful exit.  Stops the profiler if it is running.
        /// </summary>
        static void OnNonGracefulExit()
        {
            if (profiler != null)
            {
                ElteLix.Library.Log.ReportWarning("[Program.OnNonGracefulExit] Non-graceful exit detected. Stopping the profiler.");
                profiler.Stop();
            }
        }
    }  // end of class
} // end of namespace
