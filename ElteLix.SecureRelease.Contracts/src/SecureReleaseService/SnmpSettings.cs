/*
 * SNMP settings contract that is disabled by default, with a RequestTimeout of 2000 and a
 * RetryMaxCount of 3.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class SnmpSettings : BaseDataContract
    {
        /// <summary>
        /// Settings creates instances of this class, so these are its defaults as well; all three
        /// members are required in serialized form.
        /// </summary>
        public SnmpSettings()
        {
            Enabled = false;
            RequestTimeout = 2000;
            RetryMaxCount = 3;
        }

        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }
        
        [DataMember(IsRequired = true)]
        public Int32 RequestTimeout { get; set; }

        [DataMember(IsRequired = true)]
        public Int32 RetryMaxCount { get; set; }
    }
}
