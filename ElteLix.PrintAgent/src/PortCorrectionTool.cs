/*
 * Keeps a daily Windows scheduled task for the port correction tool in step with agent settings,
 * but only when the PrintTracker PrintServer registry value is 1. The single instance created by
 * Start reads settings at once if they are already loaded. It then re-reads them on every
 * SettingsChanged event, scheduling or removing the task each time.
 */
using System;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    internal sealed class PortCorrectionTool
    {
        private PortCorrectionTool()
        {
            // The value defaults to 0 when absent, so unless it is exactly 1, no handler is
            // attached and nothing is scheduled.
            var printServer = RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintTracker, Constants.RegValueNamePrintServer, 0);
            if (Convert.ToInt32(printServer) == 1)
            {
                Log.ReportDebug(5, "[PortCorrectionTool] Initializing and listening for SettingsChanged events");
                if (SettingsManager.Instance.SettingsLoaded)
                {
                    ReadSettings();
                }
                SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
            }
        }

        public static void Start()
        {
            // Only the first call creates the instance, so the registry check runs once per
            // process.
            if (_instance == null)
            {
                _instance = new PortCorrectionTool();
            }
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            ReadSettings();
        }

        private void ReadSettings()
        {
            // the port correction tool runs as a daily Windows scheduled task while the settings ask for it
            try
            {
                var settings = SettingsManager.Instance.Settings.PortCorrectionTool;
                // A missing PortCorrectionTool section counts as AutoSchedule off and removes the
                // task. Failures are logged, not rethrown into the settings event.
                if (settings != null && settings.AutoSchedule)
                    scheduledTask.Schedule(Contracts.AgentSettings.ScheduleFrequency.Daily, 0, TimeSpan.Zero, TimeSpan.Zero);
                else
                    scheduledTask.UnSchedule();
            }
            catch (Exception ex)
            {
                Log.ReportError("[PortCorrectionTool] Scheduling failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this task exists when the
        /// constructor calls ReadSettings.
        /// </summary>
        private readonly TaskScheduler.PortCorrectionToolScheduledTask scheduledTask = new TaskScheduler.PortCorrectionToolScheduledTask();

        private static PortCorrectionTool _instance;
    }
}
