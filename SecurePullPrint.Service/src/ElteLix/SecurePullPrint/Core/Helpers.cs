/*
 * Housekeeping helpers for the spooler service. JobReporter is an event that tells the program a
 * job is ready to send. ServiceConfigurationHelper edits a JSON settings file that the Print Agent
 * reads. ShortcutHelper makes and removes all-users Start-menu shortcuts through late-bound calls
 * on the WScript.Shell COM object. ServiceOperations installs and removes the service by running
 * sc.exe. The config path is resolved through CoreConfiguration on every write, so a locator
 * injected later changes where later writes go.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using ElteLix.SecurePullPrint.Service;

namespace ElteLix.SecurePullPrint.Core
{
    /// <summary>
    /// Raised when a job was saved for sending (received on the secure queue or backed up
    /// offline), so the program can start the job sender.
    /// </summary>
    public static class JobReporter
    {
        /// <summary>
        /// Handlers run synchronously on the thread that calls Report; with no subscribers a report
        /// is simply dropped.
        /// </summary>
        public static event EventHandler JobReported;

        public static void Report(object sender)
        {
            JobReported?.Invoke(sender, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Writes values into &lt;SpoolerService&gt;\SpoolerService.config (JSON), which the Print Agent
    /// reads for the service's local port.
    /// </summary>
    public static class ServiceConfigurationHelper
    {
        /// <summary>
        /// Serializes the read-modify-write inside this process so two writes of different keys
        /// cannot overwrite each other; other processes are not locked out.
        /// </summary>
        private static readonly object lockObj = new object();

        public static string ConfigFile => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "SpoolerService.config");

        public static void WriteTemplateVariant(string templateVariant)
        {
            Write("TemplateVariant", templateVariant ?? "");
        }

        public static void WriteLocalServicePort(int port)
        {
            Write("LocalServicePort", port);
        }

        private static void Write(string name, JToken value)
        {
            lock (lockObj)
            {
                var file = ConfigFile;
                // Existing keys are kept. Text that does not parse as a JSON object makes this
                // throw, and then nothing is written.
                var config = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                // For example WriteLocalServicePort(8080) stores "LocalServicePort": 8080 as a
                // JSON number, replacing any earlier value.
                config[name] = value;
                // Creates the SpoolerService folder on the first write; the whole file is then
                // rewritten in JObject's indented form.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, config.ToString());
            }
        }
    }

    /// <summary>
    /// Start-menu shortcuts for all users (Windows shell, through WScript.Shell).
    /// </summary>
    public static class ShortcutHelper
    {
        /// <summary>
        /// A null folder maps to the Common Programs root itself.
        /// </summary>
        private static string ProgramsFolder(string folder) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), folder ?? "");

        public static void CreateShortcutForAllUsers(string exePath, string arguments, string lnkName, string appId, string iconPath, string folder)
        {
            var dir = ProgramsFolder(folder);
            Directory.CreateDirectory(dir);
            var shortcut = CreateShellShortcut(Path.Combine(dir, lnkName));
            SetProperty(shortcut, "TargetPath", exePath);
            SetProperty(shortcut, "Arguments", arguments ?? "");
            SetProperty(shortcut, "WorkingDirectory", Path.GetDirectoryName(exePath));
            if (!string.IsNullOrEmpty(iconPath))
            {
                SetProperty(shortcut, "IconLocation", iconPath);
            }
            // Nothing reaches disk until Save is invoked; appId is only used in the log line.
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            Logger.Log("[ShortcutHelper.CreateShortcutForAllUsers] '{0}' -> '{1}' ({2})", lnkName, exePath, appId);
        }

        /// <summary>
        /// Deletes the shortcuts in the folder that point at the target.
        /// </summary>
        public static void DeleteTargetedShortcutForAllUsers(string folder, string targetPath)
        {
            var dir = ProgramsFolder(folder);
            if (!Directory.Exists(dir))
            {
                return;
            }

            // Both paths go through GetFullPath and are compared ignoring case, so different
            // spellings of the same target match.
            var target = Path.GetFullPath(targetPath);
            foreach (var lnk in Directory.GetFiles(dir, "*.lnk"))
            {
                var shortcut = CreateShellShortcut(lnk);
                // A shortcut with an empty target never matches and is left alone.
                var lnkTarget = (string)shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null);
                if (!string.IsNullOrEmpty(lnkTarget) && string.Equals(Path.GetFullPath(lnkTarget), target, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(lnk);
                    Logger.Log("[ShortcutHelper.DeleteTargetedShortcutForAllUsers] Deleted '{0}'", lnk);
                }
            }
        }

        public static void DeleteShortcutFolderIfEmpty(string folder)
        {
            var dir = ProgramsFolder(folder);
            // Removes the folder only when it holds no files or subfolders; Directory.Delete here
            // is not recursive.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }

        private static object CreateShellShortcut(string lnkPath)
        {
            // Throws when the WScript.Shell COM class is not registered on the machine.
            var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new PlatformNotSupportedException("WScript.Shell is not available.");
            var shell = Activator.CreateInstance(shellType);
            return shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
        }

        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }
    }

    /// <summary>
    /// Installs and removes a Windows service through the service control tool (sc.exe).
    /// </summary>
    public static class ServiceOperations
    {
        public static void InstallService(string exePath, string serviceName, string displayName)
        {
            // The exe path is quoted inside the quoted binPath value, so a path with spaces
            // survives. For example, C:\Program Files\X.exe becomes binPath= "\"C:\Program
            // Files\X.exe\"". sc.exe needs the space after each "name=".
            RunSc($"create \"{serviceName}\" binPath= \"\\\"{exePath}\\\"\" DisplayName= \"{displayName}\" start= auto");
        }

        public static void SetServiceDescription(string serviceName, string description)
        {
            RunSc($"description \"{serviceName}\" \"{description}\"");
        }

        public static void UninstallService(string serviceName)
        {
            // A failing stop, for example when the service is not running, is tolerated; only a
            // failing delete throws.
            RunSc($"stop \"{serviceName}\"", ignoreExitCode: true);
            RunSc($"delete \"{serviceName}\"");
        }

        private static void RunSc(string arguments, bool ignoreExitCode = false)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };

            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // sc.exe while this thread waits.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Logger.Log("[ServiceOperations] sc {0}: {1} {2}", arguments, process.ExitCode, output.Trim());
                // A nonzero exit code raises InvalidOperationException carrying sc.exe's output,
                // unless the caller chose to ignore it.
                if (process.ExitCode != 0 && !ignoreExitCode)
                {
                    throw new InvalidOperationException($"sc {arguments} failed ({process.ExitCode}): {output.Trim()}");
                }
            }
        }
    }
}
