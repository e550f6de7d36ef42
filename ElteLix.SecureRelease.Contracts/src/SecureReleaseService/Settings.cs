/*
 * Top-level service settings contract that combines nested settings objects (LPR, page counting,
 * SecurePort, WCF, database, raw print, page-count source and SNMP) with lifetimes, cron schedules
 * and flags. The constructor first assigns the original members and then calls
 * SetDefaultValuesForIntroducedProperties, which fills in the later optional members. Members
 * marked Order 2, 3 or 4 without IsRequired serialize after the required ones and may be absent
 * from a payload, and only some of them get a value from that method.
 */
namespace ElteLix.SecureRelease.Contracts.SecureReleaseService
{
    using System;
    using System.Runtime.Serialization;
    using Communications.Contracts;
    using Resources;

    /// <summary>
    /// This data contract defines the settings for the SecureRelease service.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.evritro.com/SecureRelease/Contracts")]
    public class Settings : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Properties assigned only here, not in SetDefaultValuesForIntroducedProperties, get no
        /// default from that method. This applies to UseWindowsPrintInfoOnPageCountFailure.
        /// </summary>
        public Settings()
        {
            // Version 4.2, the same version that TransferJobRequest and TransferJobResponse set.
            ContractVersion = new Version(4,2);
            AllowZeroSizedJobs = false;
            LprSettings = new LprSettings();
            MaintenanceStartTime = TimeSpan.FromHours(3);
            DefaultMaxJobLifetime = TimeSpan.FromDays(1);
            MaxOrphanedSpoolFileLifetime = TimeSpan.FromDays(2);
            PurgeExpiredJobsFrequency = TimeSpan.FromDays(1);
            MaxDevicePrintActivityLifetime = TimeSpan.FromDays(30);
            MaxListDevicePrintActivityLifetime = TimeSpan.FromDays(30);
            MaxUserPrintActivityLifetime = TimeSpan.FromDays(5);
            // Built from days, hours, minutes and seconds (1, 0, 0, 0), which equals
            // TimeSpan.FromDays(1).
            MaxPrintActivityNotificationCacheLifetime = new TimeSpan(1, 0, 0, 0);
            PageCountingSettings = new PageCountingSettings();
            SecurePortSettings = new SecurePortSettings();
            WcfSettings = new WcfSettings();
            // Read from the Strings resource class rather than written here as a literal.
            DefaultPrintGroup = Strings.DefaultPrintGroup;
            UseWindowsPrintInfoOnPageCountFailure = false;
            // SetDefaultValuesForIntroducedProperties also creates an SnmpSettings, so the
            // instance made here is replaced before the constructor returns.
            SnmpSettings = new SnmpSettings();

            // Runs last so its values win over earlier assignments; because it is a virtual
            // override called from a constructor, an override in a further derived class would run
            // before that class's own constructor body.
            SetDefaultValuesForIntroducedProperties();
        }

        [DataMember(IsRequired = true)]
        public bool AllowZeroSizedJobs { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan DefaultMaxJobLifetime { get; set; }

        [DataMember(IsRequired = true)]
        public LprSettings LprSettings { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan MaintenanceStartTime { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan MaxDevicePrintActivityLifetime { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan MaxListDevicePrintActivityLifetime { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan MaxOrphanedSpoolFileLifetime { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan MaxPrintActivityNotificationCacheLifetime { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan MaxUserPrintActivityLifetime { get; set; }

        [DataMember(IsRequired = true)]
        public PageCountingSettings PageCountingSettings { get; set; }

        /// <summary>
        /// Assigned neither in the constructor nor in the defaults method, so it is null on a new
        /// instance.
        /// </summary>
        [DataMember(IsRequired = true)]
        public ServerVersionData ProductVersionData { get; set; }

        [DataMember(IsRequired = true)]
        public TimeSpan PurgeExpiredJobsFrequency { get; set; }

        [DataMember(IsRequired = true)]
        public SecurePortSettings SecurePortSettings { get; set; }

        [DataMember(IsRequired = true)]
        public WcfSettings WcfSettings { get; set; }

        [DataMember(IsRequired = true)]
        public string DefaultPrintGroup { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public bool UseWindowsPrintInfoOnPageCountFailure { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public bool EncryptStoredJobs { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public SecureReleaseDatabaseSettings SecureReleaseDatabaseSettings { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public TimeSpan PurgeOrphanedSpoolFilesFrequency { get; set; }

        /// <summary>
        /// This and the other three cron schedule strings get no value anywhere in this class and
        /// start out null.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        public String PurgeOrphanedSpoolFilesCronSchedule { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public String PurgeExpiredJobsCronSchedule { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public String PurgeDevicePrintActivityCronSchedule { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public String RecordUnrecordedJobsCronSchedule { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public int ReleaseFailureRetryMaxCount { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public int ReleaseFailureRetryIntervalSeconds { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        public RawPrintClientSettings RawPrintClientSettings { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        public PageCountSourceSettings PageCountSourceSettings { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        public bool AllowUnknownDocumentType { get; set; }

        /// <summary>
        /// Not set in this class, so it starts false.
        /// </summary>
        [DataMember(Order = 4, IsRequired = false)]
        public bool DirectCrossServerRelease { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        public SnmpSettings SnmpSettings { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        public bool IncludeJobIdInJobNameToPrinter { get; set; }

        /// <summary>
        /// Call this method when new properties are introduced and you wish to specify their
        /// default values for use when settings coming from an old source lack the new properties.
        /// </summary>
        protected override void SetDefaultValuesForIntroducedProperties()
        {
            // Stored-job encryption defaults to true here, even though the member is optional in
            // serialized form.
            EncryptStoredJobs = true;
            PurgeOrphanedSpoolFilesFrequency = TimeSpan.FromDays(1);
            SecureReleaseDatabaseSettings = new SecureReleaseDatabaseSettings();
            // Sets ReleaseFailureRetryMaxCount to 1 and ReleaseFailureRetryIntervalSeconds to 0.
            ReleaseFailureRetryMaxCount = 1;
            ReleaseFailureRetryIntervalSeconds = 0;
            // Each nested object created here brings its own constructor defaults, for example a
            // RawPrintClientSettings with a 30-second connect timeout and 120-second send and
            // receive timeouts.
            RawPrintClientSettings = new RawPrintClientSettings();
            PageCountSourceSettings = new PageCountSourceSettings();
            AllowUnknownDocumentType = false;
            SnmpSettings = new SnmpSettings();
            // Defaults to true, unlike AllowUnknownDocumentType and DirectCrossServerRelease, the
            // other Order-4 flags, which end up false.
            IncludeJobIdInJobNameToPrinter = true;
        }
    }
}
