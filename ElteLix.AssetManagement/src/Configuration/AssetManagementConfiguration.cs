using System;
using System.IO;
using System.Reflection;

namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// Static class that stores AssetManagement configuration value.
    /// </summary>
    public static class AssetManagementConfiguration
    {
        /// <summary>
        /// The lock object is created in the static constructor, so it exists before any path
        /// access needs it.
        /// </summary>
        static AssetManagementConfiguration()
        {
            lockObj = new object();
        }

        #region application data path
        private static readonly object lockObj;
        private static string applicationDataDirectory;

        /// <summary>
        /// Gets or sets application data directory path.
        /// </summary>
        /// <exception cref="ArgumentException">String is empty while setter is called.</exception>
        public static string ApplicationDataDirectory
        {
            // Double-checked lazy default: the assembly location is read at most once, and only
            // when no value has been set.
            get
            {
                if (applicationDataDirectory == null)
                {
                    lock (lockObj)
                    {
                        if (applicationDataDirectory == null)
                            applicationDataDirectory =
                                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    }
                }
                return applicationDataDirectory;
            }

            // The setter takes the same lock as the lazy getter, so a concurrent first read cannot
            // overwrite a value that was just set.
            set
            {
                lock (lockObj)
                {
                    // Null and empty are both rejected, so the getter never has to fall back again
                    // after a value is set.
                    if (string.IsNullOrEmpty(value))
                        throw new ArgumentException("ApplicationDataDirectory cannot be empty");

                    applicationDataDirectory = value;
                }
            }
        }
        #endregion

        #region profile customization directory

        /// <summary>
        /// Gets profile customization directory.
        /// </summary>
        public static string ProfileCustomizationDirectory => Path.Combine(ApplicationDataDirectory, "Profiles");

        #endregion

        #region default
        /// <summary>
        /// Gets default AssetManagementConfiguration
        /// </summary>
        public static DefaultAssetManagementConfiguration Default => new DefaultAssetManagementConfiguration();

        /// <summary>
        /// Gets default SNMP connection port.
        /// </summary>
        public static int DefaultSnmpPort => Default.SnmpConfiguration.DefaultPort;

        /// <summary>
        /// Gets default SNMP connection community.
        /// </summary>
        public static string DefaultSnmpCommunity => Default.SnmpConfiguration.DefaultCommunity;

        /// <summary>
        /// Gets default Web connection port.
        /// </summary>
        public static int DefaultWebPort => Default.WebConfiguration.DefaultPort;

        /// <summary>
        /// Gets default Web connection timeout.
        /// </summary>
        public static int DefaultWebTimeout => Default.WebConfiguration.RequestTimeout;

        /// <summary>
        /// Collection does not run after discovery unless the caller asks for it.
        /// </summary>
        public static bool DefaultRunCollectionAfterDiscovery => false;
        #endregion

        #region collection

        /// <summary>
        /// Include Temporary Data in output
        /// </summary>
        public static bool IncludeTemporaryData { get; set; }

        #endregion

        #region Profile
        /// <summary>
        /// Translate Named Numbers extractor interprets
        /// </summary>
        public static bool TranslateNamedNumber { get; set; }
        #endregion
    }
}
