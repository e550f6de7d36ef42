/*
 * Holds a place as five optional text levels, from region and site down to building, floor and
 * area. Each level is dropped from the serialized form when null, so a location may carry any
 * subset of them.
 */
namespace ElteLix.PrintAgent.Contracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Location
    {
        private string region;
        private string site;
        private string building;
        private string floor;
        private string area;

        /// <summary>
        /// No check ties the levels together, so a floor may be set with no building or site.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Region
        {
            get { return this.region; }
            set { this.region = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public string Site
        {
            get { return this.site; }
            set { this.site = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public string Building
        {
            get { return this.building; }
            set { this.building = value; }
        }
        [DataMember(EmitDefaultValue = false)]
        public string Floor
        {
            get { return this.floor; }
            set { this.floor = value; }
        }

        [DataMember(EmitDefaultValue = false)]
        public string Area
        {
            get { return this.area; }
            set { this.area = value; }
        }
    }
}
