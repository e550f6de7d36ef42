using System;
using System.Runtime.Serialization;

namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Print release mechanism information via RAW (Direct Socket).
    /// </summary>
    [Serializable]
    [DataContract(Namespace = ConfigurationData.DataContractNamespace)]
    public class RawReleaseInformation : ReleaseInformation
    {
        /// <summary>
        /// <para>Represents the default RAW port.</para>
        /// </summary>
        public const int DefaultPort = 9100;

        /// <summary>
        /// <para>Initializes a new instance of <see cref="RawReleaseInformation"/>.</para>
        /// </summary>
        public RawReleaseInformation() : base(JobReleaseMechanism.Raw)
        {
        }

        /// <summary>
        /// <para>Initiaizes a new instance of <see cref="RawReleaseInformation"/>.</para>
        /// </summary>
        /// <param name="networkEndpoint">The network endpoint information.</param>
        public RawReleaseInformation(NetworkEndpoint networkEndpoint) : base(JobReleaseMechanism.Raw, networkEndpoint)
        {
        }
    }
}
