/*
 * Data contract pairing a component name with its version, with constants for the component names
 * the agent refers to.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = PrintAgentDataContract.Namespace)]
    public class Component
    {
        public const string ComponentName_Keys          = "Keys";
        public const string ComponentName_SitePassword  = "SitePassword";
        public const string ComponentName_VdiImage      = "VdiImage";

        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        [DataMember(IsRequired = true)]
        public string Version { get; set; }

        public override string ToString()
        {
            // Null parts print as the word null, so a component with no name and version 1.0 reads
            // "null:1.0" instead of throwing.
            return (Name ?? "null") + ":" + (Version ?? "null");
        }
    }
}
