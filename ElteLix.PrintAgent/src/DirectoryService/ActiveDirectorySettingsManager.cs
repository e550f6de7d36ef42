/*
 * Keeps a single process-wide holder of the directory export settings and of the scheduled task
 * that runs the HR export. Start creates the instance only when HR integration is enabled and the
 * HR settings are ActiveDirectorySettings. The constructor reads the current settings and
 * subscribes to SettingsChanged, after which each change re-reads them. Reading replaces the held
 * settings and schedules or unschedules the task from the agent's ActiveDirectoryScheduling. The
 * static properties return null or false until the instance exists.
 */
using System;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.DirectoryService;
using ElteLix.PrintAgent.TaskScheduler;

namespace ElteLix.PrintAgent.DirectoryService
{
    sealed class ActiveDirectorySettingsManager
    {
        /// <summary>
        /// Assigned only by CreateSingleton, which Start calls while this is null.
        /// </summary>
        private static ActiveDirectorySettingsManager _instance;

        public static ActiveDirectorySettings Settings { get { return _instance == null ? null : _instance.settings; } }

        public static bool UserLookup { get { return  _instance == null ? false : _instance.userLookup; } }

        bool userLookup;
        ActiveDirectorySettings settings;
        
        private HrExportScheduledTask hrExportScheduledTask;
        
        private ActiveDirectorySettingsManager()
        {
            Log.ReportDebug(5, "[ActiveDirectorySettingsManager] Initializing and listening for SettingsChanged events");
            
            hrExportScheduledTask = new HrExportScheduledTask();
            
            // Settings are read before subscribing, so the instance starts from the current values
            // and later changes arrive through the handler.
            if (SettingsManager.Instance.SettingsLoaded)
            {
                ReadSettings();
            }
                
            SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
        }
        
        private static void CreateSingleton()
        {
            if (SettingsManager.Instance.IsHRIntegrationEnabled())
            {          
                if (SettingsManager.Instance.HrIntegrationSettings is ActiveDirectorySettings)
                {
                    _instance = new ActiveDirectorySettingsManager();
                }
                else
                {
                    Log.ReportDebug(3, "[* Evritro-ADSync-Official] HR Integration is disabled on the Server. (To enable: Go to ITSAdmin > Server Administration > Server Settings and set the HR System To ActiveDirectory.)");
                }
            }
            else
            {
                Log.ReportDebug(3, "[* Evritro-ADSync-Official] Settings Inaccessible. HR Integration will be disabled until the next time settings are accessible.");
            }
        }
        
        /// <summary>
        /// Once the instance exists, further calls only log; while integration is disabled, each
        /// call tries again to create it. Exceptions are logged and not rethrown.
        /// </summary>
        public static void Start()
        {
            try
            {
                if (_instance == null)
                {
                    CreateSingleton();
                }

                if (_instance == null)
                {
                    Log.ReportDebug(5, "[ActiveDirectorySettingsManager] HR Export Integration is not enabled so the ActiveDirectorySettingsManager will not be started.");
                }
                else
                {
                    Log.ReportDebug(5, "[ActiveDirectorySettingsManager] Starting the ActiveDirectorySettingsManager.");
                }
            }
            catch (Exception ex)
            {
                Log.ReportError("[* Evritro-ADSync-Official] ActiveDirectorySettingsManager Exception = " + ex);
            }
        }
        
        /// <summary>
        /// Reloads only when settings are loaded and the HR settings are ActiveDirectorySettings;
        /// exceptions are logged here so they do not reach whoever raised the event.
        /// </summary>
        void OnSettingsChanged(object sender, EventArgs e)
        {
            try
            {
                if ((SettingsManager.Instance.SettingsLoaded))
                {
                    if (SettingsManager.Instance.HrIntegrationSettings != null)
                    {
                        if (SettingsManager.Instance.HrIntegrationSettings is ActiveDirectorySettings)
                        {
                            ReadSettings();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ReportError("[* Evritro-ADSync-Official] ActiveDirectorySettingsManager Exception = " + ex);
            }
        }
        
        void ReadSettings()
        {
            // Loads when nothing is held yet or when the != comparison of the two clones is true;
            // Clone first turns int.MaxValue limits back into 0 on both sides.
            var loadSettings = settings == null ||
                                (settings.Clone() != (SettingsManager.Instance.HrIntegrationSettings as ActiveDirectorySettings).Clone());

            if (!loadSettings)  return;
            
            // Holds the instance from SettingsManager, not a copy.
            settings = SettingsManager.Instance.HrIntegrationSettings as ActiveDirectorySettings;

            // the HR export runs as a Windows scheduled task on the settings' schedule
            try
            {
                // The held settings are already replaced at this point, so a scheduling failure is
                // only logged and the warning check below still runs.
                var scheduling = SettingsManager.Instance.Settings.ActiveDirectoryScheduling;
                // A missing or disabled schedule removes the task.
                if (scheduling != null && scheduling.Enabled)
                    hrExportScheduledTask.Schedule(scheduling.Frequency, scheduling.Day, scheduling.StartTimeOfDay, scheduling.EndTimeOfDay);
                else
                    hrExportScheduledTask.UnSchedule();
            }
            catch (Exception ex)
            {
                Log.ReportError("[ActiveDirectorySettingsManager] HR export scheduling failed: {0}", ex.Message);
            }
     
            // Checking to see if people are using this section
            if (settings.LdapConfiguration.BasicLdapServer)
            {
                Log.ReportWarning(4, "[* Evritro-ADSync-Official] --------------------------------------------------------------------------------------------");
                Log.ReportWarning(4, "[* Evritro-ADSync-Official] Using Ad Sync for pulling data from a non Domain Sync capable LDAP server is a Depreciated Feature. ");
                Log.ReportWarning(4, "[* Evritro-ADSync-Official] Please Dismau emailed us of this use currently, and we will help you with your migration Off of AD-Sync. ");
                Log.ReportWarning(4, "[* Evritro-ADSync-Official] -------------------------------------------------------------------------------------------");
            }
        }
    }
}
