namespace ElteLix.SecureRelease.Contracts
{
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    using ElteLix.Communications.Contracts;
    using ElteLix.SecureRelease.Contracts.Resources;

    /// <summary>
    /// The finishing options with which a job is to be printed.
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = Constants.ContractsNamespace)]
    public class JobFinishingOptions : BaseDataContract, System.IEquatable<JobFinishingOptions>
    {
        /// <summary>
        /// These are the well known values that pages per side can take.
        /// </summary>
        private static readonly int[] ValidPagesPerSide = { 1, 2, 4, 6, 9, 16 };

        /// <summary>
        /// This backing field lets the setter reject values before they are stored.
        /// </summary>
        private System.Nullable<int> pagesPerSide;

        /// <summary>
        /// Initialises a new instance of the <see cref="JobFinishingOptions"/> class.
        /// </summary>
        public JobFinishingOptions()
        {
            // This stamps the contract version as 3.0. Members with Order 2 and 3 are optional, so
            // older payloads without them still deserialize.
            this.ContractVersion = new System.Version(3, 0);
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is duplex.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool Duplex { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this job is to be processed in mono.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool Mono { get; set; }

        /// <summary>
        /// Gets or sets the pages per side with which we are to print.
        /// </summary>
        /// <value>The pages per side.</value>
        [DataMember(IsRequired = true)]
        public System.Nullable<int> PagesPerSide
        {
            get
            {
                return this.pagesPerSide;
            }

            set
            {
                // Validation runs before assignment, so a rejected value leaves the previous one
                // in place. The data contract serializer uses this setter, so an invalid incoming
                // value fails deserialization.
                JobFinishingOptions.ValidatePagesPerSide(value);
                this.pagesPerSide = value;
            }
        }

        /// <summary>
        /// Gets or sets the default page size.
        /// </summary>
        /// <value>The default size of the page.</value>
        [DataMember(Order = 2, IsRequired = false)]
        public string DefaultPageSize { get; set; }

        /// <summary>
        /// Gets or sets the copies.
        /// </summary>
        /// <value>The copies.</value>
        [DataMember(Order = 2, IsRequired = false)]
        public System.Nullable<int> Copies { get; set; }

        /// <summary>
        /// Gets or sets the page range.
        /// </summary>
        /// <value>The page range.</value>
        [DataMember(Order = 3, IsRequired = false)]
        public string PageRange { get; set; }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as JobFinishingOptions);
        }

        /// <summary>
        /// Determines whether the specified <see cref="JobFinishingOptions"/> is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="JobFinishingOptions"/> to compare with this instance.</param>
        /// <returns>
        /// <c>true</c> if the specified <see cref="JobFinishingOptions"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool Equals(JobFinishingOptions other)
        {
            if (ReferenceEquals(other, null) || other.GetType() != this.GetType())
            {
                return false;
            }

            // All six options take part. Strings compare ordinally and case-sensitively, and two
            // unset nullable values are equal.
            return Duplex.Equals(other.Duplex) && Mono.Equals(other.Mono) && this.PagesPerSide.Equals(other.PagesPerSide)
                   && this.DefaultPageSize == other.DefaultPageSize && this.Copies.Equals(other.Copies)
                   && this.PageRange == other.PageRange;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash is built from the same six fields as Equals, with 0 for null or unset
            // values.
            return Duplex.GetHashCode() ^ Mono.GetHashCode() ^ (this.PagesPerSide.HasValue ? this.PagesPerSide.Value.GetHashCode() : 0)
                   ^ (this.DefaultPageSize != null ? this.DefaultPageSize.GetHashCode() : 0) ^ (this.Copies.HasValue ? this.Copies.Value.GetHashCode() : 0) ^ (this.PageRange != null ? this.PageRange.GetHashCode() : 0);
        }

        /// <summary>
        /// Deeps the clone.
        /// </summary>
        /// <returns>A reference to a completely distinct object with the same state as the original at the time of cloning.</returns>
        public JobFinishingOptions DeepClone()
        {
            // The initializer goes through the PagesPerSide setter again. The constructor sets the
            // contract version on the copy.
            return new JobFinishingOptions
                       {
                           Mono = this.Mono,
                           PagesPerSide = this.PagesPerSide,
                           Duplex = this.Duplex,
                           DefaultPageSize = this.DefaultPageSize,
                           Copies = this.Copies,
                           PageRange = this.PageRange
                       };
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var sb = new StringBuilder();

            if (this.Duplex)
            {
                sb.Append("Duplex,");
            }

            if (this.Mono)
            {
                sb.Append("Mono,");
            }

            if (this.PagesPerSide.HasValue)
            {
                // Duplex on, Mono off, PagesPerSide 2 and Copies 3 give
                // "Duplex,PagesPerSide:2,Copies:3". Default options give an empty string.
                sb.AppendFormat(CultureInfo.CurrentCulture, "PagesPerSide:{0},", this.PagesPerSide.Value);
            }

            // An empty DefaultPageSize is omitted, while an empty PageRange still prints as
            // "PageRange:".
            if (!string.IsNullOrEmpty(this.DefaultPageSize))
            {
                sb.AppendFormat(CultureInfo.CurrentCulture, "DefaultPageSize:{0},", this.DefaultPageSize);
            }

            if (this.Copies.HasValue)
            {
                sb.AppendFormat(CultureInfo.CurrentCulture, "Copies:{0},", this.Copies);
            }

            if (this.PageRange != null)
            {
                sb.AppendFormat(CultureInfo.CurrentCulture, "PageRange:{0},", this.PageRange);
            }

            // Each part ends with a comma, so the trailing one is trimmed here.
            return sb.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Validates the pages per side.
        /// </summary>
        /// <param name="pagesPerSide">The pages per side.</param>
        private static void ValidatePagesPerSide(int? pagesPerSide)
        {
            // Null means unspecified and is accepted. For example, 3 is rejected with parameter
            // name "PagesPerSide", and the message lists 1,2,4,6,9,16.
            if (pagesPerSide.HasValue && !ValidPagesPerSide.Contains(pagesPerSide.Value))
            {
                throw new System.ArgumentOutOfRangeException(
                    "PagesPerSide",
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.ErrorPagesPerSideNotValid,
                        pagesPerSide.Value,
                        string.Join(",", ValidPagesPerSide.Select(p => p.ToString()).ToArray())));
            }
        }
    }
}
