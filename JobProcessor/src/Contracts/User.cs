/*
 * Describes the submitting user: only Name is required, and every other member, including the
 * nested location and directory data, is left out when null.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class User
    {
        /// <summary>
        /// Name is enforced both when reading and by DataAnnotations validation.
        /// </summary>
        [DataMember(IsRequired = true), Required]
        public string Name { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Domain { get; set; }
        /// <summary>
        /// For bool? the default is null, so false is still written and only an unknown value is
        /// omitted.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool? IsLocal { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string DesktopName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string DesktopDomain { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Department { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string FullName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Email { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string PhoneNumber { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Manager { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Position { get; set; }
        /// <summary>
        /// Location and the directory path are nested contracts, each omitted as a whole when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Location Location { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ActiveDirectoryStructure ActiveDirectoryStructure { get; set; }
    }
}
