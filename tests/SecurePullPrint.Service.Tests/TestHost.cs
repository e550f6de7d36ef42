/*
 * Gives the core one object that answers its registry, services, users and printers questions with
 * fixed values, and pairs it with a fresh temp data folder and a local HTTP listener serving the
 * cloud API URL listed in PublicApis. The constructor points the core's data-folder locator at
 * DataFolder, starts the listener on a background thread and registers the host in the static
 * ServiceLocator, so a test only needs to construct it. Each request the listener receives is
 * logged in CloudRequests and answered by the Cloud delegate, which a test can replace at any
 * time. Dispose stops the listener and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecurePullPrint.Service.Tests
{
    /// <summary>
    /// OS classes for the core, a temp data folder, and a cloud API stand-in on 127.0.0.1 that
    /// answers from what the test puts in it.
    /// </summary>
    public sealed class TestHost : IDisposable, IRegistry, IServices, IUsers, IUsersElectronSupport, IPrinters
    {
        /// <summary>
        /// A new GUID per host keeps the folders of separate hosts apart; nothing here creates the
        /// folder, and Dispose swallows any error from deleting it.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "spp-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Records the app name and arguments of each StartElectronApp call joined by one space,
        /// e.g. "app " when args is left empty.
        /// </summary>
        public readonly List<string> Started = new List<string>();
        public readonly List<string> CloudRequests = new List<string>();
        /// <summary>
        /// Takes the request path and body and returns the response text; the default throws, which
        /// ServeCloud turns into a 503 reply with no body, so the cloud looks unreachable until a
        /// test sets its own function.
        /// </summary>
        public Func<string, string, string> Cloud = (path, body) => throw new WebException("offline");
        private readonly HttpListener cloud = new HttpListener();
        /// <summary>
        /// Picked once per host, so IppPort and IppUrl always name the same port.
        /// </summary>
        private readonly int ippPort = FreePort();

        public TestHost()
        {
            // This hook is static and process-wide, like the ServiceLocator registration below, so
            // two hosts alive at once would override each other; test parallelization is turned
            // off for the assembly.
            CoreConfiguration.InjectGarnoDorAppDataFolderLocator(() => this.DataFolder);
            var cloudPort = FreePort();
            // The API base has no trailing slash, while the listener prefix below ends in one, as
            // HttpListener requires of every prefix.
            this.PublicApis = new Dictionary<string, string> { { "GarnoDorSrApi", $"http://127.0.0.1:{cloudPort}/api" } };
            this.cloud.Prefixes.Add($"http://127.0.0.1:{cloudPort}/api/");
            this.cloud.Start();
            new Thread(this.ServeCloud) { IsBackground = true }.Start();
            // Registers this object for the first four roles; the last two are passed as null.
            ServiceLocator.Register(this, this, this, this, null, null);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; it is read back and the listener
            // stopped, so the caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void ServeCloud()
        {
            while (this.cloud.IsListening)
            {
                HttpListenerContext context;
                // Close in Dispose makes GetContext throw, which returns from this loop and ends
                // the background thread.
                try { context = this.cloud.GetContext(); } catch { return; }
                var path = context.Request.Url.AbsolutePath;
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Logged before the handler runs, so a request the handler fails on is still
                // recorded; the list is locked because this thread and the test share it.
                lock (this.CloudRequests) this.CloudRequests.Add(path);
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(this.Cloud(path, body));
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch
                {
                    // Any exception from Cloud, including the default WebException, becomes a 503
                    // with an empty body.
                    context.Response.StatusCode = 503;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            this.cloud.Close();
            // Errors are ignored, e.g. when the folder was never created or a file in it is still
            // open.
            try { Directory.Delete(this.DataFolder, true); } catch { }
        }

        // IRegistry
        public string BlueprintMachineGuid => "8C1D2E3F-0000-4000-8000-000000000001";
        public bool IsBlueprintServerlessMode => false;
        public bool IsBlueprintServerlessCopyMode => false;
        public bool IsPrintServer => false;
        public int SettingsUpdateFrequencyOverrideMins => 0;
        public int OfflineModeCacheTimeoutOverrideSecs => 0;
        public Dictionary<string, string> PublicApis { get; }
        public bool EnforceCertificateValidation => true;
        public string SecurePrinterName => null;
        public bool ProxyBypassEnabled => false;
        public string ProxyUrl => null;
        public string ProxyUsername => null;
        public string ProxyPassword => null;
        public string GarnoDorAppDataPath => this.DataFolder;
        public string CustomizedDomain => null;
        public string UsersLocale;
        public void Reload() { }
        public bool IsPrintingOverHttpDisabled(string userSid) => false;
        public bool IsIppClientDisabled() => false;
        public void WriteJobTcpPortForPortMonitor(int port) { }
        /// <summary>
        /// Returns whatever SetCurrentUsersLocale stored last, null before any call;
        /// QueryUserSessionForLocale instead always answers fr-CA.
        /// </summary>
        public string GetCurrentUsersLocale() => this.UsersLocale;
        public void SetCurrentUsersLocale(string locale) => this.UsersLocale = locale;
        public string GetAgentVersion() => "1.0";

        // IServices
        public void InstallService() { }
        public void UninstallService() { }
        /// <summary>
        /// Ignores the requested default and hands out a fresh free port.
        /// </summary>
        public int FindAvailablePort(int defaultPort) => FreePort();
        public string[] ListRegions() => new string[0];
        public string CurrentRegion() => null;
        public void SwitchRegion(string region) { }

        // IUsers, IUsersElectronSupport
        public void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName) { }
        public string LocalUserDomain() => "mg:test";
        public int FindALoggedInUserSession() => 1;
        public string QueryUserSessionForLocale(int sessionId) => "fr-CA";
        /// <summary>
        /// Only the user name alice resolves, to session 1, whatever the domain; any other name
        /// gets -1.
        /// </summary>
        public int FindUserSession(string userName, string userDomain, bool? isLocal = null) => userName == "alice" ? 1 : -1;
        public void StartElectronApp(int userSessionId, string appName, string args = "") { lock (this.Started) this.Started.Add(appName + " " + args); }
        public void StartUserProgram(int userSessionId, string exePath, string args = "") { }

        // IPrinters
        public bool IsPrintQueueInstalled => true;
        public int IppPort => this.ippPort;
        public string IppUrl => $"ipp://127.0.0.1:{this.ippPort}/ipp/print/SecurePrinter";
        public string SdpUrl => "paagent://SecureDeliveryPort";
        public PrinterPortType PrinterPortType => PrinterPortType.Ipp;
        public void CreateQueue() { }
        public void RemoveQueues() { }
        public PrintQueueInfo GetInstalledSecurePrintQueueInfo() => null;
    }
}
