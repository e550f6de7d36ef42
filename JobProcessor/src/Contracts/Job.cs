/*
 * Describes one print job for the wire, with required identity, user, printer and contents plus
 * optional application, costing, transaction and reprint details. Enum and timestamp members are
 * serialized as private strings behind typed properties. Order values fix the element sequence,
 * and PoliciesViolated, having no Order, is written before every ordered member. IsSecurePrint and
 * FromSystemUser have no DataMember and never leave the process.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.PrintAgent.Contracts
{
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Job
    {
        [DataMember(IsRequired = true, Order = 0), Required]
        public string SchemaVersion { get; set; }
        [DataMember(IsRequired = true, Order = 1), Required]
        public string Customer { get; set; }
        [DataMember(IsRequired = true, Order = 2)]
        public Guid Identifier { get; set; }
        /// <summary>
        /// The Unknown initializer applies only to objects built in code, since a data-contract
        /// serializer skips initializers and constructors; on read the value comes from the
        /// payload, and Source throws if it is not a JobSource name.
        /// </summary>
        [DataMember(IsRequired = true, Order = 3, Name = "Source"), Required]
        private string source = JobSource.Unknown.ToString();
        public JobSource Source 
        { 
            get { return (JobSource) Enum.Parse(typeof(JobSource), source); }
            set { source = value.ToString(); }
        }

        [DataMember(IsRequired = true, Name = "SubmittedTime", Order = 4)]
        private string submittedTime;
        public DateTime SubmittedTime { 
            get {
                return submittedTime.RoundTripToDateTime();
            }
            set {
                submittedTime = value.RoundTripToString();
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 5)]
        public string DocumentName { get; set; }
        [DataMember(IsRequired = true, Order = 6), Required]
        public User User { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 7)]
        public Application Application { get; set; }
        [DataMember(IsRequired = true, Order = 8), Required]
        public Printer Printer { get; set; }
        [DataMember(IsRequired = true, Order = 9), Required]
        public Contents Contents { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 10)]
        public Costing Costing { get; set; }

        /// <summary>
        /// Runs only for objects created in code: a new job gets schema "2.0" and the current UTC
        /// time, which goes through the SubmittedTime setter into its string form.
        /// </summary>
        public Job()
        {
            this.SchemaVersion = "2.0";
            this.SubmittedTime = DateTime.UtcNow;
        }

        [DataMember(EmitDefaultValue = false, Order = 11)]
        public Transaction Transaction { get; set; }
        /// <summary>
        /// Unlike its neighbours, this nullable keeps EmitDefaultValue true, so a null is still
        /// written as a nil element.
        /// </summary>
        [DataMember(IsRequired = false, Order = 12)]
        public Guid? ReprintIdentifier { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 13)]
        public ModifiedFinishingOptions ModifiedFinishingOptions { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 14)]
        public string RawJobMetadata { get; set; }
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 15)]
        public string OpenIdLoginEmail { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string PoliciesViolated { get; set; }

        /// <summary>
        /// Transient property!
        /// </summary>
        public bool IsSecurePrint { get; set; }
        /// <summary>
        /// Transient property!
        /// </summary>
        public bool FromSystemUser { get; set; }
    }
}
