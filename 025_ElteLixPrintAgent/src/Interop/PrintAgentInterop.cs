using Ionic.Zip;
using Evritro.Schemas.OutputServices.Destination._2009;
using Evritro.Schemas.OutputServices.JobContents._2009;
using Evritro.Schemas.OutputServices.LogicalPrinter._2009;
using Evritro.Schemas.OutputServices.PrinterInfo._2009;
using Evritro.Schemas.OutputServices.PrintJob._2009;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Utility.Media;
using ElteLix.PrintAgent.Utility.Xml;
using System;
using System.Runtime.InteropServices;
using System.Xml.XPath;
using ElteLix.PrintAgent.Utility.Logging;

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
            return true;
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public IBeaconServer BeaconServer
        {
            get { return null; }
        }

        public IPolicyNotificationService NotificationService
        {
            get { return null; }
        }

        public IAssetManagement AssetManagement
        {
            get { return null; }
        }

        public IDeviceMonitor DeviceMonitor
        {
            get { return null; }
        }

        #endregion
    }
}
