/*
 * Declares the machine-specific contracts the service reaches through ServiceLocator: agent
 * settings, service install and ports, user sessions, print queues, template rendering and
 * per-user files. In the shown code, SecurePrintService.Start takes its port from IServices and
 * uses IPrinters to decide whether to host an IPP printer and to create the queue. IUsers supplies
 * the domain of local users and session locales, and IRegistry supplies the agent machine GUID.
 */
using System.Collections.Generic;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
    /// <summary>
    /// How the secure queue reaches the service: the Secure Delivery Port monitor, IPP to the
    /// service's own IPP printer, or a Standard TCP/IP port.
    /// </summary>
    public enum PrinterPortType
    {
        /// <summary>
        /// The secure queue's port type; SecurePrintService.Start hosts its own IPP printer only
        /// for Ipp.
        /// </summary>
        SecureDeliveryPort,
        Ipp,
        Standard,
    }

    /// <summary>
    /// Agent settings of this machine (Windows registry or the Mac plist store).
    /// </summary>
    public interface IRegistry
    {
        /// <summary>
        /// When null or empty, UserExtensions.MachineGuidLocalUserDomain falls back to the
        /// operating system's GUID, then to the machine name.
        /// </summary>
        string BlueprintMachineGuid { get; }
        bool IsBlueprintServerlessMode { get; }
        bool IsBlueprintServerlessCopyMode { get; }
        bool IsPrintServer { get; }
        int SettingsUpdateFrequencyOverrideMins { get; }
        int OfflineModeCacheTimeoutOverrideSecs { get; }
        Dictionary<string, string> PublicApis { get; }
        bool EnforceCertificateValidation { get; }
        string SecurePrinterName { get; }
        bool ProxyBypassEnabled { get; }
        string ProxyUrl { get; }
        string ProxyUsername { get; }
        string ProxyPassword { get; }
        string GarnoDorAppDataPath { get; }
        string CustomizedDomain { get; }

        void Reload();
        bool IsPrintingOverHttpDisabled(string userSid);
        bool IsIppClientDisabled();
        void WriteJobTcpPortForPortMonitor(int port);
        string GetCurrentUsersLocale();
        /// <summary>
        /// OnSessionLogon calls this only with a non-empty locale from QueryUserSessionForLocale.
        /// </summary>
        void SetCurrentUsersLocale(string locale);
        string GetAgentVersion();
    }

    public interface IServices
    {
        void InstallService();
        void UninstallService();
        /// <summary>
        /// Start passes DefaultLocalServicePort and binds the HTTP listener to whatever port comes
        /// back.
        /// </summary>
        int FindAvailablePort(int defaultPort);
        string[] ListRegions();
        string CurrentRegion();
        void SwitchRegion(string region);
    }

    public interface IUsers
    {
        void CreateShortcuts(string setupGuideShortcutName, string jobManagementShortcutName);
        /// <summary>
        /// UserFactory.UserFrom uses this as the domain of every local user; without an IUsers it
        /// uses MachineGuidLocalUserDomain instead.
        /// </summary>
        string LocalUserDomain();
        int FindALoggedInUserSession();
        string QueryUserSessionForLocale(int sessionId);
    }

    public interface IPrinters
    {
        bool IsPrintQueueInstalled { get; }
        int IppPort { get; }
        /// <summary>
        /// Split at its last slash by StartIppPrinter into the printer name and the base URL.
        /// </summary>
        string IppUrl { get; }
        string SdpUrl { get; }
        PrinterPortType PrinterPortType { get; }

        /// <summary>
        /// Start calls this once the settings refresh ends, on a pool thread; exceptions are logged
        /// only.
        /// </summary>
        void CreateQueue();
        void RemoveQueues();
        PrintQueueInfo GetInstalledSecurePrintQueueInfo();
    }

    public interface IRenderer
    {
        string Branding { get; }
        string SharedTemplateVersion { get; }

        void PrintToSppQueue(string sppQueueName, TemplatePrintData data, string documentName);
        byte[] RenderToRaw(TemplatePrintData data);
        bool TemplateExists(string template);
        string GetTemplateName(string template);
        void UpdateTemplateOverrides(string zipFileToCopy);
    }

    /// <summary>
    /// Files kept for one user under that user's own profile.
    /// </summary>
    public interface IUserScopeStorage
    {
        byte[] Read(string userName, string domainName, string path);
        void Write(string userName, string domainName, string path, byte[] data);
        void Delete(string userName, string domainName, string path);
    }
}
