/*
 * Describes an environment by customer name, product version text and print server count. Every
 * member is IsRequired, so deserializing a message that lacks any of them fails.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class JalvitorEnvironment
    {
        private string customerName;
        private string productVersion;
        private int numberOfPrintServers;

        [DataMember(IsRequired = true)]
        public string CustomerName
        {
            get { return this.customerName; }
            set { this.customerName = value; }
        }

        [DataMember(IsRequired = true)]
        public string ProductVersion
        {
            get { return this.productVersion; }
            set { this.productVersion = value; }
        }

        /// <summary>
        /// Because it is required and does not skip defaults, a count of 0 is still written and
        /// must be present.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int NumberOfPrintServers
        {
            get { return this.numberOfPrintServers; }
            set { this.numberOfPrintServers = value; }
        }
    }
}
