using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Print release mechanism information via LPR (Line Printer Remote).
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class LprReleaseInformation : ReleaseInformation
    {
        /// <summary>
        /// <para>Represents the default LPR port.</para>
        /// </summary>
        public const int DefaultPort = 515;

        /// <summary>
        /// <para>Initializes a new instance of <see cref="LprReleaseInformation"/>.</para>
        /// </summary>
        public LprReleaseInformation() : base(JobReleaseMechanism.Lpr)
        {
        }

        /// <summary>
        /// <para>Initiaizes a new instance of <see cref="LprReleaseInformation"/>.</para>
        /// </summary>
        /// <param name="networkEndpoint">The network endpoint information.</param>
        public LprReleaseInformation(NetworkEndpoint networkEndpoint) : base(JobReleaseMechanism.Lpr, networkEndpoint)
        {
        }

        /// <summary>
        /// <para>Initiaizes a new instance of <see cref="LprReleaseInformation"/>.</para>
        /// </summary>
        /// <param name="networkEndpoint">The network endpoint information.</param>
        /// <param name="printQueueName">The print queue name.</param>
        public LprReleaseInformation(NetworkEndpoint networkEndpoint, string printQueueName)
            : base(JobReleaseMechanism.Lpr, networkEndpoint)
        {
            // PrintQueueName may be null or empty. In that case ToString falls back to the
            // endpoint text alone.
            PrintQueueName = printQueueName;
        }

        /// <summary>
        /// <para>Gets or sets the print queue name.</para>
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PrintQueueName { get; set; }

        /// <summary>
        /// <para>Determines whether the specified <paramref name="other"/> object is equal to the current object.</para>
        /// </summary>
        /// <param name="other">The object to compare with the current object.</param>
        /// <returns>
        /// <c>true</c> if the specified object is equal to the current object; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(ReleaseInformation other)
        {
            // The base comparison runs first, and the queue name is compared only when the base
            // comparison reports equal.
            if (!base.Equals(other))
            {
                return false;
            }

            LprReleaseInformation otherLprInformation = other as LprReleaseInformation;

            // The comparison is culture-sensitive and case-sensitive under the current culture.
            // Two null queue names compare equal.
            return String.Equals(PrintQueueName, otherLprInformation.PrintQueueName, StringComparison.CurrentCulture);
        }

        /// <summary>
        /// <para>Serves as a hash function for a particular type.</para>
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="LprReleaseInformation"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // The queue name's hash is XORed into the base hash. A null name contributes 0, so it
            // hashes the same as the base alone.
            return base.GetHashCode() ^ (PrintQueueName == null ? 0 : PrintQueueName.GetHashCode());
        }

        /// <summary>
        /// <para>Returns a string representation of the object.</para>
        /// </summary>
        public override string ToString()
        {
            // With a queue name, the resource format combines the name with the base text. Without
            // one, only the base text is used.
            string targetPrintQueueInformation = !String.IsNullOrEmpty(PrintQueueName) ?
                String.Format(
                    CultureInfo.CurrentCulture,
                    Resources.Strings.LprPrintJobReleaseTargetPrintQueue,
                    PrintQueueName,
                    base.ToString()) :
                base.ToString();

            // Both cases are wrapped in the same LPR target format.
            return String.Format(
                    CultureInfo.CurrentCulture,
                    Resources.Strings.LprPrintJobReleaseTargetRepresentation,
                    targetPrintQueueInformation);
        }
    }
}
