using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    /// <summary>
    /// A message in several forms: for the user, for the administrator and for the developer,
    /// with the code and parameters it was made from.
    /// </summary>
    [DataContract]
    public class LocalizedMessage
    {
        [DataMember]
        public string Context { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public Dictionary<string, string> Parameters { get; set; }

        [DataMember]
        public string UserMessage { get; set; }

        [DataMember]
        public string AdminMessage { get; set; }

        [DataMember]
        public string DeveloperMessage { get; set; }
    }
}
