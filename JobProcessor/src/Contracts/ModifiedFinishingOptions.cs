using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Overrides for finishing options. A null value means no override; nulls are still written
    /// since EmitDefaultValue is not turned off.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ModifiedFinishingOptions
    {
        /// <summary>
        /// Number of copies
        /// </summary>
        [DataMember(IsRequired = false)]
        public int? Copies { get; set; }
        /// <summary>
        /// Duplex (true) or Simplex (false)
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool? Duplex { get; set; }

        /// <summary>
        /// Null leaves colour mode unchanged.
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool? Mono { get; set; }
    }
}
