/*
 * Pairs a user and domain name with the user and domain as reported, plus an optional flag for
 * whether the user is local.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Unlike the other contracts, no Namespace is set, so the serializer's default namespace
    /// derived from the CLR namespace applies; with no Order, members serialize alphabetically.
    /// </summary>
    [DataContract]
    public class LocalUserAssociation
    {
        private string userName;
        private string domainName;
        private string reportedUserName;
        private string reportedDomainName;
        private bool? isLocalUser;

        [DataMember(IsRequired = true)]
        public string UserName { get { return this.userName; } set { this.userName = value; } }

        [DataMember(IsRequired = true)]
        public string DomainName { get { return this.domainName; } set { this.domainName = value; } }

        [DataMember(IsRequired = true)]
        public string ReportedUserName { get { return this.reportedUserName; } set { this.reportedUserName = value; } }

        [DataMember(IsRequired = true)]
        public string ReportedDomainName { get { return this.reportedDomainName; } set { this.reportedDomainName = value; } }

        /// <summary>
        /// A null flag is still written, as a nil element, since EmitDefaultValue stays true;
        /// IsRequired false lets the element be absent on input.
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool? IsLocalUser { get { return this.isLocalUser; } set { this.isLocalUser = value; } }
    }
}
