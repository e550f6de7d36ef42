/*
 * Groups application-tracking settings: whether injection is on, with its exclusion and optional
 * inclusion lists, plus document-name mappings, each with a ToString for logs.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ApplicationTracking
    {
        [DataMember(IsRequired = true)]
        public ApplicationTrackingInjection Injection { get; set; }

        [DataMember(IsRequired = true)]
        public DocumentNameMappings DocumentNameMappings { get; set; }

        public override string ToString()
        {
            // string.Format calls each nested ToString, and a null member prints as an empty
            // string.
            return string.Format("Injection:'{0}' Mappings:'{1}'", Injection, DocumentNameMappings);
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ApplicationTrackingInjection
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Exclusions { get; set; }

        /// <summary>
        /// Optional DataMember; null after deserialization when the sender omits it.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string[] Inclusions { get; set; }

        public override string ToString()
        {
            // Both lists fall back to an empty array when null; for example, Exclusions {"a","b"}
            // and no Inclusions give "Enabled:True, Exclusions:[a,b], Inclusions:[]".
            return string.Format(
                "Enabled:{0}, Exclusions:[{1}], Inclusions:[{2}]",
                Enabled,
                string.Join(",", Exclusions ?? new string[0]),
                string.Join(",", Inclusions ?? new string[0]));
        }
    }
}
