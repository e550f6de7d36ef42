/*
 * Groups text details sent alongside home-device detection: a server name, a list of DNS domains
 * and an adapter description, each left out of the message when null.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class HomeDeviceDetectionDiagnostics
    {
        private string adServer;
        private string[] dnsDomains;
        private string adapterString;

        [DataMember(EmitDefaultValue=false)]
        public string AdServer
        {
            get { return this.adServer; }
            set { this.adServer = value; }
        }

        /// <summary>
        /// A null array is omitted, but an empty array is not null and is still written as an empty
        /// list.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string[] DnsDomains
        {
            get { return this.dnsDomains; }
            set { this.dnsDomains = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string AdapterString
        {
            get { return this.adapterString; }
            set { this.adapterString = value; }
        }

    }
}
