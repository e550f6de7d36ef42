/*
 * Reads and writes the agent's install-time INI files and finds the folder the installation came
 * from. WriteInstallConfigFile emits a [Config] section holding the customer's authority address.
 * ReadInstallConfigFile parses an install config and, when asked to save, pushes address entries
 * into MPS.AppConfig. ReadInstallSetupFile loads Setup.ini into the shared _SetupIniCache. The
 * installation source folder is resolved once per process through a Lazy, and
 * InstallConfigFilePath and HaveInstallConfigFile build on it; read and write failures are
 * reported through Utilities rather than thrown to callers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using ElteLix.Electron.Library.Shared.Exceptions;
using ElteLix.Electron.Library.Shared.Models;
using ElteLix.Library;
using Process = System.Diagnostics.Process;

#pragma warning disable 1591

namespace ElteLix.PrintAgent.Contracts
{
    using PrintAgent.Registration;

    public static class InstallConfig
    {
        public const string CustomerSecretFileName = "CustomerSecret.dat";
        public const string InstallConfigFileName = "InstallConfig.ini";
        public const string InstallSetupFileName = "Setup.ini";

        /// <summary>
        /// Lazy defers the search in GetInstallationSourcePath until first use and keeps its
        /// result, including an empty one, for the rest of the process.
        /// </summary>
        private static readonly Lazy<string> _installationSourcePath = new Lazy<string>(GetInstallationSourcePath);
        /// <summary>
        /// Built from LocalConfig.Current.RegistrationPath once, when the class is first used;
        /// later changes to that path are not seen here.
        /// </summary>
        private static readonly string LocalInstallerFolderFile = Utilities.PathCombine(LocalConfig.Current.RegistrationPath, "InstallationSource.txt");

        #region public member functions
        private static void WriteIniEntry(TextWriter writer, string name, object value)
        {
            // Writes one name=value line; a null value gives an entry with nothing after the
            // equals sign.
            writer.WriteLine("{0}={1}", name, value);
        }

        /// <summary>
        /// Overwrites any existing file, by default InstallConfig.ini in the registration folder.
        /// registration.CustomerKey is read through its property, which loads keys from disk if
        /// none is held. Exceptions are reported and swallowed, so a caller cannot tell whether the
        /// file was written.
        /// </summary>
        public static void WriteInstallConfigFile(AgentRegistration registration, string filePath = null)
        {
            filePath = filePath ?? Utilities.PathCombine(LocalConfig.Current.RegistrationPath, InstallConfigFileName);

            try
            {
                using (var writer = new StreamWriter(filePath))
                {
                    // When MPS locations are written into the install config, the three comment
                    // lines become blank lines and only the section header and the entries carry
                    // content.
                    writer.WriteLine(string.Join(Environment.NewLine,
                        "[Config]",
                        "",
                        MPS.Common.WriteMpsLocationsInInstallConfig ? "" : "; The Registration Authority to contact for all PrintReleaseAgent server communication",
                        MPS.Common.WriteMpsLocationsInInstallConfig ? "" : $"; {PingUrlBuilder.RegistrationAuthority}",
                        MPS.Common.WriteMpsLocationsInInstallConfig ? "" : "; {}",
                        ""));
                    // The entry name comes from nameof, so renaming the MPSAuthority property
                    // renames the entry too.
                    WriteIniEntry(writer, nameof(MPS.AppConfig.MPSAuthority), registration.CustomerKey.CustomerAddress);
                }
            }
            catch (Exception ex)
            {
                Utilities.ReportException(ex, false);
            }
        }

        /// <summary>
        /// Only a successful load is passed to _SetupIniCache.Update; when the file cannot be
        /// loaded the cache is left as it was.
        /// </summary>
        public static void ReadInstallSetupFile(string filePath)
        {
            Trace.Out("Checking for setup file at path: {0}", filePath);
            var setupIni = Utilities.LoadIniFile<SetupIni.Config>(filePath);
            if (setupIni == null)
            {
                Trace.Out("Failed to read file {0}", filePath);
            }
            else
            {
                Trace.Out("Loaded setup file data");
                _SetupIniCache.Update(setupIni);
            }
        }

        /// <summary>
        /// registration is set to null first, so it stays null on any failure and whenever saveAll
        /// is false.
        /// </summary>
        public static void ReadInstallConfigFile(string filePath, bool saveAll, out AgentRegistration registration)
        {
            Trace.Out("Checking for install config file at path: {0}", filePath);
            registration = null;
            try
            {
                var entries = Utilities.ParseIniFile(filePath);
                // A missing file and a file with no entries are treated alike: both raise
                // FileNotFoundException, which the catch below reports.
                if (entries.Count == 0)
                {
                    throw new FileNotFoundException("Install config file not found or contains no entries", filePath);
                }

                var mpsAuthority = MPS.AppConfig.MPSAuthority;

                if (saveAll)
                {
                    // The registration built here gets no customer key from this method, so its
                    // IsRegistered is false until a key is set.
                    registration = new AgentRegistration();
                    // Sometimes, there may no longer be no internal address configuration so we should not update
                    // it here.  However, we should not rely on a command line only to set this option in a portal
                    // install.  But, the default value should be used as a fallback and not saved in this case.
                    if (MPS.Common.WriteMpsLocationsInInstallConfig)
                    {
                        // Order matters: MPSAddress falls back to the current MPSInternalAddress,
                        // which is read here before the next line replaces it. Entry names are the
                        // PascalCase forms of the property names.
                        MPS.AppConfig.MPSAddress = Utilities.GetEntryValue(entries, Utilities.ToPascalCase(nameof(MPS.AppConfig.MPSAddress)), MPS.AppConfig.MPSInternalAddress);
                        MPS.AppConfig.MPSInternalAddress = Utilities.GetEntryValue(entries, Utilities.ToPascalCase(nameof(MPS.AppConfig.MPSInternalAddress)), null);
                        MPS.AppConfig.MPSInternalAddressOverlay = Utilities.GetEntryValue(entries, Utilities.ToPascalCase(nameof(MPS.AppConfig.MPSInternalAddressOverlay)), null);
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.ReportException(ex, true);
            }
        }

        /// <summary>
        /// Each check logs the path through InstallConfigFilePath; an empty path counts as no file.
        /// </summary>
        public static bool HaveInstallConfigFile
        {
            get
            {
                var configFile = InstallConfigFilePath;
                return !string.IsNullOrEmpty(configFile) && File.Exists(configFile);
            }
        }

        public static string InstallConfigFilePath
        {
            get
            {
                var result = Utilities.PathCombine(InstallationSourcePath, InstallConfigFileName);
                Trace.Out("Checking for install config file at path: {0}", result);
                return result;
            }
        }

        private static string GetInstallationSourcePath()
        {
            // Sources are tried in order: InstallationSource.txt in the registration folder, then
            // DeploymentSettings.InstallationSource, then the folder of the running executable.
            string localPath = Utilities.ReadInstallerFolderInfo(LocalInstallerFolderFile);
            if (string.IsNullOrEmpty(localPath))
            {
                localPath = DeploymentSettings.InstallationSource;
                if (string.IsNullOrEmpty(localPath))
                {
                    Utilities.LogError("Installation source file not found: " + LocalInstallerFolderFile);
                    try
                    {
                        // Fallback to a best guess using the process launch path I guess
                        localPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                        Utilities.LogError("Release agent executable guess path: " + localPath);
                    }
                    catch (Exception ex)
                    {
                        Utilities.ReportException(ex, false);
                    }
                }

                // An empty result is returned as is, and because of the Lazy above it is never
                // retried.
                if (string.IsNullOrEmpty(localPath))
                {
                    Utilities.LogError($"Unable to determine {nameof(localPath)}");
                    return localPath;
                }

                Utilities.LogDetail("Loaded installation source file: " + LocalInstallerFolderFile);
                // Only a path found by a fallback is stored in the cached Setup.ini data; a path
                // read from InstallationSource.txt is returned without touching the cache.
                _SetupIniCache.CachedIni.InstallerFolder = localPath;
            }

            return localPath;
        }

        public static string InstallationSourcePath => _installationSourcePath.Value;

        #endregion
    }
}
