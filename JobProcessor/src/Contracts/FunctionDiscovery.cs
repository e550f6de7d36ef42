/*
 * Carries a list of name/value string pairs; the list is omitted when null, but each pair needs
 * both Name and Value present.
 */
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class FunctionDiscovery
    {
        [DataMember(EmitDefaultValue = false)]
        public FunctionDiscoveryValue[] Values { get; set; }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class FunctionDiscoveryValue
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; }
        [DataMember(IsRequired = true)]
        public string Value { get; set; }
    }
}
