using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a request to list information about all available jobs.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ListJobsRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListJobsRequest"/>.</para>
        /// </summary>
        public ListJobsRequest()
            : this(new List<string>(), new List<string>(), null)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListJobsRequest"/>.</para>
        /// </summary>
        /// <param name="owners">The owners to be filtered on.</param>
        public ListJobsRequest(IList<string> owners)
            : this(owners, new List<string>(), null)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListJobsRequest"/>.</para>
        /// </summary>
        /// <param name="owners">The owners to be filtered on.</param>
        /// <param name="printGroups">The print groups to be filtered on.</param>
        public ListJobsRequest(IList<string> owners, IList<string> printGroups) 
            : this(owners, printGroups, null)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of <see cref="ListJobsRequest"/>.</para>
        /// </summary>
        /// <param name="owners">The owners to be filtered on.</param>
        /// <param name="printGroups">The print groups to be filtered on.</param>
        /// <param name="deviceInformation">The device information.</param>
        public ListJobsRequest(IList<string> owners, IList<string> printGroups, DeviceInformation deviceInformation)
        {
            // Requests built through any constructor carry contract version 4.2.
            ContractVersion = new Version(4, 2);
            // Defaults for the later-added members are applied first. The arguments assigned below
            // then override them, so the PrintGroups default is replaced by the caller's list.
            SetDefaultValuesForIntroducedProperties();

            // DeviceInformation may be null, which is what the shorter constructors pass.
            DeviceInformation = deviceInformation;
            // Device details are included by default. Clear this flag to list jobs only.
            IncludeDevices = true;
            // An empty list is set here rather than null.
            JobSources = new List<JobSource>();
            // The caller's list is copied, so later changes to it do not affect this request. A
            // null owners list throws ArgumentNullException.
            Owners = new List<string>(owners);
            // This is copied like Owners. A null printGroups list throws ArgumentNullException.
            PrintGroups = new List<string>(printGroups);
        }

        /// <summary>
        /// Gets or sets the device information.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DeviceInformation DeviceInformation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether device information should be included.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool IncludeDevices { get; set; }

        /// <summary>
        /// Gets or sets the job sources to be filtered on.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<JobSource> JobSources { get; set; }

        /// <summary>
        /// Gets or sets the owners to be filtered on.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<string> Owners { get; set; }

        /// <summary>
        /// Gets or sets whether expired jobs should be included in the listing.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public bool IncludeExpiredJobs { get; set; }

        /// <summary>
        /// Gets or sets whether held client-side jobs should be included in the listing.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public IncludeHeldJobs IncludeHeldJobs { get; set; }

        /// <summary>
        /// Gets or sets whether remote non-joined jobs should be included in the listing.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public bool IncludeRemoteJobs { get; set; }

        /// <summary>
        /// Gets or sets the print groups to be filtered on.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public IList<string> PrintGroups { get; set; }

        /// <summary>
        /// Gets or sets whether delegated jobs should be included in the listing.
        /// <para>Introduced in secure release 4.05.3</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 3)]
        public bool IncludeDelegatedJobs { get; set; }

        /// <summary>
        /// <para>Gets or sets whether any of the remaining "custom filter" properties are to be applied.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public bool ApplyLimits { get; set; }

        /// <summary>
        /// <para>Gets or sets the number of jobs to skip when ApplyLimits is true.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public int? Skip { get; set; }

        /// <summary>
        /// <para>Gets or sets the maximum number of jobs to return when ApplyLimits is true.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public int? Limit { get; set; }

        /// <summary>
        /// <para>Gets or sets the earliest (inclusive) submisson time to filter on.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public DateTime? SubmissionTimeUtcAfter { get; set; }

        /// <summary>
        /// <para>Gets or sets the latest (inclusive) submisson time to filter on.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public DateTime? SubmissionTimeUtcBefore { get; set; }

        /// <summary>
        /// <para>Gets or sets the wildcard search pattern to apply to the job owner's display names when retrieving jobs.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public string OwnerLike { get; set; }

        /// <summary>
        /// <para>Gets or sets whether to sort the results in descending order by Sort Timestamp.</para>
        /// <para>Introduced in Secure Release v4.11</para>
        /// </summary>
        [DataMember(IsRequired = false, Order = 4)]
        public bool SortDescending { get; set; }

        /// <summary>
        /// Returns a deep clone of the <see cref="ListJobsRequest"/>.
        /// </summary>
        public new ListJobsRequest Clone()
        {
            // This goes through the base ICloneable implementation and casts the result, so
            // callers get a typed ListJobsRequest without casting. The new modifier hides the base
            // Clone.
            return (ListJobsRequest)((ICloneable)this).Clone();
        }

        /// <summary>
        /// Sets the default value for all properties which were introduced in a version subsequent from IncludeRemoteJobsVersion.
        /// </summary>
        protected override void SetDefaultValuesForIntroducedProperties()
        {
            // The later-added filters default to the broadest listing: remote and delegated jobs
            // are included unless a caller clears them.
            IncludeRemoteJobs = true;
            // An empty print group list means no print group filter is supplied. It is set to an
            // empty list so it is never null.
            PrintGroups = new List<string>();
            IncludeDelegatedJobs = true;
        }
    }
}
