namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// This contract defines the settings used to configure the WCF hosting duties. There is a substructure
    /// for the endpoints and other useful configurable properties.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class WcfSettings : BaseDataContract
    {
        public WcfSettings()
        {
            // Default ports to the IIS and Evritro print server equivalents.
            HttpPort = 8080;
            // HostWebSecureReleaseServices and HostWorkstationReleaseService are not assigned, so
            // both stay false.
            NetTcpPort = 808;
        }

        [DataMember(IsRequired = true)]
        public bool HostWebSecureReleaseServices { get; set; }

        [DataMember(IsRequired = true)]
        public bool HostWorkstationReleaseService { get; set; }

        [DataMember(IsRequired = true)]
        public int HttpPort { get; set; }

        [DataMember(IsRequired = true)]
        public int NetTcpPort { get; set; }
    }
}
