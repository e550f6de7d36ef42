using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElteLix.AssetManagement.AssetDataCollectorProfile;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Asset
{
    /// <summary>
    /// The collector profiles of this installation, by name. They are loaded from the profile
    /// distribution package saved in the Profiles folder (when one was received), else from the
    /// embedded profile package (when the assembly has one), and from the plain profile XML files
    /// in the Profiles folder; a file overrides the package profile it names.
    /// </summary>
    public class AssetDataCollectorProfileFactory
    {
        public const string DistributionPackageFileName = "CollectorProfiles.zip";
        private const string DistributionVersionFileName = "CollectorProfiles.version";

        private static readonly Lazy<AssetDataCollectorProfileFactory> factory = new Lazy<AssetDataCollectorProfileFactory>(() => new AssetDataCollectorProfileFactory());
        private readonly object locker = new object();
        private List<IAssetDataCollectorProfile> profiles;
        private Version packageVersion;

        protected AssetDataCollectorProfileFactory()
        {
        }

        public static AssetDataCollectorProfileFactory Factory
        {
            get { return factory.Value; }
        }

        public IEnumerable<IAssetDataCollectorProfile> Profiles
        {
            get
            {
                lock (locker)
                {
                    if (profiles == null)
                        Load();
                    return profiles.ToList();
                }
            }
        }

        /// <summary>
        /// The version of the saved distribution package, else the highest profile version; null
        /// when no profile is loaded.
        /// </summary>
        public Version LoadedProfilesVersion
        {
            get
            {
                var loaded = Profiles.ToList();
                lock (locker)
                {
                    return packageVersion ?? loaded.Select(profile => profile.Version).DefaultIfEmpty(null).Max();
                }
            }
        }

        /// <summary>
        /// A copy of the named profile (names match case-insensitively), or null when there is no
        /// such profile.
        /// </summary>
        public IAssetDataCollectorProfile Profile(string name)
        {
            var profile = Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                Logger.LogError("[AssetDataCollectorProfileFactory] (Profile) No collector profile named '{0}'", name);
                return null;
            }
            return (IAssetDataCollectorProfile)profile.Clone();
        }

        /// <summary>
        /// Stores a profile distribution package (a zip of profile XML files) of the given version
        /// in the Profiles folder; with reload the factory then uses it.
        /// </summary>
        public void SaveDistributionPackage(Stream package, Version version, bool reload)
        {
            Directory.CreateDirectory(AssetManagementConfiguration.ProfileCustomizationDirectory);
            var packagePath = Path.Combine(AssetManagementConfiguration.ProfileCustomizationDirectory, DistributionPackageFileName);
            using (var file = File.Create(packagePath))
            {
                package.CopyTo(file);
            }
            File.WriteAllText(Path.Combine(AssetManagementConfiguration.ProfileCustomizationDirectory, DistributionVersionFileName), version.ToString());
            Logger.Log("[AssetDataCollectorProfileFactory] (SaveDistributionPackage) Saved profile package version {0}", version);
            if (reload)
            {
                lock (locker)
                {
                    Load();
                }
            }
        }

        public void SaveDistributionPackage(string packagePath, Version version, bool reload)
        {
            using (var package = File.OpenRead(packagePath))
            {
                SaveDistributionPackage(package, version, reload);
            }
        }

        private void Load()
        {
            var directory = AssetManagementConfiguration.ProfileCustomizationDirectory;
            var packagePath = Path.Combine(directory, DistributionPackageFileName);
            var versionPath = Path.Combine(directory, DistributionVersionFileName);
            var loaded = new List<IAssetDataCollectorProfile>();
            packageVersion = null;
            try
            {
                if (File.Exists(packagePath))
                {
                    loaded.AddRange(CollectorProfileLoader.LoadFromZipFile<AssetDataCollectorProfile.AssetDataCollectorProfile>(packagePath));
                    Version version;
                    if (File.Exists(versionPath) && Version.TryParse(File.ReadAllText(versionPath).Trim(), out version))
                        packageVersion = version;
                }
                else if (CollectorProfileLoader.GetDefaultProfilesStream() != null)
                {
                    loaded.AddRange(CollectorProfileLoader.LoadDefaultProfiles());
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "[AssetDataCollectorProfileFactory] (Load) Failed to load the profile package");
            }

            if (Directory.Exists(directory))
            {
                foreach (var file in Directory.GetFiles(directory, "*.xml").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var profile = CollectorProfileLoader.LoadFromFile<AssetDataCollectorProfile.AssetDataCollectorProfile>(file) as IAssetDataCollectorProfile;
                        if (profile == null || string.IsNullOrEmpty(profile.Name))
                            continue;
                        loaded.RemoveAll(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
                        loaded.Add(profile);
                    }
                    catch (Exception e)
                    {
                        // Other XML files (e.g. rules) share the folder; they are not profiles.
                        Logger.LogVerbose("[AssetDataCollectorProfileFactory] (Load) '{0}' is not a collector profile: {1}", file, e.Message);
                    }
                }
            }
            profiles = loaded;
            Logger.Log("[AssetDataCollectorProfileFactory] (Load) {0} collector profiles loaded", profiles.Count);
        }
    }
}
