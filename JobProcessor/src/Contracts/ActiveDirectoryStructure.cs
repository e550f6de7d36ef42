/*
 * Carries one optional directory path string; when OuPath is null the element is left out of the
 * payload.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ActiveDirectoryStructure
    {
        [DataMember(EmitDefaultValue=false)]
        public string OuPath { get; set; }
    }
}
