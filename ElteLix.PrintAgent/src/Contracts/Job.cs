/*
 * Describes one print job as an ordered data contract, nesting the user, printer and contents with
 * optional costing and transaction parts. The Order values fix the sequence of elements on the
 * wire. [Required] marks members for DataAnnotations validation, which is separate from
 * IsRequired, and IsRequired only governs deserialization. Source and SubmittedTime are stored as
 * strings and converted by wrapper properties.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ElteLix.PrintAgent.Contracts
{
	[DataContract( Namespace = "http://www.evritro.com/Beacon" )]
	public class Job
	{
		/// <summary>
		/// These defaults apply only to objects built in code, because DataContractSerializer runs
		/// neither constructors nor field initializers when it deserializes.
		/// </summary>
		public Job()
		{
			this.SchemaVersion = "2.0";
			this.SubmittedTime = DateTime.UtcNow;
		}

		[Required]
		[DataMember( IsRequired = true, Order = 0 )]
		public string SchemaVersion { get; set; }

		[Required]
		[DataMember( IsRequired = true, Order = 1 )]
		public string Customer { get; set; }

		[DataMember( IsRequired = true, Order = 2 )]
		public Guid Identifier { get; set; }

		[Required]
		[DataMember( IsRequired = true, Order = 3, Name = "Source" )]
		string source = JobSource.Unknown.ToString();

		public JobSource Source
		{
			get { return ( JobSource )Enum.Parse( typeof( JobSource ), this.source ); }
			set { this.source = value.ToString(); }
		}

		[DataMember( IsRequired = true, Order = 4, Name = "SubmittedTime" )]
		string submittedTime;

		public DateTime SubmittedTime
		{
			get { return DateTime.Parse( this.submittedTime ); }
			// The "s" pattern keeps whole seconds and no time zone, so a value read back has Kind
			// Unspecified.
			set { this.submittedTime = value.ToString( "s", System.Globalization.CultureInfo.InvariantCulture ); }
		}

		[DataMember( Order = 5, EmitDefaultValue = false )]
		public string DocumentName { get; set; }

		[Required]
		[DataMember( IsRequired = true, Order = 6 )]
		public User User { get; set; }

		[DataMember( Order = 7, EmitDefaultValue = false )]
		public Application Application { get; set; }

		[Required]
		[DataMember( IsRequired = true, Order = 8 )]
		public Printer Printer { get; set; }

		[Required]
		[DataMember( IsRequired = true, Order = 9 )]
		public Contents Contents { get; set; }

		[DataMember( Order = 10, EmitDefaultValue = false )]
		public Costing Costing { get; set; }

		[DataMember( Order = 11, EmitDefaultValue = false )]
		public Transaction Transaction { get; set; }

		[DataMember( IsRequired = false, Order = 12 )]
		public Guid? ReprintIdentifier { get; set; }

		[DataMember( IsRequired = false, EmitDefaultValue = false, Order = 13 )]
		public ModifiedFinishingOptions ModifiedFinishingOptions { get; set; }

		[DataMember( IsRequired = false, EmitDefaultValue = false, Order = 14 )]
		public string RawJobMetadata { get; set; }

		[DataMember( IsRequired = false, EmitDefaultValue = false, Order = 15 )]
		public string OpenIdLoginEmail { get; set; }

		/// <summary>
		/// These two flags carry no DataMember, so they are not serialized.
		/// </summary>
		public bool IsSecurePrint { get; set; }
		public bool FromSystemUser { get; set; }
	}
}
