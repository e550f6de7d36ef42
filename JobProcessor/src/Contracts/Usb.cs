/*
 * Identifies a USB device by required vendor and product IDs, which the serializer and validation
 * both check, plus an optional device ID string and serial number.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Usb
    {
        [DataMember(IsRequired = true), Required]
        public string VendorID { get; set; }
        [DataMember(IsRequired = true), Required]
        public string ProductID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DeviceIDString { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string UsbSerialNumber { get; set; }
    }
}
