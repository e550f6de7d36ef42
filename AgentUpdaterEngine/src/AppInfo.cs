using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    /// <summary>
    /// The installed agent as the updater found it in the product settings.
    /// </summary>
    internal sealed class AppInfo
    {
        public string ApplicationDataPath { get; set; }
        public string InstallPath { get; set; }
        public Version ApplicationVersion { get; set; }
    }
}
