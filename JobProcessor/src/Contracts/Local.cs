/*
 * Describes a locally attached port: a required port type kept as its enum name, plus optional
 * share name and USB details.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Local
    {
        [DataMember(IsRequired = true, Name = "PortType"), Required]
        private string portType;
        public LocalPortType PortType
        {
            // Enum.Parse throws when portType is null or not a LocalPortType name.
            get { return (LocalPortType) Enum.Parse(typeof(LocalPortType), portType); }
            set { portType = value.ToString(); }
        }

        [DataMember(EmitDefaultValue = false)]
        public string ShareName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Usb USB { get; set; }
    }
}
