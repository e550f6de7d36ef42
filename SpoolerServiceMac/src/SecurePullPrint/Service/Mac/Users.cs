/*
 * Answers user and session questions for the macOS service by running system commands. It uses
 * ioreg for a serial-number based local domain, id for a user's uid and primary group, and ls on
 * /dev/console for the console user's uid. Except for argument checks, failures return -1 or fall
 * back to a machine GUID domain instead of throwing. It also copies shortcut apps into
 * /Applications and starts garnodor-ui through the UserAgent program. Several IUsers members
 * return fixed values or throw as unsupported.
 */
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SecurePullPrint.Service.Mac
{
    public class Users : IUsers, IUsersElectronSupport
    {
        private object _localUserDomainLock = new object();
        /// <summary>
        /// Cached per instance: computed once under _localUserDomainLock, then reused even when the
        /// fallback value was chosen.
        /// </summary>
        private string _localUserDomain;

        public string FindUserDomain(string user)
        {
            // The user argument is ignored; every user gets the machine-wide local domain.
            return LocalUserDomain();
        }

        public string FindUserEmail(string user)
        {
            return null;
        }

        public string[] GetUserGroups(string userPrincipalName)
        {
            return null;
        }

        public string LocalUserDomain()
        {
            lock (_localUserDomainLock)
            {
                if (_localUserDomain == null)
                {
                    _localUserDomain = _LocalUserDomain();
                    Logger.Log("[Users.LocalUserDomain] LocalUserDomain: " + _localUserDomain);
                }

                return _localUserDomain;
            }
        }

        private static string _LocalUserDomain()
        {
            try
            {
                // CMD: /usr/sbin/ioreg -l | grep IOPlatformSerialNumber
                // Example output: 		"IOPlatformSerialNumber" = "<serial number>"
                MacHelper.ExecuteCmdResult cmdResult = MacHelper.ExecuteCmd(@"/bin/bash", $@"-c ""/usr/sbin/ioreg -l | grep IOPlatformSerialNumber""", 5000);
                if (cmdResult.StdOut == null)
                {
                    return FallbackLocalUserDomain(); // no output, fallback
                }
                // Captures the text inside the last pair of quotes on the matched line.
                Match match = Regex.Match(cmdResult.StdOut, @"""IOPlatformSerialNumber"".*""(.+)""");
                if (!match.Success)
                {
                    return FallbackLocalUserDomain();
                }
                string serialNumber = match.Groups[1].Value.Trim();
                if (string.IsNullOrWhiteSpace(serialNumber))
                {
                    return FallbackLocalUserDomain();
                }
                // Example: serial 'ABC' gives bytes 41 42 43, which BitConverter renders as
                // '41-42-43', so the result is 'sn:41-42-43'.
                string serialNumberHexUtf8 = BitConverter.ToString(Encoding.UTF8.GetBytes(serialNumber));
                return "sn:" + serialNumberHexUtf8.ToLower();
            }
            catch (Exception ex)
            {
                Logger.LogError($"[Users._LocalUserDomain] Exception getting serial number. {ex}");
                return FallbackLocalUserDomain();
            }
        }

        private static string FallbackLocalUserDomain()
        {
            return UserExtensions.MachineGuidLocalUserDomain();
        }

        public int FindUserSession(string userName, string userDomain, bool? isLocal)
        {
            // These argument checks sit outside the try, so they throw to the caller instead of
            // returning -1.
            if (string.IsNullOrWhiteSpace(userName)) throw new ArgumentException($"{nameof(userName)} cannot be null or whitespace", nameof(userName));
            if (string.IsNullOrWhiteSpace(userDomain)) throw new ArgumentException($"{nameof(userDomain)} cannot be null or whitespace", nameof(userDomain));

            try
            {
                Logger.Log($"[Users.FindUserSession] Finding session for {userName}@{userDomain}, isLocal={isLocal}");
                string escapedUserName = userName.Replace("\"", "\\\"");
                // The check runs only when isLocal is explicitly false. A null isLocal, or a
                // configured CustomizedDomain, skips it.
                if (isLocal == false && string.IsNullOrEmpty(LocalConfig.Current.CustomizedDomain))
                {
                    // Warn if the machine is not bound and the enrollment identity does not match the user's primary group
                    var getGroupsResult = MacHelper.ExecuteCmd(@"/usr/bin/id", $@"-gn ""{escapedUserName}""");
                    var primaryGroup = getGroupsResult.StdOut.ToLower();
                    // A mismatch is only logged; the uid lookup below still runs.
                    if (!primaryGroup.Contains(userDomain.ToLower()))
                    {
                        Logger.LogError("[Users.FindUserSession] Warning: Domain user does not match the effective group '" + primaryGroup + "'");
                    }
                }
                // Use id command to return user id
                MacHelper.ExecuteCmdResult result = MacHelper.ExecuteCmd(@"/usr/bin/id", $@"-u ""{escapedUserName}""");
                // TryParse accepts surrounding whitespace, so output '501\n' gives 501. Anything
                // unparsable throws into the catch and returns -1.
                if (Int32.TryParse(result.StdOut, out int userSessionId))
                {
                    Logger.Log($"[Users.FindUserSession] Found session for {userName}@{userDomain}, uid={userSessionId}");
                    return userSessionId;
                }

                throw new Exception("Cannot parse id command output '" + result.StdOut + "'");
            }
            catch (Exception ex)
            {
                Logger.LogError("[Users.FindUserSession] Exception. " + ex.Message);
                return -1;
            }
        }

        public int FindALoggedInUserSession()
        {
            try
            {
                int userSessionId = -1;

                // https://stackoverflow.com/a/49383073
                MacHelper.ExecuteCmdResult result = MacHelper.ExecuteCmd($@"/bin/ls", $@"-ln /dev/console");
                // With -n, ls prints numeric owner ids. For 'crw-------  1 501  0 ...' the third
                // field, 501, is the console owner's uid. No match leaves the result at -1.
                Match match = Regex.Match(result.StdOut, @"^\S+\s+\d+\s+(?<uid>\d+)\s");
                if (match.Success)
                {
                    userSessionId = int.Parse(match.Groups["uid"].Value);
                }

                Logger.Log($"[Users.FindALoggedInUserSession] Found logged on user session for {userSessionId}");
                return userSessionId;
            }
            catch (Exception flodEx)
            {
                Logger.LogError("[Users.FindALoggedInUserSession] Exception caught finding a user session - " + flodEx.Message);
                return -1;
            }
        }

        private static void CreateShortcut(string appName)
        {
            if (appName == null)
            {
                throw new Exception("[Users.CreateShortcut] Could not create shortcut with null name.");
            }
            var appPath = "/Applications/" + appName + "Shortcut.app";
            // An existing app folder is left as is; copy errors are logged, not thrown.
            if (System.IO.Directory.Exists(appPath))
            {
                Logger.Log("[Users.CreateShortcut] " + appName + " shortcut already exists at " + appPath + "; skipping");
            }
            else
            {
                try
                {
                    // Copies <BaseInstallPath>/GarnoDor/<appName>Shortcut.app recursively.
                    DirectoryCopy(MacBranding.BaseInstallPath + "/GarnoDor/" + appName + "Shortcut.app", appPath, true);
                    Logger.Log("[Users.CreateShortcut] Created " + appName + " shortcut at " + appPath);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[Users.CreateShortcut] Exception. {ex}");
                }
            }
        }

        public void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName)
        {
            // The parameter values only decide whether each shortcut is created; the fixed names
            // SetupGuide and JobManagement are what get copied.
            if (setupGuideShortcutName != null) {
                CreateShortcut("SetupGuide");
            }

            if (jobManagementShortcutName != null) {
                CreateShortcut("JobManagement");
            }
        }

        public void StartUserProgram(int userSessionId, string exePath, string args = "")
        {
            throw new NotImplementedException("Not implemented in MacOS");
        }

        /// <summary>
        /// On macOS the Electron apps are the one garnodor-ui app, which the args tell what to show.
        /// </summary>
        public void StartElectronApp(int userSessionId, string appName, string args = "")
        {
            // appName is ignored; only args reach garnodor-ui.
            StartGarnoDorUi(userSessionId, args);
        }

        public void StartGarnoDorUi(int userSessionId, string args = "")
        {
            Logger.Log($"[Users.StartNotificationApp] Notifying session {userSessionId} to run garnodor-ui with args {args}");
            // The session id and args are appended unquoted to the UserAgent command line after
            // -StartUI.
            MacHelper.ExecuteCmd(MacBranding.BaseInstallPath + $"/GarnoDor/UserAgent", $@"-StartUI {userSessionId} {args}", -1, true);
        }

        public string QueryUserSessionForLocale(int sessionId)
        {
            // Every session reports English.
            return "en";
        }

        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            var dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }
            var dirs = dir.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            foreach (var file in dir.GetFiles())
            {
                var tempPath = Path.Combine(destDirName, file.Name);
                // CopyTo with overwrite false throws if the destination file exists, which ends
                // the whole copy.
                file.CopyTo(tempPath, false);
            }

            if (copySubDirs)
            {
                foreach (var subdir in dirs)
                {
                    var tempPath = Path.Combine(destDirName, subdir.Name);
                    // Recurses with the same flag, so copySubDirs set to false copies only
                    // top-level files.
                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                }
            }
        }
    }
}
