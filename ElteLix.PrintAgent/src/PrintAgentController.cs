/*
 * Drives agent start-up and shutdown. Initialize does its work once per process, loading the
 * secure key and writing any received machine id and type to the registry. Start then subscribes
 * to settings changes, forces a settings reload, starts the secure pull print manager and port
 * correction tool on non-macOS systems, and creates four scheduled tasks. Stop unsubscribes and
 * stops the secure pull print manager.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using ElteLix.Library;
using ElteLix.PrintAgent.Communication;
using ElteLix.PrintAgent.Interop;
using ElteLix.PrintAgent.Registration;

namespace ElteLix.PrintAgent
{
    public static class PrintAgentController
    {
        public static ServiceLifetimeEvents LifetimeEvents => lifetimeEvents;

        public static bool Initialize(IKeyValueBag settings)
        {
            // CompareExchange lets exactly one caller switch Initialized from 0 to 1 and do the
            // work. Later or concurrent callers skip it, and every call returns true.
            if (Interlocked.CompareExchange(ref Initialized, 1, 0) == 0)
            {
                Log.ReportInfo(101523, "[PrintAgentController] Initialize");

                // This runs before InitializeSettings, so it happens before the current call
                // writes any received machine id to the registry.
                LoadMachineIdToSecureKeyFile();
                InitializeSettings(settings);
            }

            return true;
        }

        private static void LoadMachineIdToSecureKeyFile()
        {
            SecureKeyLoader.LoadAndSaveMachineIdToSecurKey();
        }

        public static void Start()
        {
            SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
            // Subscribing first means any SettingsChanged raised by this reload reaches the
            // handler.
            SettingsManager.Instance.InvalidateSettings(true);

            // The secure-pull-print service and the port tool are Windows services/queues (SCM, WMI).
            if (!Utilities.MacOS)
            {
                SecurePullPrintManager.Instance.Start();
                PortCorrectionTool.Start();
            }

            StartHealthReportingTask();
            StartAgentUpdateTask();
            StartOfflinePostingTask();
            StartAutomaticFileUploadTask();
        }

        public static void Stop()
        {
            SettingsManager.Instance.SettingsChanged -= OnSettingsChanged;
            if (!Utilities.MacOS)
            {
                SecurePullPrintManager.Instance.Stop();
            }
        }

        private static void OnSettingsChanged(object sender, EventArgs e)
        {
        }

        private static void NotifyInteropClients(object state)
        {
        }

        private static void InitializeSettings(IKeyValueBag settings)
        {
            // The settings bag must also implement IMachineIdProvider, or this cast throws
            // InvalidCastException.
            IMachineIdProvider machineIdProvider = (IMachineIdProvider)settings;
            string machineIdAndType = machineIdProvider.ReceiveMachineIdAndType();
            bool useMachineIdReceived = machineIdProvider.UseReceivedMachineIdAndType();

            if (!string.IsNullOrEmpty(machineIdAndType) && useMachineIdReceived)
            {
                // The value is expected as "id:type" with an integer type, so "abc:2" writes
                // MachineGuid "abc" and Type 2. Empty segments are dropped, so "abc::2" parses the
                // same way, while a value with no type segment throws on index 1.
                string[] machineIdAndTypeList = machineIdAndType.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                string machineId = machineIdAndTypeList[0];
                int machineType = Convert.ToInt32(machineIdAndTypeList[1]);

                RegistryOperations.WriteRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameMachineGuid, machineId);
                RegistryOperations.WriteRegistryValue(Constants.RegKeyNamePrintAgent, Constants.RegValueNameType, machineType);
            }
        }

        private static void StartHealthReportingTask()
        {
            healthReportingTask = new ScheduledTask(typeof(ServiceHealthReportingTask));
            healthReportingTask.Enabled = true;
            // WaitAfterTaskHandlerToReset is 0 here, 30000 for the update and offline posting
            // tasks and 1000 for file upload; the comments below give these in milliseconds.
            healthReportingTask.WaitAfterTaskHandlerToReset = 0;
        }

        private static void StartAgentUpdateTask()
        {
            agentUpdateTask = new ScheduledTask(typeof(AgentUpdateTask));
            agentUpdateTask.Enabled = true;
            agentUpdateTask.WaitAfterTaskHandlerToReset = 30000;
        }

        private static void StartOfflinePostingTask()
        {
            offlinePostingTask = new ScheduledTask(typeof(OfflineJobPostingTask));
            offlinePostingTask.Enabled = true;
            offlinePostingTask.WaitAfterTaskHandlerToReset = 30000; //30 seconds.
        }

        private static void StartAutomaticFileUploadTask()
        {
            automaticFileUploadTask = new ScheduledTask(typeof(AutomaticFileUploadTask));
            automaticFileUploadTask.Enabled = true;
            automaticFileUploadTask.WaitAfterTaskHandlerToReset = 1000; //1 second.
        }

        private static ScheduledTask healthReportingTask;
        private static ScheduledTask agentUpdateTask;
        private static ScheduledTask offlinePostingTask;
        private static ScheduledTask automaticFileUploadTask;

        /// <summary>
        /// This is an int rather than a bool because Interlocked.CompareExchange has no bool
        /// overload.
        /// </summary>
        private static int Initialized = 0;
        private static ServiceLifetimeEvents lifetimeEvents = new ServiceLifetimeEvents();
    }
}
