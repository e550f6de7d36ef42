/*
 * Carries a settings payload as one string together with credentials and a schema version; all
 * four members must be present when the request is read.
 */
using System;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PutSettingsRequest
    {
        [DataMember(IsRequired = true)]
        public Version SchemaVersion { get; set; }
        [DataMember(IsRequired = true)]
        public string UserName { get; set; }
        [DataMember(IsRequired = true)]
        public string Password { get; set; }
        [DataMember(IsRequired = true)]
        public string Settings { get; set; }
    }
}
