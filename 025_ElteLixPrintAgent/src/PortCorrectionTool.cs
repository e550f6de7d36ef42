using System;
using ElteLix.Library;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// Start creates a single instance. It listens for settings only when the PrintServer registry
    /// value is 1, which reads as 0 when missing.
    /// </summary>
    internal sealed class PortCorrectionTool
    {
        private PortCorrectionTool()
        {
            var printServer = RegistryOperations.ReadRegistryValue(Constants.RegKeyNamePrintTracker, Constants.RegValueNamePrintServer, 0);
            if (Convert.ToInt32(printServer) == 1)
            {
                Log.ReportDebug(5, "[PortCorrectionTool] Initializing and listening for SettingsChanged events");
                // Settings loaded before this subscription will not raise SettingsChanged again,
                // so they are read now.
                if (SettingsManager.Instance.SettingsLoaded)
                {
                    ReadSettings();
                }
                SettingsManager.Instance.SettingsChanged += OnSettingsChanged;
            }
        }

        public static void Start()
        {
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
        }

        private static PortCorrectionTool _instance;
    }
}
