using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Home device detection result. The numeric members are omitted when zero, so a zero
    /// fingerprint, mask or confidence is indistinguishable from an absent one.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class HomeDeviceDetection
    {
        /// <summary>
        /// Machine ID generated from network information.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public uint NetworkFingerprint { get; set; }

        /// <summary>
        /// Bit mask of the available heuristics.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public uint HeuristicMask { get; set; }

        /// <summary>
        /// Omitted from the serialized form when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string PrintLocation { get; set; }

        /// <summary>
        /// Percentage of Confidence the server has on the location ID.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int LocationConfidence { get; set; }

        /// <summary>
        /// Optional diagnostics information.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public HomeDeviceDetectionDiagnostics Diagnostics { get; set; }
    }

    /// <summary>
    /// Optional diagnostics; each member is left out when null.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class HomeDeviceDetectionDiagnostics
    {
        [DataMember(EmitDefaultValue = false)]
        public string AdServer { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] DnsDomains { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string AdapterString { get; set; }
    }
}
