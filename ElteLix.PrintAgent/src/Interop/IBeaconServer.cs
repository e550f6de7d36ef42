/*
 * Exposes the beacon server to COM as a dual interface, so clients can call it either through the
 * vtable or through IDispatch; the fixed GUID is the interface identity they bind to. Jobs are
 * posted and settings are read as XML strings, while updates pass a PutSettingsRequest object.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Newtonsoft.Json;

using ElteLix.Library;

using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent.Interop
{
	/// <summary>
	/// Interface to beacon server.
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("cccc7fcc-ebfa-474d-b7b3-ddebd36bfe73")]
    public interface IBeaconServer
    {
        [Description("Test the server is running")]
        void Ping();

        /// <summary>
        /// The job and its logical printer arrive as two separate XML documents.
        /// </summary>
        [Description("Post a job to the server")]
        void PostJob(string printJobXml, string logicalPrinterXml);

        [Description("Get the settings in XML. Id(1:BaseSettings, 2:PrintTracker, 3:Normalizer)")]
        string GetSettings(int settingsId);

        [Description("Update the settings on the server")]
        void PutSettings(ElteLix.PrintAgent.Contracts.PutSettingsRequest putSettingsRequest);
    }
}
