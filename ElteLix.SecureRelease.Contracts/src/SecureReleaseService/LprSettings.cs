namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// Configure specific LPR information and behaviour.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class LprSettings : BaseDataContract
    {
        /// <summary>
        /// Default to allowing LPR clients to send from any source port, as at certain
        /// client versions the client is configured to send from the same port repeatedly
        /// which causes a conflict/clash in the SecurePort.
        /// </summary>
        public LprSettings()
        {
            // UseStrictLprSourcePorts is not assigned, so it stays false, which is the
            // allow-any-source-port default described above.
            ConnectTimeout = TimeSpan.FromSeconds(30);
            SendTimeout = TimeSpan.FromSeconds(120);
            ReceiveTimeout = TimeSpan.FromSeconds(120);

            // Zero equals default(TimeSpan), so this optional member holds the same value whether
            // or not this constructor ran.
            CloseTimeout = TimeSpan.FromSeconds(0);
        }

        [DataMember(IsRequired = true)]
        public TimeSpan ConnectTimeout { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan ReceiveTimeout { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan SendTimeout { get; set; }

        [DataMember(IsRequired = true)]
        public bool UseStrictLprSourcePorts { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public TimeSpan CloseTimeout { get; set; }
    }
}
