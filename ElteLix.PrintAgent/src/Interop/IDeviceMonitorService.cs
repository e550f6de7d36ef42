/*
 * Imports an existing COM interface by its GUID so that the device monitor service can be called
 * through late-bound dispatch.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.ServiceModel.Web;

using Newtonsoft.Json;

using Ionic.Zip;
using ElteLix.Library;

using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent.Interop
{
    /// <summary>
    /// COM interface of the device monitor service.
    /// </summary>
    [ComImport]
    [Guid("C80C18ED-A60C-429D-AE01-EB26F599993D")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface IDeviceMonitorService
    {
        /// <summary>
        /// Calls go by dispatch id 1, so this id must match the one the server defines.
        /// </summary>
        [DispId(1)]
        void StartMonitoringJob(String printerName, String jobGuid);
    }
}
