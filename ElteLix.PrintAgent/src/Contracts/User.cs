/*
 * Describes the user who printed a job, including an optional directory location. Only Name is
 * required, and every other member is left out of the output when null.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Wraps a single OU path so that it nests as its own element inside User.
	/// </summary>
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class ActiveDirectoryStructure
	{
		[DataMember( EmitDefaultValue = false )]
		public string OuPath { get; set; }
	}

	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class User
	{
		/// <summary>
		/// These are separate checks: validation rejects a null or empty Name, and deserialization
		/// rejects a missing element.
		/// </summary>
		[Required]
		[DataMember( IsRequired = true )]
		public string Name { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string Domain { get; set; }

		/// <summary>
		/// Only null is left out, so a false value is still written.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		public bool? IsLocal { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string Department { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string FullName { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string Email { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string PhoneNumber { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public string Manager { get; set; }

		[DataMember(EmitDefaultValue=false)]
		public string Position { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public Location Location { get; set; }

		[DataMember( EmitDefaultValue = false )]
		public ActiveDirectoryStructure ActiveDirectoryStructure { get; set; }
	}
}
