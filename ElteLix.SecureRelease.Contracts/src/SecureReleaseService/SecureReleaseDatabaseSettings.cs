/*
 * Database settings contract whose constructor defaults are disk access mode, an
 * ElapsedTimeBeforeCommit of five minutes, an UpdatesBeforeCommit of 5000 and a
 * MaximumLoadableDatabase of 256.
 */
using System;

namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// This contract defines the settings used to configure the Secure Release Database.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class SecureReleaseDatabaseSettings : BaseDataContract
    {
        public SecureReleaseDatabaseSettings()
        {
            // Settings.SetDefaultValuesForIntroducedProperties creates a new instance of this
            // class, so these values are also the defaults every new Settings object receives.
            AccessMode = SecureReleaseDatabaseAccessMode.Disk;
            ElapsedTimeBeforeCommit = TimeSpan.FromMinutes(5);
            UpdatesBeforeCommit = 5000;
            MaximumLoadableDatabase = 256;
        }

        [DataMember(IsRequired = true)]
        public SecureReleaseDatabaseAccessMode AccessMode { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan ElapsedTimeBeforeCommit { get; set; }

        [DataMember(IsRequired = true)]
        public int UpdatesBeforeCommit { get; set; }

        [DataMember(IsRequired = true)]
        public int MaximumLoadableDatabase { get; set; }
    }
}
