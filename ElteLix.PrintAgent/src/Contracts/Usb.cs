/*
 * Identifies a USB device by vendor and product ID, both required, plus an optional device ID
 * string and serial number that are left out when null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Usb
    {
        string usbVendorID;
        string usbProductID;
        string usbDeviceIDString;
        string usbSerialNumber;

        /// <summary>
        /// IDs are kept as strings, so whatever formatting the sender used passes through
        /// unchanged.
        /// </summary>
        [DataMember(IsRequired = true), Required]
        public string VendorID { get { return usbVendorID; } set { usbVendorID = value; } }
        [DataMember(IsRequired = true), Required]
        public string ProductID { get { return usbProductID; } set { usbProductID = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string DeviceIDString { get { return usbDeviceIDString; } set { usbDeviceIDString = value; } }
        [DataMember(EmitDefaultValue = false)]
        public string UsbSerialNumber { get { return usbSerialNumber; } set { usbSerialNumber = value; } }
   }
}
