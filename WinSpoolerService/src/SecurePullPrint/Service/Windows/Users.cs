/*
 * Windows-side user helpers built on UsersElectronSupport: they install all-users shortcuts and a
 * secureprint URL protocol handler, find the first active terminal-services session, and ask a
 * session for its locale. The locale query launches the client UI in that session with /GetLocale,
 * then reads its one-line answer from the local SecurePrintPipe, so the UI must open that pipe for
 * the call to succeed. Failures in shortcut creation and in the locale lookup are logged and
 * swallowed rather than thrown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using Newtonsoft.Json;

using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using BrandingHelper = ElteLix.PrintAgent.BrandingHelper;
using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace SecurePullPrint.Service.Windows
{
    public class Users : UsersElectronSupport, IUsers, IUsersElectronSupport
    {
        public void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName)
        {
            // Shortcuts pointing at SetupGuide.exe or electron.exe are removed first, so earlier
            // shortcuts with those targets do not remain beside the new ones.
            try
            {
                // Delete the old shortcut. We renamed the companyname directory to a more generic name and it needed moving so just delete the old one.
                ShortcutHelper.DeleteTargetedShortcutForAllUsers(
                    BrandingHelper.CompanyShortcutFolderName + "/" + BrandingHelper.ProductName,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupGuide.exe"));
                    
                // delete any previous shorcuts created for SetupGuide.exe
                ShortcutHelper.DeleteTargetedShortcutForAllUsers(
                    BrandingHelper.CompanyShortcutFolderName + "/" + BrandingHelper.ProductName,
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Electron\electron.exe"));


                // Create shortcut

                FileInfo file = new FileInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Install root one level above the base directory: a base directory such as
                // C:\App\bin\ gives Directory C:\App\bin and Parent C:\App.
                string destDir = file.Directory.Parent.FullName;

                // Both shortcuts launch the same electron.exe; only the quoted app folder passed
                // as its argument differs.
                string electronApplicationPath = Path.Combine(destDir, @"Electron\electron.exe");
                string setupGuideApplicationPath = Path.Combine(destDir, @"SetupGuide");
                string jobManagementApplicationPath = Path.Combine(destDir, @"JobManagement");

                string setupGuideIconPath = System.IO.Path.Combine(setupGuideApplicationPath, @"brand\Setup.ico");
                string jobManagementIconPath = System.IO.Path.Combine(setupGuideApplicationPath, @"brand\JobManagement.ico");

                if (!string.IsNullOrEmpty(setupGuideShortcutName))
                {
                    Logger.Log("[Users.CreateShortcuts] Registering SetupGuide protocol handler");
                    // The protocol handler is registered only when a setup guide shortcut is
                    // requested.
                    RegisterProtocolHandler(Path.Combine(destDir, "SetupGuide.exe"));

                    Logger.Log("[Users.CreateShortcuts] Creating SetupGuide shortcut...");

                    // The shortcut file name is the given name with invalid file-name characters
                    // dropped, plus .lnk.
                    ShortcutHelper.CreateShortcutForAllUsers(
                        electronApplicationPath,
                        "\"" + setupGuideApplicationPath + "\"",
                        CleanPath(setupGuideShortcutName) + ".lnk",
                        "ElteLix.SecurePrint.SetupGuide",
                        setupGuideIconPath,
                        BrandingHelper.CompanyShortcutFolderName + "/" + BrandingHelper.ProductName);
                }

                if (!string.IsNullOrEmpty(jobManagementShortcutName))
                {
                    Logger.Log("[Users.CreateShortcuts] Creating JobManagement shortcut...");

                    ShortcutHelper.CreateShortcutForAllUsers(
                        electronApplicationPath,
                        "\"" + jobManagementApplicationPath + "\"",
                        CleanPath(jobManagementShortcutName) + ".lnk",
                        "ElteLix.SecurePrint.JobManagement",
                        jobManagementIconPath,
                        BrandingHelper.CompanyShortcutFolderName + "/" + BrandingHelper.ProductName);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged; shortcuts removed or created before it stay as they
                // are.
                Logger.LogError("[Users.CreateShortcuts] exception: {0}", ex.Message);
            }
        }

        private static void RegisterProtocolHandler(string exePath)
        {
            // Sanity test for valid path
            if (exePath == null) { throw new ArgumentNullException("exePath"); }
            // Rejects any invalid path character before the path is written into the registry
            // command.
            if (exePath.Intersect(Path.GetInvalidPathChars()).Count() > 0) { throw new ArgumentException("exePath contains invalid chars."); }

            // Writes HKEY_CLASSES_ROOT\secureprint; the empty URL Protocol value is what makes
            // Windows treat secureprint: links as a URL scheme.
            using (var secureprintKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("secureprint", true))
            {
                secureprintKey.SetValue("", "URL:Setup Guide");
                secureprintKey.SetValue("URL Protocol", "");

                // Icon index 0 of the executable.
                using (var defaultIcon = secureprintKey.CreateSubKey("DefaultIcon"))
                    defaultIcon.SetValue("", $"{exePath},0");

                // Windows substitutes the clicked URL for %1 when it runs this command.
                using (var shell = secureprintKey.CreateSubKey("shell"))
                using (var open = shell.CreateSubKey("open"))
                using (var command = open.CreateSubKey("command"))
                    command.SetValue("", $"\"{exePath}\" \"%1\" --");
            }
        }

        /// <summary>
        /// Drops each invalid file-name character, e.g. "Setup: Guide?" becomes "Setup Guide"; a
        /// null path throws, which callers avoid by checking for empty names first.
        /// </summary>
        private string CleanPath(string path)
        {
            StringBuilder stringBuilder = new StringBuilder();

            var invalidChars = Path.GetInvalidFileNameChars().AsEnumerable();

            foreach (char c in path)
            {
                if (!invalidChars.Contains(c))
                    stringBuilder.Append(c);
            }

            return stringBuilder.ToString();
        }

        public string LocalUserDomain()
        {
            return UserExtensions.MachineGuidLocalUserDomain();
        }

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public int FindALoggedInUserSession()
        {
            int sessionCount = 0;
            IntPtr sessionInfoPtr = IntPtr.Zero;

            // Enumerates sessions on the local server with a zero handle, reserved 0 and version
            // 1; if enumeration fails, the method falls through to -1.
            if (NativeInterop.WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out sessionInfoPtr, out sessionCount))
            {
                try
                {
                    for (int i = 0; i < sessionCount; i++)
                    {
                        // Entries lie back to back in the returned buffer, so entry i starts i
                        // structure sizes past its start.
                        int offset = i * Marshal.SizeOf(typeof(NativeInterop.WTS_SESSION_INFO));
                        var sessionInfo = (NativeInterop.WTS_SESSION_INFO)Marshal.PtrToStructure(
                            sessionInfoPtr + offset, typeof(NativeInterop.WTS_SESSION_INFO));

                        // The first active session wins; its user name is fetched only for the
                        // log.
                        if (sessionInfo.State == NativeInterop.WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            int sessionId = sessionInfo.SessionId;
                            string userName = GetSessionInfoAsString(sessionId, NativeInterop.WTS_INFO_CLASS.WTSUserName);

                            Logger.Log("[Users.FindALoggedInUserSession] Found logged in user '" + userName + "'");

                            return sessionId;
                        }
                    }
                }
                finally
                {
                    // Runs on the early return too, so the buffer is freed on every path after a
                    // successful enumeration.
                    NativeInterop.WTSFreeMemory(sessionInfoPtr);
                }
            }

            Logger.Log("[Users.FindALoggedInUserSession] Could not find a logged on user session");

            return -1;
        }

        public string QueryUserSessionForLocale(int sessionId)
        {
            try
            {
                Logger.Log("[Users.QueryUserSessionForLocal] Starting the ClientUi in session {0} to perform initialization.", sessionId);

                string clientUiExePath = UsersElectronSupport.GetClientUiExePath();
                ((IUsersElectronSupport)ServiceLocator.Users).StartUserProgram(sessionId, clientUiExePath, "/GetLocale");

                string locale = null;

                // A client on the local machine; the client UI started above is expected to serve
                // this pipe.
                using (var pipeClient = new NamedPipeClientStream("SecurePrintPipe"))
                {
                    // A client UI that doesn't open the pipe within 15 seconds times out into the catch.
                    pipeClient.Connect(15000);

                    using (var reader = new StreamReader(pipeClient))
                    {
                        // A pipe closed without a reply gives a null line, and the Split below
                        // then throws into the catch, so the method returns null.
                        string response = reader.ReadLine();

                        Logger.Log("[Users.QueryUserSessionForLocal] Response from client ui app = " + response);

                        // Takes the text after a single colon: "x:de-DE" gives de-DE, while a
                        // reply with no colon or with several colons gives en.
                        string[] parts = response.Split(':');
                        locale = parts.Length == 2 ? parts[1] : "en";
                    }
                }

                return locale;
            }
            catch (Exception ex)
            {
                // A connect timeout, a launch failure or a bad reply all end here with null.
                Logger.LogError("[Users.QueryUserSessionForLocal] Exception: {0}", ex.Message);

                return null;
            }
        }
    }
}
