using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation
{
    /// <summary>
    /// A print device as the agent reports it to the server, built from collected asset data by
    /// <c>AssetDeviceMapper</c>.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class Device
    {
        [DataMember]
        public string Identifier { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        [DataMember]
        public string Hostname { get; set; }

        [DataMember]
        public string MacAddress { get; set; }

        [DataMember]
        public string Make { get; set; }

        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public string SerialNumber { get; set; }

        [DataMember]
        public string SystemName { get; set; }

        /// <summary>
        /// Read time of the data, UTC.
        /// </summary>
        [DataMember]
        public DateTime ReadTime { get; set; }

        [DataMember]
        public DeviceStatus Status { get; set; }

        [DataMember]
        public DeviceSnmpSettings SnmpSettings { get; set; }

        /// <summary>
        /// Every other collected value (meters, supplies, alerts, ...) by its asset data name.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Set by a device filter that rejected the device; null for an accepted device.
        /// </summary>
        [DataMember]
        public DeviceFilteredReason? FilteredReason { get; set; }

        public string ToJson()
        {
            var serializer = new DataContractJsonSerializer(typeof(Device), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }

    /// <summary>
    /// Status values of a device; two statuses are equal when all their values are.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class DeviceStatus : IEquatable<DeviceStatus>
    {
        [DataMember]
        public string DeviceState { get; set; }

        [DataMember]
        public string PrinterStatus { get; set; }

        [DataMember]
        public string ErrorState { get; set; }

        [DataMember]
        public string DisplayText { get; set; }

        public bool Equals(DeviceStatus other)
        {
            return other != null
                && string.Equals(this.DeviceState, other.DeviceState, StringComparison.Ordinal)
                && string.Equals(this.PrinterStatus, other.PrinterStatus, StringComparison.Ordinal)
                && string.Equals(this.ErrorState, other.ErrorState, StringComparison.Ordinal)
                && string.Equals(this.DisplayText, other.DisplayText, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => this.Equals(obj as DeviceStatus);

        public override int GetHashCode()
        {
            return (this.DeviceState ?? "").GetHashCode() ^ (this.PrinterStatus ?? "").GetHashCode() ^ (this.ErrorState ?? "").GetHashCode();
        }
    }

    /// <summary>
    /// How the device answered SNMP.
    /// </summary>
    [DataContract(Namespace = AgentDataContract.Namespace)]
    public class DeviceSnmpSettings
    {
        [DataMember]
        public string Community { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string ProtocolConfigurationName { get; set; }
    }
}
