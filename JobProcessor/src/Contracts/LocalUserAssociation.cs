using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// With no Namespace given, this contract uses the default namespace derived from the CLR
    /// namespace, unlike most contracts here.
    /// </summary>
    [DataContract]
    public class LocalUserAssociation
    {
        [DataMember(IsRequired = true)]
        public string UserName { get; set; }

        [DataMember(IsRequired = true)]
        public string DomainName { get; set; }

        [DataMember(IsRequired = true)]
        public string ReportedUserName { get; set; }

        [DataMember(IsRequired = true)]
        public string ReportedDomainName { get; set; }

        /// <summary>
        /// A null here is written as a nil element rather than omitted.
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool? IsLocalUser { get; set; }
    }
}
