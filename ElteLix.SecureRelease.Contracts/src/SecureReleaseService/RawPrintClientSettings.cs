/*
 * Timeout settings for raw print clients; the constructor defaults are a 30-second connect
 * timeout, 120-second send and receive timeouts, and a zero close timeout.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// Raw print specific information and behaviour.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class RawPrintClientSettings : BaseDataContract
    {
        public RawPrintClientSettings()
        {
            ConnectTimeout = TimeSpan.FromSeconds(30);
            SendTimeout = TimeSpan.FromSeconds(120);
            ReceiveTimeout = TimeSpan.FromSeconds(120);

            CloseTimeout = TimeSpan.FromSeconds(0);
        }

        [DataMember(IsRequired = true)]
        public TimeSpan ConnectTimeout { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan ReceiveTimeout { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan SendTimeout { get; set; }

        /// <summary>
        /// Order 2 and optional, so a payload without CloseTimeout still deserializes, while the
        /// other three timeouts are required.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public TimeSpan CloseTimeout { get; set; }
    }
}
