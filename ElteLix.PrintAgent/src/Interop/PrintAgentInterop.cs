/*
 * Gives COM clients the print agent's entry point and its lifetime. A client gets a bag from
 * CreateKeyValueBag, passes it to Initialize, then calls Start and later Stop. Initialize prepares
 * logging, asset management and the settings manager before PrintAgentController sees the bag. The
 * beacon, asset management and device monitor services are created lazily for each instance, while
 * the notification service is a shared singleton.
 */
using Ionic.Zip;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;
using System;
using System.Runtime.InteropServices;
using System.Xml.XPath;

namespace ElteLix.PrintAgent.Interop
{
    /// <summary>
    /// COM clients create this class by this Guid and ProgId, so changing either breaks existing
    /// registrations. ClassInterfaceType.None exposes only IPrintAgentInterop to COM.
    /// </summary>
    [Guid("cccc7fcc-ebfa-474d-b7b3-ddebd36bfe7A")]
    [ProgId("ElteLix.PrintAgentInterop")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PrintAgentInterop : IPrintAgentInterop 
    {
        public PrintAgentInterop()
        {
        }

        #region IPrintAgentInterop Members

        /// <summary>
        /// Create a container (dictionary) for initializing the IPrintAgentInterop object
        /// </summary>
        public IKeyValueBag CreateKeyValueBag()
        {
            // Hands out the internal bag behind its interface, so COM callers can fill settings
            // without seeing the concrete type.
            return new KeyValueBag();
        }

        public bool Initialize(IKeyValueBag settings)
        {
            Logging.Logger.InitializeDefaultLogging("PrintAgent", LocalConfig.Current.LogsPath);
            Interop.AssetManagement.InitializeSettings();
            // Both actions are registered before InitFromLocalCache, so they are in place when the
            // cached settings are loaded.
            SettingsManager.Instance.RegisterAction(new AgentStatus.UninstallAction());
            SettingsManager.Instance.RegisterAction(new AgentStatus.RemoteLogTransferAction(PrintAgentController.LifetimeEvents));
            SettingsManager.Instance.InitFromLocalCache();
            // The return value is the controller's alone, and the steps above have already run
            // even when it reports failure.
            return PrintAgentController.Initialize(settings);
        }

        public void Start()
        {
            PrintAgentController.Start();
            JobUploadProcessing.Start();
            SnmpConfigurationsManager.Instance.RefreshSettings();
            Logging.LoggingManager.Start();
            DirectoryService.ActiveDirectorySettingsManager.Start();
            SettingsEventObserver.StartWaitingForInvalidateEvent();
            PolicyService.PolicyServiceHostFactory.InitializeInstance(null);
            PolicyService.PolicyServiceHostFactory.Instance.Start();
            // The starting event is raised only after every service above has been started.
            PrintAgentController.LifetimeEvents.RaiseServiceStarting();
        }

        public void Stop()
        {
            // Stop raises the stopping event first, before any service is stopped.
            PrintAgentController.LifetimeEvents.RaiseServiceStopping();
            PrintAgentController.Stop();
            JobUploadProcessing.Stop();
            SettingsEventObserver.StopWaitingForInvalidateEvent();
            // Guards against stopping a policy host that Start never initialized.
            if (PolicyService.PolicyServiceHostFactory.IsInitialized)
            {
                PolicyService.PolicyServiceHostFactory.Instance.Stop();
            }
        }

        public IBeaconServer BeaconServer
        {
            // Created on first read and kept, so later reads return the same BeaconServer.
            get { return beaconServer ?? (beaconServer = new BeaconServer()); }
        }

        public IPolicyNotificationService NotificationService
        {
            get { return PolicyNotificationService.PolicyNotificationService.Instance; }
        }

        public IAssetManagement AssetManagement
        {
            get { return assetManagement ?? (assetManagement = new AssetManagement()); }
        }

        public IDeviceMonitor DeviceMonitor
        {
            get { return deviceMonitor ?? (deviceMonitor = new DeviceMonitor()); }
        }

        /// <summary>
        /// Backing fields for the lazy properties, each null until its first read.
        /// </summary>
        private IBeaconServer beaconServer;
        private IDeviceMonitor deviceMonitor;
        private IAssetManagement assetManagement;

        #endregion
    }
}
