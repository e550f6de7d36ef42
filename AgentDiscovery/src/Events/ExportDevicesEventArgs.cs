using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Events
{
    /// <summary>
    /// Device data export request event.
    /// </summary>
    public class ExportDevicesEventArgs : EventArgs
    {
        /// <summary>
        /// Export type(See DeviceExportType Enum).
        /// </summary>
        public DeviceExportType ExportType { get; private set; }

        /// <summary>
        /// The export type is fixed at construction; handlers can read it but not change it.
        /// </summary>
        public ExportDevicesEventArgs(DeviceExportType type)
        {
            ExportType = type;
        }
    }
}
