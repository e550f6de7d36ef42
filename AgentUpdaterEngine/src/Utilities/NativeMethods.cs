/*
 * Declares the Windows token, process and session calls used to launch a program in a logged-on
 * user's session, plus two helpers built on them. FindActiveUserSession enumerates local sessions
 * and returns the Id of the only active one, or -1. StartUserProgram takes that session's user
 * token, duplicates it as a primary token and starts the program with it. Token handles are
 * wrapped in SafeTokenHandle, whose release calls the CloseHandle declared here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Utilities
{
    public static class NativeMethods
    {
        /// <summary>
        /// MaximumAllowed asks DuplicateTokenEx for whatever access the caller can get rather than
        /// a fixed set of bits.
        /// </summary>
        [Flags]
        internal enum TokenAccessLevels
        {
            AssignPrimary = 0x00000001,
            Duplicate = 0x00000002,
            Impersonate = 0x00000004,
            Query = 0x00000008,
            QuerySource = 0x00000010,
            AdjustPrivileges = 0x00000020,
            AdjustGroups = 0x00000040,
            AdjustDefault = 0x00000080,
            AdjustSessionId = 0x00000100,

            Read = 0x00020000 | Query,
            Write = 0x00020000 | AdjustPrivileges | AdjustGroups | AdjustDefault,
            AllAccess = 0x000F0000 | AssignPrimary | Duplicate | Impersonate | Query | QuerySource | AdjustPrivileges | AdjustGroups | AdjustDefault | AdjustSessionId,
            MaximumAllowed = 0x02000000
        }

        internal enum SecurityImpersonationLevel
        {
            Anonymous = 0,
            Identification = 1,
            Impersonation = 2,
            Delegation = 3,
        }

        internal enum TokenType
        {
            Primary = 1,
            Impersonation
        }

        /// <summary>
        /// Field order mirrors the native session record, because FindActiveUserSession copies each
        /// entry straight out of the enumeration buffer with Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WTS_SESSION_INFO
        {
            public int SessionId;

            private IntPtr pWinStationName;

            /// <summary>
            /// Reads the string from the native pointer on every access, so it is valid only until
            /// WTSFreeMemory releases the enumeration buffer.
            /// </summary>
            public string WinStationName => Marshal.PtrToStringUni(pWinStationName);

            public WTS_CONNECTSTATE_CLASS State;

        }

        internal enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        internal enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSWinStationName = 6,
            WTSDomainName = 7,
            WTSConnectState = 8,
            WTSClientName = 10,
            WTSClientAddress = 14,
            WTSClientDisplay = 15,
            WTSClientProtocolType = 16,
            WTSIsRemoteSession = 29
        }

        [DllImport("Kernel32.dll", SetLastError = true, EntryPoint = "CloseHandle")]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "DuplicateTokenEx")]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        internal static extern bool DuplicateTokenEx(
            [In] SafeTokenHandle ExistingToken,
            [In] TokenAccessLevels DesiredAccess,
            [In] IntPtr TokenAttributes,
            [In] SecurityImpersonationLevel ImpersonationLevel,
            [In] TokenType TokenType,
            out SafeTokenHandle NewToken);

        /// <summary>
        /// StartupInfo and ProcessInformation are classes and so are passed by reference; [Out]
        /// copies the returned handles and Ids back into the ProcessInformation object.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        internal static extern bool CreateProcessAsUserW(
            SafeTokenHandle hToken,
            [MarshalAs(UnmanagedType.LPWStr)] string lpApplicationName,
            [MarshalAs(UnmanagedType.LPWStr)] string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            [MarshalAs(UnmanagedType.LPWStr)] string lpCurrentDirectory,
            [In] StartupInfo lpStartupInfo,
            [Out] ProcessInformation lpProcessInformation);

        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSFreeMemory")]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// A zero server handle means the local machine; on success ppSessionInfo holds pCount
        /// records that must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
        private static extern bool WTSEnumerateSessionsW(
            IntPtr hServer,
            int Reserved,
            int Version,
            out IntPtr ppSessionInfo,
            out int pCount);

        [DllImport("Wtsapi32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
        private static extern bool WTSQuerySessionInformationW(
            IntPtr hServer,
            int SessionId,
            WTS_INFO_CLASS WTSInfoClass,
            out IntPtr ppBuffer,
            out int pBytesReturned);

        [DllImport("Wtsapi32.dll", SetLastError = true, EntryPoint = "WTSQueryUserToken")]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        private static extern bool WTSQueryUserToken(int SessionId, out SafeTokenHandle phToken);

        public static int FindActiveUserSession()
        {
            // Stays -1 when enumeration fails, when no session is active, and when more than one
            // is active, such as a console session and a remote session together.
            var rv = -1;
            int Count;
            var SessionInfoPtr = IntPtr.Zero;
            // If this call fails, no buffer is allocated and the finally that frees it is skipped
            // along with the rest.
            if (NativeMethods.WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out SessionInfoPtr, out Count))
            {
                try
                {
                    var ActiveSessions = new List<WTS_SESSION_INFO>();
                    for (var i = 0; i < Count; i++)
                    {
                        // Entries lie back to back; on 64-bit the record is 24 bytes, so entry i=2
                        // starts 48 bytes into the buffer, and ToInt64 keeps that arithmetic valid
                        // for 64-bit addresses.
                        var sessionInfoSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                        var offset = i * sessionInfoSize;
                        WTS_SESSION_INFO sessionInfo =(WTS_SESSION_INFO) Marshal.PtrToStructure(new IntPtr(SessionInfoPtr.ToInt64() + offset), typeof(WTS_SESSION_INFO));

                        if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                        {
                            ActiveSessions.Add(sessionInfo);
                        }
                    }

                    // Only a single active session counts as a definite target; with several, the
                    // method cannot choose and leaves rv at -1.
                    if (ActiveSessions.Count == 1)
                    {
                        rv = ActiveSessions[0].SessionId;
                    }
                }
                finally
                {
                    NativeMethods.WTSFreeMemory(SessionInfoPtr);
                }
            }
            return rv;
        }

        public static void StartUserProgram(string filename, string commandLine, int toSessionId)
        {
            // When both a file name and arguments are given, the native call takes the first token
            // of the command line as the program name. The leading space stops the first argument
            // from being used that way, so "/quiet" becomes " /quiet". A null command line stays
            // null.
            if (!(string.IsNullOrEmpty(filename)) && commandLine != null)
            {
                commandLine = " " + commandLine;
            }

            SafeTokenHandle TokenHandle = null;
            SafeTokenHandle DupedTokenHandle = null;

            try
            {
                // Fails, for example, for a session without a logged-on user; Win32Exception picks
                // up the error code recorded through SetLastError.
                if (!NativeMethods.WTSQueryUserToken(toSessionId, out TokenHandle))
                    throw new Win32Exception();

                const SecurityImpersonationLevel Level = SecurityImpersonationLevel.Identification;
                // CreateProcessAsUserW needs a primary token, so the session token is duplicated
                // as one before the launch.
                if (!NativeMethods.DuplicateTokenEx(TokenHandle, TokenAccessLevels.MaximumAllowed, IntPtr.Zero, Level, TokenType.Primary, out DupedTokenHandle))
                    throw new Win32Exception();

                var si = new StartupInfo();
                var pi = new ProcessInformation();
                // The empty try with the work in its finally makes the launch and the closing of
                // its handles a constrained region that a thread abort cannot split.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try { }
                finally
                {
                    // Zero flags, a null environment and a null directory give the new process the
                    // calling process's environment and current directory.
                    if (!(NativeMethods.CreateProcessAsUserW(DupedTokenHandle, filename, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, si, pi)))
                        throw new Win32Exception();
                    // Close handles to avoid resource leak
                    CloseHandle(pi.Thread);
                    // The new process keeps running; only this process's handles to it and to its
                    // main thread are released.
                    CloseHandle(pi.Process);
                }
            }
            finally
            {
                if (TokenHandle != null)
                    TokenHandle.Close();
                if (DupedTokenHandle != null)
                    DupedTokenHandle.Close();
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class ProcessInformation
        {
            public IntPtr Process = IntPtr.Zero;
            public IntPtr Thread = IntPtr.Zero;
            public int ProcessId = 0;
            public int ThreadId = 0;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class StartupInfo
        {
            /// <summary>
            /// The native call reads this first field as the record's size, so it is set to the
            /// marshaled size of this class.
            /// </summary>
            private int Size = Marshal.SizeOf(typeof(StartupInfo));

            [MarshalAs(UnmanagedType.LPWStr)]
            private string Reserved1 = null;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Desktop = null;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Title = null;
            public int X;
            public int Y;
            public int XSize;
            public int YSize;
            public int XCountChars;
            public int YCountChars;
            public int FillAttribute;
            public int Flags;
            public short ShowWindow;
            private ushort Reserved2 = 0;
            private IntPtr Reserved3 = IntPtr.Zero;
            public IntPtr StdInput = IntPtr.Zero;
            public IntPtr StdOutput = IntPtr.Zero;
            public IntPtr StdError = IntPtr.Zero;
        }
    }
}
