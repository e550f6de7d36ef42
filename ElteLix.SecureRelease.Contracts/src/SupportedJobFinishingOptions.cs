/*
 * Records, as five boolean flags, which finishing options a job supports. Equality, hashing,
 * cloning and the comma-separated text form are all built over those same five flags.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// The Supported Job Finishing Options
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class SupportedJobFinishingOptions : ElteLix.Communications.Contracts.BaseDataContract, IEquatable<SupportedJobFinishingOptions>
    {
        public SupportedJobFinishingOptions()
            : base()
        {
            // DeepClone goes through this constructor, so clones also report contract version 2.0.
            this.ContractVersion = new Version(2,0);
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null for any other type, which the typed overload turns into
            // false.
            return Equals(obj as SupportedJobFinishingOptions);       
        }
        #region IEquatable<SupportedJobFinishingOptions> Members

        public virtual bool Equals(SupportedJobFinishingOptions other)
        {
            // Comparing exact runtime types keeps a derived instance from equalling a base one
            // with matching flags, so equality stays symmetric.
            if (((object)other == null) || (other.GetType() != this.GetType()))
            {
                return false;
            }

            return
                this.Duplex.Equals(other.Duplex) &&
                this.Color.Equals(other.Color) &&
                this.PagesPerSide.Equals(other.PagesPerSide) &&
                this.Copies.Equals(other.Copies) && 
                this.PageRange.Equals(other.PageRange);
        }

        #endregion

        public override int GetHashCode()
        {
            // Each bool hashes to 1 or 0, so the XOR is 1 when an odd number of flags are set:
            // Duplex and Color alone give 1^1 = 0.
            return (this.Duplex.GetHashCode() ^ this.Color.GetHashCode() ^ this.PagesPerSide.GetHashCode() ^ this.Copies.GetHashCode() ^ this.PageRange.GetHashCode());
        }

        public SupportedJobFinishingOptions DeepClone()
        {
            // All five members are value types, so copying them yields a fully independent
            // instance.
            return new SupportedJobFinishingOptions()
            {
                Color = this.Color,
                PagesPerSide = this.PagesPerSide,
                Duplex = this.Duplex,
                Copies = this.Copies,
                PageRange = this.PageRange
            };
        }

        public override string ToString()

        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            if (this.Duplex)
            {
                builder.Append("Duplex,");
            }
            if (this.Color)
            {
                builder.Append("Color,");

            }
            if (this.PagesPerSide)
            {
                builder.Append("PagesPerSide,");
            }
            if (this.Copies)
            {
                builder.Append("Copies,");
            }
            if (this.PageRange)
            {
                builder.Append("PageRange,");
            }

            // Drops the trailing comma: Duplex and Copies give "Duplex,Copies", and no flags give
            // an empty string.
            return builder.ToString().TrimEnd(',');
        }

        [DataMember(IsRequired = true)]
        public bool Duplex { get; set; }

        [DataMember(IsRequired = true)]
        public bool Color { get; set; }

        [DataMember(IsRequired = true)]
        public bool PagesPerSide { get; set; }

        [DataMember(IsRequired = true)]
        public bool Copies { get; set; }

        /// <summary>
        /// IsRequired = false lets messages without this element deserialize, leaving PageRange
        /// false. Order = 2 places it after the unordered members.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public bool PageRange { get; set; }
    }
}
