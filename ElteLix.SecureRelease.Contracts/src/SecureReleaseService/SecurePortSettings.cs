namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;

    /// <summary>
    /// The SecurePort related settings, both the settings that configure the SecurePort lib but also the
    /// settings used to configure the UI.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class SecurePortSettings : BaseDataContract
    {
        public SecurePortSettings()
        {
            // ConfigurePortUICommandLine is not assigned and stays null.
            JobTcpPort = 2357;

            // Separate LogSettings instance, told apart from page counting by SourceName.
            LogSettings = new LogSettings
            {
                SourceName = "SecurePort"
            };
        }

        [DataMember(IsRequired = true)]
        public String ConfigurePortUICommandLine { get; set; }

        [DataMember(IsRequired = true)]
        public int JobTcpPort { get; set; }

        [DataMember(IsRequired = true)]
        public LogSettings LogSettings { get; set; }
    }
}
