using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Printer details from a CUPS system. Every member is optional and omitted from the serialized
    /// form when null.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Mac
    {
        /// <summary>
        /// The back-end CUPS Backend/Driver that is being used by this driver
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CUPSBackend { get; set; }

        /// <summary>
        /// The device URI for the printer
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string DeviceURI { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DeviceName { get; set; }
    }
}
