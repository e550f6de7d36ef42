namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// This class represents the logging settings for the different Secure Release components. Only the service
    /// wcf interfaces have access to the registry settings to determine what the settings should be and therefore
    /// this class is used to transfer that information to the client.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class LogSettings : BaseDataContract
    {
        /// <summary>
        /// FileName, MaxFileSizeMB and OnlyErrorsToFile are not assigned and stay null, 0 and
        /// false.
        /// </summary>
        public LogSettings()
        {
            Enabled = true;
            DebugLevel = 5;
            // The owning settings replace the empty SourceName with their own.
            // PageCountingSettings uses "PageCountManager" and SecurePortSettings uses
            // "SecurePort". They keep the other defaults, including level 5.
            SourceName = string.Empty;
            UseEtwLog = false;
            UseTraceLog = true;
        }

        [DataMember(IsRequired = true)]
        public int DebugLevel { get; set; }

        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        [DataMember(IsRequired = true)]
        public String FileName { get; set; }

        [DataMember(IsRequired = true)]
        public int MaxFileSizeMB { get; set; }

        [DataMember(IsRequired = true)]
        public bool OnlyErrorsToFile { get; set; }

        [DataMember(IsRequired = true)]
        public string SourceName { get; set; }

        [DataMember(IsRequired = true)]
        public bool UseEtwLog { get; set; }

        [DataMember(IsRequired = true)]
        public bool UseTraceLog { get; set; }
    }
}
