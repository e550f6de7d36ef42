using System;
using System.Windows.Forms;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// .NET Framework generations the updater can require.
    /// </summary>
    public enum DotNetVersion
    {
        Net40 = 4,
    }

    /// <summary>
    /// Start-up checks of the updater program and its progress window.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Windows 7 (NT 6.1) or later. Vista and older Windows are refused; an unknown system is
        /// let through, expecting a newer one.
        /// </summary>
        public static bool IsSupportedOs()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32Windows || os.Platform == PlatformID.Win32S)
                return false;
            return os.Platform != PlatformID.Win32NT || os.Version >= new Version(6, 1);
        }

        /// <summary>
        /// Windows 7 and Server 2008 R2 (NT 6.1) need Service Pack 1 (build 7601).
        /// </summary>
        public static bool IsSupportedOsSp()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1)
                return os.Version.Build >= 7601;
            return true;
        }

        /// <summary>
        /// The runtime this process runs on is the .NET Framework generation installed.
        /// </summary>
        public static bool IsSupportedDotNet(DotNetVersion version)
        {
            return Environment.Version.Major >= (int)version;
        }

        public static void ShowProgressUI(Usage usage)
        {
            Logger.Log("[Common](ShowProgressUI) Showing UI...");

            string title = Helper.BrandedApplicationTitle;
            string description = string.Format("{0}{1} {2}", usage.ExecutionType, usage.RunUpdate ? " to" : "", Helper.UpdaterVersion);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateProgressForm(title, description, usage.ShowBalloon));
        }
    }
}
