using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.SecureRelease.Contracts.Resources;

namespace ElteLix.SecureRelease.Contracts
{
	/// <summary>
	/// Encapsulates the information relating to a job.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://schemas.vendor.example/SecureRelease/Contracts")]
	public class JobInformation : BasePropertyStorageDataContract, IEquatable<JobInformation>
	{
		#region Fields
		private DateTime submissionTimeUtc;
		private DateTime? expiryTimeUtc;
		private DateTime lastModifiedTimeUtc;
		#endregion

		#region Constructors
		/// <summary>
		/// Initialises a new instance of the <see cref="JobInformation"/> class.
		/// </summary>
		public JobInformation()
		{
			// New instances are stamped 3.0. A deserialised instance does not run this
			// constructor, so its version is whatever was loaded, and OnDeserialized compares that
			// loaded version against 2.0.
			this.ContractVersion = new Version(3, 0);
			this.Source = JobSource.Native;
			this.ApplicationName = String.Empty;
			this.Name = String.Empty;
			// Properties added in later contract versions are optional members, so older payloads
			// may leave them out. This gives them starting values: the current UTC time, an empty
			// operation list and an empty server name.
			this.SetDefaultValuesForIntroducedProperties();
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="JobInformation"/> class using the specified job identifier and job owner.
		/// </summary>
		/// <param name="identifier">The job identifier.</param>
		/// <param name="owner">The job owner.</param>
		public JobInformation(Guid identifier, string owner)
			: this(identifier, owner, default(DateTime), null)
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="JobInformation"/> class using the specified job identifier, job owner and submission time.
		/// </summary>
		/// <param name="identifier">The job identifier.</param>
		/// <param name="owner">The job owner.</param>
		/// <param name="submissionTimeUtc">The UTC job submission time.</param>
		public JobInformation(Guid identifier, string owner, DateTime submissionTimeUtc)
			: this(identifier, owner, submissionTimeUtc, null)
		{
		}

		/// <summary>
		/// Initialises a new instance of the <see cref="JobInformation"/> class using the specified job identifier, job owner, submission time and print group.
		/// </summary>
		/// <param name="identifier">The job identifier.</param>
		/// <param name="owner">The job owner.</param>
		/// <param name="submissionTimeUtc">The UTC job submission time.</param>
		/// <param name="printGroup">The print group.</param>
		public JobInformation(Guid identifier, string owner, DateTime submissionTimeUtc, string printGroup)
			: this()
		{
			// Chains to the default constructor first, so the defaults above are set before these
			// arguments overwrite them.
			this.Identifier = identifier;
			this.Owner = owner;
			// Goes through the UTC-validating setter, so the submission time must satisfy
			// ValidateDateTimeIsUtc even when it comes from the shorter constructors.
			this.SubmissionTimeUtc = submissionTimeUtc;
			this.PrintGroup = printGroup;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Determines whether the specified object is equal to the instance.
		/// </summary>
		/// <param name="obj">The object to compare with the instance.</param>
		/// <returns><see langword="true"/> if the specified object is equal to the instance, otherwise <see langword="false"/>.</returns>
		public override bool Equals(object obj)
		{
			// A non-JobInformation argument becomes null here, which the typed overload treats as
			// not equal.
			return this.Equals(obj as JobInformation);
		}

		/// <summary>
		/// Determines whether the specified <see cref="JobInformation"/> instance is equal to the current instance.
		/// </summary>
		/// <param name="other">The <see cref="JobInformation"/> instance with which to compare the current <see cref="JobInformation"/>.</param>
		/// <returns><see langword="true"/> if the specified <see cref="JobInformation"/> instance is equal to the instance, otherwise <see langword="false"/>.</returns>
		public virtual bool Equals(JobInformation other)
		{
			// Requires the exact same runtime type, so a derived job never equals a base job with
			// the same identifier. This keeps equality symmetric.
			if ((other == null) || (other.GetType() != this.GetType()))
			{
				return false;
			}
			// Identity is the identifier alone. Two snapshots of one job with different state,
			// pages or owner compare equal.
			return this.Identifier.Equals(other.Identifier);
		}

		/// <summary>
		/// Gets the hash code for the instance.
		/// </summary>
		/// <returns>A hash code for the instance.</returns>
		public override int GetHashCode()
		{
			// Must stay in step with Equals. Identifier is settable, so changing it while the job
			// sits in a hash-based collection strands the entry.
			return this.Identifier.GetHashCode();
		}

		/// <summary>
		/// Gets a value indicating whether this job has been delegated by the specified owner.
		/// </summary>
		/// <param name="owner">The owner.</param>
		/// <returns><see langword="true"/> if this job has been delegated by the specified owner, otherwise <see langword="false"/>.</returns>
		public bool IsDelegatedBy(string owner)
		{
			// Owner is validated before any delegation lookup, so a bad owner fails even on an
			// undelegated job.
			ArgumentValidator.ValidateArgumentNotNullOrEmpty("owner", owner);

			// The delegator match is ordinal and case-insensitive. A job with no delegation is
			// never delegated by anyone.
			return ((this.Delegation != null) && (String.Compare(this.Delegation.Delegator, owner, StringComparison.OrdinalIgnoreCase) == 0));
		}

		/// <summary>
		/// Gets a value indicating whether this job has been delegated to any of the specified owners.
		/// </summary>
		/// <param name="owners">The owners.</param>
		/// <returns><see langword="true"/> if this job has been delegated to any of the specified owners, otherwise <see langword="false"/>.</returns>
		public bool IsDelegatedTo(params string[] owners)
		{
			// ToList on a null array throws ArgumentNullException. A call with no arguments passes
			// an empty array and yields false.
			return this.IsDelegatedTo(owners.ToList());
		}

		/// <summary>
		/// Gets a value indicating whether this job has been delegated to any of the specified owners.
		/// </summary>
		/// <param name="owners">The owners.</param>
		/// <returns><see langword="true"/> if this job has been delegated to any of the specified owners, otherwise <see langword="false"/>.</returns>
		public bool IsDelegatedTo(IList<string> owners)
		{
			// Needs both a delegation and a delegate list. Names match ordinally and ignoring
			// case, and any single common name is enough. An empty owners list yields false, and a
			// null one throws from Intersect.
			return ((this.Delegation != null) && (this.Delegation.Delegates != null) && (this.Delegation.Delegates.Intersect(owners, StringComparer.OrdinalIgnoreCase).Count() > 0));
		}

		/// <summary>
		/// Sets the default values for properties introduced in later versions of this data contract.
		/// </summary>
		protected override void SetDefaultValuesForIntroducedProperties()
		{
			// UtcNow has Kind Utc, so it passes the setter's UTC validation.
			this.LastModifiedTimeUtc = DateTime.UtcNow;
			this.OperationTimes = new List<JobOperationTime>();
			this.OwningServerName = String.Empty;
		}

		/// <summary>
		/// Called after the instance has been deserialised.
		/// </summary>
		/// <param name="c">The context for the deserialisation operation.</param>
		[OnDeserialized]
		public void OnDeserialized(StreamingContext c)
		{
			// print group
			if (this.ContractVersion < new Version(2, 0))
			{
				// if the print group property exists in the property container (this will be the case for job information objects created with an older version of the data contract), 
				// then migrate the value to the new print group property
				string printGroup = this.GetProperty<string>("PrintGroup");
				// Only a non-empty legacy value is migrated. A missing or empty one leaves
				// PrintGroup as it was loaded.
				if (!String.IsNullOrEmpty(printGroup))
				{
					this.PrintGroup = printGroup;
				}
			}
		}

		/// <summary>
		/// Converts the specified UTC value to local time.
		/// </summary>
		/// <param name="value">The value to convert.</param>
		/// <returns>The converted value.</returns>
		protected static DateTime? UtcTimeToLocalTime(DateTime? value)
		{
			// No value stays no value, so an unset expiry remains null.
			if (!value.HasValue)
			{
				return value;
			}

			// Stored times are validated as UTC, so this shifts them by the host's current offset.
			// For example, 12:00 UTC becomes 13:00 on a host at UTC+1.
			return value.Value.ToLocalTime();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the name of the original application that created the document associated with the job.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string ApplicationName { get; set; }

		/// <summary>
		/// Gets or sets the job identifier.
		/// </summary>
		[DataMember(IsRequired = true)]
		public Guid Identifier { get; set; }

		/// <summary>
		/// Gets or sets the name of the job.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the job owner name.
		/// </summary>
		[DataMember(IsRequired = true)]
		public string Owner { get; set; }

		/// <summary>
		/// Gets or sets the size of the job in KB.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int SizeInKb { get; set; }

		/// <summary>
		/// Gets or sets the job source.
		/// </summary>
		[DataMember(IsRequired = true)]
		public JobSource Source { get; set; }

		/// <summary>
		/// Gets or sets the job state.
		/// </summary>
		[DataMember(IsRequired = true)]
		public JobStates State { get; set; }

		/// <summary>
		/// Gets the job submission time in the current local time zone.
		/// </summary>
		public DateTime SubmissionTimeLocalInCurrentTimeZone
		{
			// The backing field is non-nullable, so Value always exists. The result depends on the
			// time zone of the machine reading it.
			get { return UtcTimeToLocalTime(this.submissionTimeUtc).Value; }
		}
		
		/// <summary>
		/// Gets or sets the job submission time in UTC.
		/// </summary>
		[DataMember(IsRequired = true)]
		public DateTime SubmissionTimeUtc
		{
			get { return this.submissionTimeUtc; }
			// The validator returns a nullable; a required submission time is unwrapped to a plain
			// DateTime.
			set { this.submissionTimeUtc = ArgumentValidator.ValidateDateTimeIsUtc(value).Value; }
		}

		/// <summary>
		/// Gets the total number of black and white pages, based on <see cref="TotalColorPages"/> and <see cref="TotalPages"/>.
		/// </summary>
		public int TotalBWPages
		{
			// Clamped at zero when colour pages exceed the total. For example, 10 total and 3
			// colour gives 7, while 10 total and 12 colour gives 0 rather than -2.
			get { return Math.Max(this.TotalPages - this.TotalColorPages, 0); }
		}

		/// <summary>
		/// Gets or sets the total number of color pages.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int TotalColorPages { get; set; }

		/// <summary>
		/// Gets or sets the total number of pages across all documents.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int TotalPages { get; set; }
		#endregion

		#region Version 1.1 Properties
		/// <summary>
		/// Gets the job expiry time in the current local time zone.
		/// </summary>
		/// <value>The job expiry time in the current local time zone.</value>
		public DateTime? ExpiryTimeLocalInCurrentTimeZone
		{
			// Null when the job has no expiry.
			get { return UtcTimeToLocalTime(this.expiryTimeUtc); }
		}

		/// <summary>
		/// Gets or sets the job expiry time in UTC.
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public DateTime? ExpiryTimeUtc
		{
			get { return this.expiryTimeUtc; }
			// Null is kept, meaning no expiry. Any value present must satisfy the UTC validation.
			set { this.expiryTimeUtc = ArgumentValidator.ValidateDateTimeIsUtc(value); }
		}

		/// <summary>
		/// Gets or sets the job finishing options.
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public JobFinishingOptions FinishingOptions { get; set; }

		/// <summary>
		/// Gets or sets the job last modified time in UTC.
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public DateTime LastModifiedTimeUtc
		{
			get { return this.lastModifiedTimeUtc; }
			// Unwrapped like SubmissionTimeUtc, so a last-modified time is always present.
			set { this.lastModifiedTimeUtc = ArgumentValidator.ValidateDateTimeIsUtc(value).Value; }
		}

		/// <summary>
		/// Gets or sets the operation times.
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public IList<JobOperationTime> OperationTimes { get; set; }

		/// <summary>
		/// Gets or sets the name of the server instance that the job originated on.
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public string OwningServerName { get; set; }

		/// <summary>
		/// Gets or sets the print group.
		/// </summary>
		[DataMember(Order = 2, IsRequired = false)]
		public string PrintGroup { get; set; }
		#endregion

		#region Version 1.2 Properties
		/// <summary>
		/// Gets or sets the delegation information, which may be <see langword="null"/> if the job has not been delegated.
		/// </summary>
		[DataMember(Order = 3, IsRequired = false)]
		public JobDelegation Delegation { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the job is only being listed because it has been delegated to the user.
		/// </summary>
		/// <value><see langword="true"/> if the job is only being listed because it has been delegated to the user, otherwise <see langword="false"/>.</value>
		[DataMember(Order = 3, IsRequired = false)]
		public bool ListedViaDelegation { get; set; }
		#endregion

		#region Version 1.3 Properties
		/// <summary>
		/// Gets or sets the job activity.
		/// </summary>
		[DataMember(Order = 4, IsRequired = false)]
		public JobActivity Activity { get; set; }

		/// <summary>
		/// Gets or sets the document type (MIME type e.g. "application/postscript").
		/// </summary>
		[DataMember(Order = 4, IsRequired = false)]
		public string DocumentType { get; set; }

		/// <summary>
		/// Gets or sets the total number of sheets across all documents.
		/// </summary>
		[DataMember(Order = 4, IsRequired = false)]
		public int TotalSheets { get; set; }

		/// <summary>
		/// Gets or sets the finishing options.
		/// </summary>
		[DataMember(Order = 4, IsRequired = false)]
		public SupportedJobFinishingOptions SupportedFinishingOptions { get; set; }
		#endregion
	}
}
