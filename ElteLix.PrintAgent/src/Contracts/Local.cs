/*
 * Describes a locally attached printer port and the machine it belongs to. The port type travels
 * as raw text and is exposed as a LocalPortType enum, while share name and USB details are
 * optional.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Local
    {
        /// <summary>
        /// Serialized under PortType as a string, so unknown or differently cased values still
        /// deserialize; the property below parses case-insensitively and returns the enum's zero
        /// value when parsing fails.
        /// </summary>
        [DataMember(IsRequired = true, Name = "PortType"), Required]
        string portType;
        
        string shareName;
        Usb usb;

        public LocalPortType PortType { get { LocalPortType parsed; Enum.TryParse(portType, true, out parsed); return parsed; } set { portType = value.ToString(); } }
        
        [DataMember(EmitDefaultValue = false)]
        public string ShareName { get { return shareName; } set { shareName = value; } }
        
        [DataMember(EmitDefaultValue = false)]
        public Usb USB { get { return usb; } set { usb = value; } }
    }

    /// <summary>
    /// Only Name must be present when deserializing; hostname, address and operating system are
    /// plain strings omitted when null, and IPAddress gets no format check.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Machine : ILocalMachine
    {
        string machineName;
        string machineHostname;
        string machineIPAddress;
        string machineOperatingSystem;
        
        [DataMember(IsRequired = true), Required]
        public string Name { get { return machineName; } set { machineName = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string Hostname { get { return machineHostname; } set { machineHostname = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string IPAddress { get { return machineIPAddress; } set { machineIPAddress = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string OperatingSystem { get { return machineOperatingSystem; } set { machineOperatingSystem = value; } }
   }
}
