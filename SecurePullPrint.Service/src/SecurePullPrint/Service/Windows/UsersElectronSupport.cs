/*
 * Finds a user's terminal-services session and acts as that user in it. FindUserSession and
 * LaunchElectronForUserSession list sessions through EnumerateSessions and read their user and
 * domain with GetSessionInfoAsString. StartUserProgram turns a session id into the user's token,
 * environment block and a new process on the interactive desktop; StartElectronApp builds the
 * electron.exe command line on top of it. InvokeActionAsUser instead impersonates the found user
 * on the current thread. Every native buffer and handle is released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Logger = Electron.Library.Windows.Logger;

namespace SecurePullPrint.Service.Windows
{
    /// <summary>
    /// Finds users' terminal-services sessions and runs programs, the Electron apps and actions as
    /// those users (the service runs as SYSTEM).
    /// </summary>
    public class UsersElectronSupport : IUsersElectronSupport
    {
        /// <summary>
        /// The session of the user, or -1; matches the user name and, unless the account is local,
        /// the session's domain (a local account's domain is the machine name).
        /// </summary>
        public int FindUserSession(string userName, string userDomain, bool? isLocal = null)
        {
            try
            {
                foreach (var session in EnumerateSessions())
                {
                    // Disconnected sessions still count, so a user who has disconnected is found.
                    if (session.State != NativeInterop.WTS_CONNECTSTATE_CLASS.WTSActive && session.State != NativeInterop.WTS_CONNECTSTATE_CLASS.WTSDisconnected)
                    {
                        continue;
                    }

                    // The first session in enumeration order whose names match wins.
                    var sessionUser = GetSessionInfoAsString(session.SessionId, NativeInterop.WTS_INFO_CLASS.WTSUserName);
                    var sessionDomain = GetSessionInfoAsString(session.SessionId, NativeInterop.WTS_INFO_CLASS.WTSDomainName);
                    // The user name must match ignoring case; the domain is skipped when isLocal
                    // is true or no domain is given.
                    if (string.Equals(sessionUser, userName, StringComparison.OrdinalIgnoreCase) &&
                        (isLocal == true || string.IsNullOrEmpty(userDomain) || string.Equals(sessionDomain, userDomain, StringComparison.OrdinalIgnoreCase)))
                    {
                        Logger.Log("[UsersElectronSupport.FindUserSession] {0}\\{1} is in session {2}", sessionDomain, sessionUser, session.SessionId);
                        return session.SessionId;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[UsersElectronSupport.FindUserSession] {0}\\{1}", userDomain, userName);
                // A Win32 failure returns its error code negated, so error 5 gives -5; any other
                // exception gives -1.
                return ex is Win32Exception w ? -Math.Abs(w.NativeErrorCode) : -1;
            }

            return -1;
        }

        /// <summary>
        /// Starts electron.exe (..\Electron beside the install folder) with the app folder
        /// ..\&lt;appName&gt; in the session.
        /// </summary>
        public void StartElectronApp(int userSessionId, string appName, string args = "")
        {
            // The install folder is the parent of this program's base directory.
            var installFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            var electronExe = Path.Combine(installFolder, "Electron", "electron.exe");
            // The quoted app folder is electron's first argument; args are appended as given,
            // without quoting.
            StartUserProgram(userSessionId, electronExe, "\"" + Path.Combine(installFolder, appName) + "\" " + args);
        }

        public void StartUserProgram(int userSessionId, string exePath, string args = "")
        {
            Logger.Log("[UsersElectronSupport.StartUserProgram] Session {0}: {1} {2}", userSessionId, exePath, args);

            // This token is owned here and closed in the finally block on every path.
            if (!NativeInterop.WTSQueryUserToken(userSessionId, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var environment = IntPtr.Zero;
            try
            {
                // environment stays IntPtr.Zero unless this call fills it, and only a nonzero
                // block is destroyed below.
                NativeInterop.CreateEnvironmentBlock(out environment, token, false);
                // Targets the session's interactive desktop so the program's windows can be seen
                // there.
                var startupInfo = new NativeInterop.STARTUPINFO { lpDesktop = @"winsta0\default" };
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                // With no application name, Windows takes the program from the quoted path at the
                // start of the command line; the working directory is the exe's folder.
                if (!NativeInterop.CreateProcessAsUserW(token, null, "\"" + exePath + "\" " + args, IntPtr.Zero, IntPtr.Zero, false,
                        NativeInterop.CREATE_UNICODE_ENVIRONMENT, environment, Path.GetDirectoryName(exePath), ref startupInfo, out var processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The new process is not waited on; both handles are closed at once.
                NativeInterop.CloseHandle(processInfo.hThread);
                NativeInterop.CloseHandle(processInfo.hProcess);
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    NativeInterop.DestroyEnvironmentBlock(environment);
                }
                NativeInterop.CloseHandle(token);
            }
        }

        /// <summary>
        /// Runs the action impersonating the user of the user's session; throws when the user has
        /// none.
        /// </summary>
        public void InvokeActionAsUser(string userName, string userDomain, bool? allowFindOnline, Action action)
        {
            // allowFindOnline is passed as FindUserSession's isLocal argument, so true skips the
            // domain check.
            var sessionId = FindUserSession(userName, userDomain, allowFindOnline);
            if (sessionId < 0)
            {
                throw new InvalidOperationException($"No session found for {userDomain}\\{userName}.");
            }

            if (!NativeInterop.WTSQueryUserToken(sessionId, out var token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The safe handle takes ownership of the token and closes it on dispose.
            using (var tokenHandle = new SafeAccessTokenHandle(token))
            {
                // The action runs synchronously on this thread as the user, and the previous
                // identity returns when it ends.
                WindowsIdentity.RunImpersonated(tokenHandle, action);
            }
        }

        /// <summary>
        /// Starts the Electron app in the first active session; false when there is none or the
        /// start fails.
        /// </summary>
        public bool LaunchElectronForUserSession(string appName, string args)
        {
            try
            {
                foreach (var session in EnumerateSessions())
                {
                    // Unlike FindUserSession, only Active sessions qualify, and the first one in
                    // enumeration order gets the app.
                    if (session.State == NativeInterop.WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        StartElectronApp(session.SessionId, appName, args);
                        return true;
                    }
                }

                Logger.Log("[UsersElectronSupport.LaunchElectronForUserSession] No active session for {0}", appName);
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false rather than thrown.
                Logger.LogError(ex, "[UsersElectronSupport.LaunchElectronForUserSession] {0}", appName);
            }

            return false;
        }

        /// <summary>
        /// The client UI helper (SpoolerService.ClientUi.exe) beside this program.
        /// </summary>
        public static string GetClientUiExePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpoolerService.ClientUi.exe");
        }

        public string GetSessionInfoAsString(int sessionId, NativeInterop.WTS_INFO_CLASS infoClass)
        {
            // IntPtr.Zero means the local server.
            if (!NativeInterop.WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                // The buffer holds a null-terminated Unicode string.
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                NativeInterop.WTSFreeMemory(buffer);
            }
        }

        private static IEnumerable<NativeInterop.WTS_SESSION_INFO> EnumerateSessions()
        {
            // Server handle IntPtr.Zero is the local machine; version 1 is the only accepted
            // value.
            if (!NativeInterop.WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var sessionInfoPtr, out var count))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Copies the records into a managed list before the native array is freed, so callers
            // never read freed memory.
            var sessions = new List<NativeInterop.WTS_SESSION_INFO>();
            try
            {
                var size = Marshal.SizeOf(typeof(NativeInterop.WTS_SESSION_INFO));
                for (var i = 0; i < count; i++)
                {
                    // Each record sits at i times the struct size past the start; with a size of
                    // 24, record 2 is at offset 48.
                    sessions.Add((NativeInterop.WTS_SESSION_INFO)Marshal.PtrToStructure(sessionInfoPtr + i * size, typeof(NativeInterop.WTS_SESSION_INFO)));
                }
            }
            finally
            {
                NativeInterop.WTSFreeMemory(sessionInfoPtr);
            }

            return sessions;
        }
    }
}
