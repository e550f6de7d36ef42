using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Holds optional place names from region down to area; any null level is left out, so a
    /// payload may carry only some levels.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Location
    {
        [DataMember(EmitDefaultValue = false)]
        public string Region { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Site { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Building { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Floor { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Area { get; set; }
    }
}
