/*
 * Holds device data reported over SNMP, with special handling of the serial number. The public
 * SerialNumber can report null while its backing field keeps an empty string. The private
 * SerialNumber2 always writes the raw field, so an empty serial appears under that name only.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Snmp
    {
        [DataMember(IsRequired=true, Order=0)]
        public string MacAddress { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public string Make { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string Model { get; set; }

        private string serialNumber;
        private bool serialNumberMarkedAsTrimmed;
        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string SerialNumber
        {
            get
            {
                if (serialNumberMarkedAsTrimmed)
                    return null;
                else
                    return serialNumber;
            }
            set
            {
                // Trace: set "" and then null, and the flag turns on while the field stays "", so
                // SerialNumber returns null and is omitted while SerialNumber2 writes ""; any
                // non-null value clears the flag and is stored.
                serialNumberMarkedAsTrimmed = 
                    serialNumber == "" && value == null;
                if (! serialNumberMarkedAsTrimmed)
                    serialNumber = value;
            }
        }
        [DataMember(EmitDefaultValue = false)]
        private string SerialNumber2
        {
            get
            {
                return serialNumber;
            }
            // Incoming SerialNumber2 values are discarded, so on read only SerialNumber feeds the
            // field.
            set
            {
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string Location { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public SnmpDiagnostics Diagnostics { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string SystemDescription { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string DeviceDescription { get; set; }
    }
}
