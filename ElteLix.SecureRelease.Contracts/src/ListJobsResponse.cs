using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using ElteLix.SecureRelease.Contracts.Resources;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Represents a list of jobs.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class ListJobsResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ListJobsResponse"/>.
        /// </summary>
        public ListJobsResponse()
            : this(new List<JobInformation>(), new List<DeviceInformation>(), new Dictionary<Guid, IList<Int32>>())
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ListJobsResponse"/>.
        /// </summary>
        /// <param name="jobs">The list of jobs.</param>
        /// <param name="devices">The list of devices.</param>
        public ListJobsResponse(IList<JobInformation> jobs, IList<DeviceInformation> devices)
            : this(jobs, devices, new Dictionary<Guid, IList<Int32>>())
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="ListJobsResponse"/>.
        /// </summary>
        /// <param name="jobs">The list of jobs.</param>
        /// <param name="devices">The list of devices.</param>
        /// <param name="compatibleDevices">A map of Job Identifiers to Device Ids.</param>
        public ListJobsResponse(IList<JobInformation> jobs, IList<DeviceInformation> devices, IDictionary<Guid, IList<Int32>> compatibleDevices)
        {
            // Responses built through any constructor carry contract version 4.2.
            ContractVersion = new Version(4, 2);

            // jobs, devices and compatibleDevices are stored by reference, not copied.
            Jobs = jobs;
            Devices = devices;
            CompatibleDevices = compatibleDevices;

            // This runs after the assignments and only sets ServersQueried, so it does not
            // overwrite Jobs, Devices or CompatibleDevices.
            SetDefaultValuesForIntroducedProperties();
        }

        /// <summary>
        /// <para>Gets the compatible devices, the list of devices if the job has specific compatibility requirements or a reference to the full list otherwise.</para>
        /// </summary>
        public IList<DeviceInformation> GetCompatibleDevices(JobInformation job)
        {
            // A null job throws before the lookup.
            ArgumentValidator.ValidateArgumentNotNull("job", job);
            
            // This is a linear scan using JobInformation equality. A job that is not in Jobs
            // throws ArgumentException rather than returning an empty list.
            if (!Jobs.Contains(job, JobInformationComparer.Comparer))
            {
                throw new ArgumentException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.ErrorJobNotFound,
                        job.Identifier),
                    "job");
            }

            // A job without an entry has no restriction. In that case the Devices list itself is
            // returned, not a copy, so changes to the result change this response.
            if ((CompatibleDevices == null) || (!CompatibleDevices.ContainsKey(job.Identifier)))
            {
                return Devices;
            }

            // Devices without a DeviceId are always excluded. For example, if the map holds [1, 3]
            // and Devices have ids 1, 2, 3 and none, the result is the devices with ids 1 and 3,
            // as a new list.
            return Devices
                .Where(device => device.DeviceId.HasValue && CompatibleDevices[job.Identifier].Contains(device.DeviceId.Value))
                .ToList();
        }

        /// <summary>
        /// Gets or sets the map of job identifiers to compatible device ids.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IDictionary<Guid, IList<Int32>> CompatibleDevices { get; set; }
        
        /// <summary>
        /// Gets or sets the list of jobs.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<JobInformation> Jobs { get; set; }

        /// <summary>
        /// Gets or sets the list of devices.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<DeviceInformation> Devices { get; set; }

        /// <summary>
        /// Gets or sets the list of secure release servers queried in the request.
        /// </summary>
        [DataMember(IsRequired = false, Order = 2)]
        public IList<string> ServersQueried { get; set; }

        /// <summary>
        /// Gets or sets the total number of jobs accessible to the user, before applying any quantity limits, when applicable.
        /// </summary>
        [DataMember(IsRequired = false, Order = 3)]
        public int TotalJobCount { get; set; }

        /// <summary>
        /// Sets the default value for all properties which were introduced in a version subsequent from JobSourcesVersion.
        /// </summary>
        protected override void SetDefaultValuesForIntroducedProperties()
        {
            ServersQueried = new List<string>();
        }
    }
}
