using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using ElteLix.Library;

namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// Contract used to decorate the new <see cref="ApplicationTrackingSettings"/> object as needed.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ApplicationTrackingInjection
    {
        #region Public Configuration

        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Required on the wire, but an explicit null still satisfies IsRequired, so consumers
        /// should allow for a null array.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string[] Exclusions { get; set; }

        /// <summary>
        /// Not marked as a DataMember, so the data contract serializer neither reads nor writes it.
        /// Only code can set it.
        /// </summary>
        public string[] Inclusions { get; set; }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            // Dumps all public properties, so it can show any value this object holds.
            return ObjectDumper.DumpObject(this);
        }

        #endregion
    }

    /// <summary>
    /// Contract data used to handle the cumbersome <see cref="DocumentTrackingSettings"/> object as was preprocessed in prior releases.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DocumentNameMappings
    {
        #region Public Configuration

        [DataMember]
        public string Default { get; set; }

        /// <summary>
        /// Required, but an explicit null or an empty array is still accepted. Preprocess handles
        /// both by returning 0.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DocumentMapping[] Mappings { get; set; }


        #endregion

        #region Public Methods

        /// <summary>
        /// Compiles document regular expressions for all <see cref="Mappings"/> items.
        /// </summary>
        /// <returns>The number of compiled mappings.</returns>
        public int Preprocess()
        {
            // Null and empty Mappings both return 0 without touching any mapping. The caller
            // cannot tell these two cases apart from the result.
            if (Mappings?.Any() == true)
            {
                foreach (var mapping in Mappings)
                {
                    // Replaces Regexes on every call, so running Preprocess again recompiles
                    // everything instead of adding to it. A null Matches array throws here, and an
                    // invalid pattern throws ArgumentException, which stops the remaining mappings
                    // from being compiled.
                    mapping.Regexes = mapping.Matches.Select(pattern => new Regex(pattern, RegexOptions.Compiled)).ToArray();
                }

                // Counts every mapping, because each one got its Regexes set, including those
                // whose Matches array was empty.
                return Mappings.Length;
            }

            return 0;
        }

        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }

        #endregion
    }

    /// <summary>
    /// Contract data used to handle the cumbersome <see cref="DocumentMapping"/> object as was preprocessed in prior releases.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DocumentMapping
    {
        #region Public Configuration

        [DataMember(IsRequired = true)]
        public string Name { get; set; }

        /// <summary>
        /// Left out of the serialized output when null, so a mapping with no description produces
        /// no "Description" element.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Matches { get; set; }

        /// <summary>
        /// Not a data member, so it is never sent or received. It stays null until Preprocess fills
        /// it in from Matches.
        /// </summary>
        public Regex[] Regexes { get; set; }


        #endregion
    }

    /// <summary>
    /// Created as a placeholder by version 7.19 to control serial monitoring settings on FX-D100 embedded devices.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DeviceMonitoring
    {
        #region Public Configuration

        [DataMember(IsRequired = true)]
        public string Mode { get; set; }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }

        #endregion
    }

    /// <summary>
    /// Contract defining protection field settings necessary for directing Electron/MobilityPrint to store, transmit, and
    /// release user information appropriately in both the embedded and mobile device contexts.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class InformationProtection
    {
        /// <summary>
        /// Indentifies fields within print, scan, or logon activity that must be protected, and the methods by which they will be protected.
        /// </summary>
        [Required]
        [DataMember]
        public ProtectionField[] Fields { get; set; }

        /// <summary>
        /// Standard toString implementation
        /// </summary>
        /// <returns>All POCO properties of this class.</returns>
        public override string ToString()
        {
            // The dump reads properties of nested fields. The Type getter can throw while that
            // happens if the raw value does not parse.
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Used by <see cref="InformationProtection.Fields"/> to report which fields to
    /// protect and how to protect them.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ProtectionField
    {
        /// <summary>
        /// The literal name of the field whose value should be protected.
        /// </summary>
        [Required]
        [DataMember]
        public string Field { get; set; }

        /// <summary>
        /// String value as received directly from Beacon, which should not be trusted as valid and
        /// needs to be converted into <see cref="Type"/>.
        /// </summary>
        [Required]
        [DataMember(Name = "Type")]
        private string type;

        /// <summary>
        /// The method by which the value contained under <see cref="Field"/> should be protected.
        /// </summary>
        public ProtectionType Type
        {
            // Parses the raw wire string on every read, ignoring case. A null value makes
            // Enum.Parse throw, and so does a name that matches no ProtectionType member, so a bad
            // value surfaces here and not during deserialization.
            get { return (ProtectionType)Enum.Parse(typeof(ProtectionType), this.type, true); }
            // Stores the enum member name rather than its number, so the serialized "Type" stays a
            // readable name that the case-insensitive getter can parse back.
            set { this.type = value.ToString(); }
        }
    }

    /// <summary>
    /// Our customizable configuration parameters for how we track all job-related activities on this workstation and/or embedded device.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class JobTracking
    {
        [DataMember(IsRequired = true)]
        public bool IncludeDiagnosticDetail { get; set; }

        [DataMember(IsRequired = true)]
        public WorkstationTracking Workstation { get; set; }

        [DataMember(IsRequired = true)]
        public PageCounting PageCounting { get; set; }

        [DataMember(IsRequired = true)]
        public bool UserLookup { get; set; }

        /// <summary>
        /// Optional. When absent it deserializes to false, so hostname lookup stays enabled unless
        /// the setting is sent as true.
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool DisableHostnameLookup { get; set; }

#pragma warning disable 618
        /// <summary>
        /// Old style of indicating that we should report (or not report) telemetry directly to Elastic.
        /// If both DisableReporting and DisableDirectReporting are given, then DisableReporting is
        /// ignored.
        /// </summary>
        [DataMember(IsRequired = false)]
        [Obsolete]
        public bool DisableReporting { get; set; }

        /// <summary>
        /// New-style name for the DisableReporting field.  If given, then DisableReporting is
        /// ignored.
        /// </summary>
        [DataMember(IsRequired = false, Name = "DisableDirectReporting")]
        public bool disableDirectReporting { get; set; }
#pragma warning restore 618

        /// <summary>
        /// True if we want the user to remain responsible for reporting freshly minted telemetry to
        /// Elastic themselves.  False if we want Electron to be responsible for reporting telemetry within
        /// parameters set by other settings.
        /// </summary>
        public bool DisableDirectReporting
        {
            // Only exposes the "DisableDirectReporting" wire value. Nothing in this class reads
            // DisableReporting, so applying the precedence between the two is up to the caller.
            get { return disableDirectReporting; }
            set { disableDirectReporting = value; }
        }

        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Electrify Contract implementation for liaising with our Windows Injector
    /// package.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class WorkstationTracking
    {
        /// <summary>
        /// Injector logic configuration in compliance with requirements as described in our KB546 documentation.
        /// </summary>
        [DataMember(IsRequired = true)]
        public WorkstationTrackingInjection Injection { get; set; }

        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Details the configuration of our Windows Injection dependency, if deployed in a particular environment.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class WorkstationTrackingInjection
    {
        /// <summary>
        /// Case: _10475_, control the bitflags associated with the TraceLogging thread management used
        /// by our Windows injector.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int GlobalOptions { get; set; }

        /// <summary>
        /// Case: _10295_, control the bitflags passed into our Windows monitoring environment for backward compatibility, and
        /// specific testing/support cases.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int HookFlags { get; set; }

        /// <summary>
        /// Case: _10475_, Electrify 7.14 allows us to control the bitflags provisioned into our Windows Injector
        /// for IPP tracking specifically, as handed to us from Beacon.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int HookFlagsIPP { get; set; }

        /// <summary>
        /// Override of default StringBuilder implementation to simply output all configurable properties.
        /// </summary>
        /// <returns>Concatenated string summarizing all POCO properties of this class.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Our customizable configuration parameters for how we count all job-related activities on this workstation and/or embedded device.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PageCounting
    {
        /// <summary>
        /// Required on the wire, but only the raw string is checked for presence. Its content is
        /// validated only when the property is read.
        /// </summary>
        [DataMember(IsRequired = true, Name = "PageCountSourceGlobal")]
        private string pageCountSourceGlobal;

        /// <summary>
        /// How Electrify should orient itself when counting pages in no-email printjob scenarios.
        /// </summary>
        public PageCountSourceGlobal PageCountSourceGlobal
        {
            // This parse is case-sensitive, unlike ProtectionField.Type, so the received text must
            // match a PageCountSourceGlobal member name exactly. A null or unmatched value throws
            // on every read.
            get { return (PageCountSourceGlobal)Enum.Parse(typeof(PageCountSourceGlobal), pageCountSourceGlobal); }
            // Writes the member name back into the "PageCountSourceGlobal" data member, so a value
            // set in code serializes as a name that the getter accepts.
            set { pageCountSourceGlobal = value.ToString(); }
        }

        [DataMember(IsRequired = true)]
        public DriverOverrides DriverOverrides { get; set; }

        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Before Electrify v7.12 we had a hardcoded list of regular expressions that we used to monitor,
    /// and count pages anytime we saw jobs come from one of those driver models, under preconditions.
    /// In order to offload that monitoring (and adapt our test environment) we've exposed what hardcoded
    /// elements we monitored in the past, and moved them to configurability through Anywhere.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DriverOverrides
    {
        /// <summary>
        /// Regular expressions that identify driver models as a 10-04 printer.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string[] Heuristics { get; set; }

        /// <summary>
        /// Regular expressions that identify driver models as a 10-02 printer.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string[] PageCounter { get; set; }

        /// <summary>
        /// Regular expressions that identify driver models as a 20-XX printer.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string[] Windows { get; set; }

        /// <summary>
        /// Human readable identifier for this instance.
        /// </summary>
        /// <returns>Property dump provided by C# library.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// If enabled, determines whether this PC can act as a Print Port Correction Tool when scheduled
    /// to operate.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PortCorrectionTool
    {
        [DataMember(IsRequired = true)]
        public bool AutoSchedule { get; set; }

        /// <summary>
        /// Standard method for printing out all properties of the PortCorrectionTool definition.
        /// </summary>
        /// <returns>Concatenated string summarizing all POCO properties of this class.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Both levels are optional, and each can be absent independently of the other.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class RemoteDiagnosticsControl
    {
        /// <summary>
        /// Partial logging level string as received from Beacon,
        /// which should not be trusted as valid and needs to be
        /// converted into <see cref="ServiceLoggingLevel"/>.
        /// </summary>
        [DataMember(IsRequired = false, Name = "ServiceLoggingLevel")]
        private string serviceLoggingLevel;

        /// <summary>
        /// Partial logging level string as received from Beacon,
        /// which should not be trusted as valid and needs to be
        /// converted into <see cref="InjectedProcessLoggingLevel"/>.
        /// </summary>
        [DataMember(IsRequired = false, Name = "InjectedProcessLoggingLevel")]
        private string injectedProcessLoggingLevel;

        /// <summary>
        /// Level at which Electrify's Windows base service should start up.
        /// </summary>
        public LoggingLevel? ServiceLoggingLevel {
            // A missing or null wire value yields null instead of a parse failure, so "not sent"
            // stays different from any real level. Text that is present but invalid is still
            // passed to LoggingLevel.Parse, whose behaviour decides the outcome.
            get { return this.serviceLoggingLevel == null ? (LoggingLevel?)null : LoggingLevel.Parse(this.serviceLoggingLevel); }
            // Assigning null clears the backing string, so the member is then read back as null.
            set { this.serviceLoggingLevel = value?.ToString(); }
        }
        
        /// <summary>
        /// Level at which Electrify's Windows injector threads should start up.
        /// </summary>
        public LoggingLevel? InjectedProcessLoggingLevel
        {
            // Same null-versus-parse rule as ServiceLoggingLevel. An absent setting reads as null,
            // and present text goes through LoggingLevel.Parse.
            get { return this.injectedProcessLoggingLevel == null ? (LoggingLevel?)null : LoggingLevel.Parse(this.injectedProcessLoggingLevel); }
            set { this.injectedProcessLoggingLevel = value?.ToString(); }
        }

        /// <summary>
        /// Standard method to print both logging levels.
        /// </summary>
        /// <returns>Concatenated string summarizing all POCO properties of this class.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Has no data members, so only whether the object is present or null carries meaning.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class RemoteLogTransfer
    {
        /// <summary>
        /// Standard method to print that this object is present.
        /// </summary>
        /// <returns>A description for JSON serialization.</returns>
        public override string ToString()
        {
            // Fixed text because the class has no members, so a dump would show nothing more than
            // its presence.
            return "RemoteLogTransfer{}";
        }
    }

    /// <summary>
    /// Contract object used to deliver settings from Anywhere to the Embedded Electron AKA eJobTicketer
    /// whose sole purpose for existence is tracking the movement of embedded [document] copies
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class SecurePullPrint
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Standard method for printing out all properties of the securePullPrint.
        /// </summary>
        /// <returns>Concatenated string summarizing all POCO properties of this class.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Contract object used to deliver settings from Anywhere to the Embedded Electron AKA eJobTicketer
    /// whose sole purpose for existence is tracking mobility printing documents.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DirectPrint
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Standard method for printing out all properties of the DirectPrint.
        /// </summary>
        /// <returns>Concatenated string summarizing all POCO properties of this class.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }

    /// <summary>
    /// Contract for mapping our Android (Java) settings hierarchy (KB249) into a .Net object.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Settings
    {
        public Settings()
        {
            // Set in the constructor for objects built in code. DataContractSerializer does not
            // run constructors when it deserializes, so an incoming payload keeps only the
            // SchemaVersion it carried.
            SchemaVersion = "1.0";
        }

        /// <summary>
        /// Unused property which will we be evolving memberwise over future releases to support our
        /// monolithic settings rule base.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string SchemaVersion { get; set; }

        /// <summary>
        /// Encoded date setting associated with this asset, provided by Anywhere on every checkin.
        /// Used to determine if any mobility printing widgets need to change for this agent.
        /// </summary>
        [DataMember(Name = "DateSettingsUpdated")]
        private string dateSettingsUpdated;

        /// <summary>
        /// Date on which the settings for this agent were last updated.
        /// </summary>
        public DateTime DateSettingsUpdated
        {
            get
            {
                // A missing timestamp reads as DateTime.MinValue, the default DateTime.
                // Comparisons against it therefore treat an absent value as older than any real
                // update.
                return this.dateSettingsUpdated == null ? new DateTime() : TimeStampConvert.UnixTimeStampToDateTime(this.dateSettingsUpdated);
            }
            set
            {
                // Stored as the Unix timestamp in string form, the same form the getter expects to
                // receive.
                this.dateSettingsUpdated = TimeStampConvert.DateTimeToUnixTimeStamp(value).ToString();
            }
        }

        /// <summary>
        /// Tightly controlled remote configuration, that will eventually be extrapolated into its own directory entry
        /// on behalf of our App Tracking feature, supported natively on Windows only.
        /// </summary>
        [DataMember(IsRequired = true)]
        public ApplicationTracking ApplicationTracking { get; set; }

        /// <summary>
        /// Contains tightly controlled remote configuration for how we track job-related activities.
        /// </summary>
        [DataMember(IsRequired = true)]
        public JobTracking JobTracking { get; set; }
        /// <summary>
        /// Customer editable remote configuration for how we map names into consistent schemes for regular customer and internal reporting.
        /// </summary>
        [DataMember (IsRequired = true)]
        public string NormalizationRules { get; set; }

        /// <summary>
        /// Tightly controlled remote configuration for the SNMP Agent, as sent from Beacon.
        /// </summary>
        [DataMember(IsRequired = true)]
        public Snmp SNMP { get; set; }

        /// <summary>
        /// Tightly controlled remote configuration for serial monitoring of FX-D100 embedded devices,
        /// per case _10923.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DeviceMonitoring DeviceMonitoring { get; set; }

        /// <summary>
        /// Remote confiuration for customer restrictions on what information may be reported to Elastic.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public InformationProtection InformationProtection { get; set; }

        /// <summary>
        /// Isolates the controls specific to the Port Correction Tool feature
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PortCorrectionTool PortCorrectionTool { get; set; }

        /// <summary>
        /// Remote configuration for how this agent will oversee our Active Directory logic.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public string ActiveDirectorySettings { get; set; }

        /// <summary>
        /// Remote configuration for how this agent will oversee our Active Directory logic.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public ActiveDirectoryScheduling ActiveDirectoryScheduling { get; set; }

        /// <summary>
        /// Isolates the controls specific to Remote Diagnostics from getting buried deep
        /// in Diagnostics-and-Logging wrt OneVue
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public RemoteDiagnosticsControl RemoteDiagnosticsControl { get; set; }

        /// <summary>
        /// Settings specific to Secure Pull Print
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public SecurePullPrint SecurePullPrint { get; set; }

        /// <summary>
        /// Settings specific to Direct Print
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public DirectPrint DirectPrint { get; set; }

        /// <summary>
        /// Force installed clients to upload their historic activity log, even in the absence of detected
        /// crashes or failure scenarios.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public RemoteLogTransfer RemoteLogTransfer { get; set; }

        [DataMember(EmitDefaultValue = false, Name = "DesiredAgentState")]
        private string desiredAgentState;

        /// <summary>
        /// Binary flag definitions for permissible combinations of thread execution.
        /// </summary>
        public DesiredAgentState DesiredAgentState
        {
            // The wire field is optional and omitted when null, so a settings payload without
            // "DesiredAgentState" leaves this null and the getter throws. Callers that read it
            // must expect that, or check that the value was sent.
            get { return (DesiredAgentState)Enum.Parse(typeof(DesiredAgentState), this.desiredAgentState); }
            // Round-trips as the member name. A DesiredAgentState value that is a combination with
            // no single named member serializes as a comma-separated name list, which Enum.Parse
            // accepts back.
            set { this.desiredAgentState = value.ToString(); }
        }
    }

    /// <summary>
    /// Contract necessary to insert, or update SNMP configuration from Beacon to our client systems.
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Snmp
    {
        /// <summary>
        /// If enabled, connect to local IP (non-VPC) of this PC to identify itself to a central print server/management facility.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        /// <summary>
        /// UDP Port number where the remote SNMP agent is running.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Port { get; set; }

        /// <summary>
        /// Security control community text strings, as overly simplistic as those may be.
        /// </summary>
        [DataMember(IsRequired = true)]
        public String[] Communities { get; set; }

        /// <summary>
        /// Number of times SNMP should continue queueing network requests before giving up.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Retries { get; set; }

        /// <summary>
        /// Number of milliseconds to wait for every network operation to work through, at minimum.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int TimeoutInMilliseconds { get; set; }

        /// <summary>
        /// Standard method for printing out all properties of the SNMP settings contract.
        /// </summary>
        /// <returns>Concatenated string summarizing all POCO properties of this class.</returns>
        public override string ToString()
        {
            return ObjectDumper.DumpObject(this);
        }
    }
}
