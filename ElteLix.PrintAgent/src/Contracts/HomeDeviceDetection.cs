/*
 * Reports home-device detection results: a network fingerprint, a mask, a print location with a
 * confidence figure, and optional diagnostics. All members skip default values, so unset or zero
 * fields are left out of the message.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class HomeDeviceDetection
    {
        /// <summary>
        /// Both uint fields vanish from the output at 0, so a real fingerprint or mask of 0 reads
        /// the same as none.
        /// </summary>
        private uint networkFingerprint;
        private uint heuristicMask;
        private string printLocation;
        private int locationConfidence;
        private HomeDeviceDetectionDiagnostics diagnostics;

        [DataMember(EmitDefaultValue = false)]
        public uint NetworkFingerprint
        {
            get { return this.networkFingerprint; }
            set { this.networkFingerprint = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public uint HeuristicMask
        {
            get { return this.heuristicMask; }
            set { this.heuristicMask = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string PrintLocation
        {
            get { return this.printLocation; }
            set { this.printLocation = value; }
        }

        /// <summary>
        /// A confidence of 0 is likewise omitted, and nothing here limits the range of this value.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int LocationConfidence
        {
            get { return this.locationConfidence; }
            set { this.locationConfidence = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public HomeDeviceDetectionDiagnostics Diagnostics
        {
            get { return this.diagnostics; }
            set { this.diagnostics = value; }
        }
    }
}
