using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common
{
    /// <summary>
    /// Keeps one instance of an agent program per machine through a global mutex
    /// (<c>Global\{8B1CC0B3-…}-&lt;name&gt;</c>), held until disposed. A second instance can bring
    /// the first one's window (found by its title) to the front.
    /// </summary>
    public sealed class ApplicationInstanceEnforcer : IDisposable
    {
        private const string InstanceMutexNameFormat = @"Global\{{8B1CC0B3-8C37-4D6F-AE16-755EA7CE1956}}-{0}";

        private readonly string windowTitle;
        private readonly bool bringFocus;
        private Mutex instanceMutex;

        public ApplicationInstanceEnforcer(string name, string windowTitle, bool bringFocus = true)
        {
            this.windowTitle = windowTitle;
            this.bringFocus = bringFocus;
            this.MutexName = string.Format(CultureInfo.InvariantCulture, InstanceMutexNameFormat, name ?? string.Empty);

            this.instanceMutex = CreateMutex(this.MutexName, out bool created);
            this.IsOnlyInstance = created;
        }

        public string MutexName { get; }

        /// <summary>
        /// True when no other instance held the mutex when this one was made.
        /// </summary>
        public bool IsOnlyInstance { get; }

        /// <summary>
        /// True when this is the only instance; otherwise the other instance's window is brought to
        /// the front when asked, and false is returned.
        /// </summary>
        public bool EnforceSingleInstance()
        {
            if (!this.IsOnlyInstance && this.bringFocus && !string.IsNullOrEmpty(this.windowTitle))
            {
                var current = Process.GetCurrentProcess();
                var other = Process.GetProcessesByName(current.ProcessName)
                    .FirstOrDefault(process => process.Id != current.Id && process.MainWindowTitle == this.windowTitle);
                if (other != null)
                {
                    NativeMethodsFocus.SetForegroundWindow(other.MainWindowHandle);
                }
            }

            return this.IsOnlyInstance;
        }

        public void Dispose()
        {
            if (this.instanceMutex != null)
            {
                if (this.IsOnlyInstance)
                {
                    this.instanceMutex.ReleaseMutex();
                }

                this.instanceMutex.Close();
                this.instanceMutex = null;
            }
        }

        private static Mutex CreateMutex(string name, out bool created)
        {
            var security = new MutexSecurity();
            security.SetAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), MutexRights.FullControl, AccessControlType.Allow));
            try
            {
                return new Mutex(true, name, out created, security);
            }
            catch (NotSupportedException)
            {
                // Access control on kernel objects is Windows-only.
                return new Mutex(true, name, out created);
            }
        }

        private static class NativeMethodsFocus
        {
            [DllImport("user32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool SetForegroundWindow(IntPtr hWnd);
        }
    }
}
