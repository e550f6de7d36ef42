/*
 * Defines the agent settings document as data contracts, with nested sections for SNMP, device
 * monitoring, job tracking, information protection and print features. Dates and enums are kept in
 * private string members that are serialized. Public typed properties convert those strings on
 * every get and set, so an unknown enum name raises an error when the property is read, not during
 * deserialization. Many classes override ToString to give one-line log summaries, printing counts
 * for arrays. DocumentNameMappings.Preprocess and InformationProtection.Sort prepare loaded data
 * by compiling match patterns and ordering fields.
 */
namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Settings
    {
        public Settings()
        {
            // DataContractSerializer builds instances without running this constructor, so a
            // deserialized document takes SchemaVersion from the XML; the default applies only to
            // settings built in code.
            SchemaVersion = "1.0";
        }

        [DataMember(IsRequired = true)]
        public string SchemaVersion { get; set; }

        // needed for a valid xml when a property of type DateTime is defined.
        [DataMember(Name = "DateSettingsUpdated")]
        private string dateSettingsUpdated;

        /// <summary>
        /// Every get and set goes through the serialized string field, converted by the round-trip
        /// helpers, so the value in the XML is that string form.
        /// </summary>
        public System.DateTime DateSettingsUpdated
        {
            get
            {
                return dateSettingsUpdated.RoundTripToDateTime();
            }
            set
            {
                dateSettingsUpdated = value.RoundTripToString();
            }
        }

        [DataMember(EmitDefaultValue = false, Name = "DesiredAgentState")]
        private string desiredAgentState;

        /// <summary>
        /// A missing or empty value reads as Enabled; a non-empty name that is not a member of the
        /// enum makes Enum.Parse throw ArgumentException on each read.
        /// </summary>
        public DesiredAgentState DesiredAgentState
        {
            get
            {
                if (!string.IsNullOrEmpty(desiredAgentState))
                    return (DesiredAgentState)Enum.Parse(typeof(DesiredAgentState), desiredAgentState);
                else return DesiredAgentState.Enabled;
            }
            set
            {
                desiredAgentState = value.ToString();
            }
        }

        /// <summary>
        /// Required members make DataContractSerializer reject a document in which the element is
        /// absent.
        /// </summary>
        [DataMember(IsRequired = true)]
        public ApplicationTracking ApplicationTracking { get; set; }
        [DataMember(IsRequired = true)]
        public JobTracking JobTracking { get; set; }
        [DataMember(IsRequired = true)]
        public string NormalizationRules { get; set; }

        [DataMember(IsRequired = true)]
        public Snmp SNMP { get; set; }

        [DataMember(IsRequired = true)]
        public DeviceMonitoring DeviceMonitoring { get; set; }

        /// <summary>
        /// Optional sections with EmitDefaultValue false are left out when null and come back null
        /// when absent, so readers must check for null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public InformationProtection InformationProtection { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public PortCorrectionTool PortCorrectionTool { get; set; }

        /// <summary>
        /// With EmitDefaultValue true the element is written even when null.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public string ActiveDirectorySettings { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public ActiveDirectoryScheduling ActiveDirectoryScheduling { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public RemoteDiagnosticsControl RemoteDiagnosticsControl { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public SecurePullPrint SecurePullPrint { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public DirectPrint DirectPrint { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public PolicyPrint PolicyPrint { get; set; }

        [DataMember(EmitDefaultValue = true)]
        public RemoteLogTransfer RemoteLogTransfer { get; set; }

    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class Snmp
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }
        [DataMember(IsRequired = true)]
        public int Port { get; set; }  // 0 - 65535
        [DataMember(IsRequired = true)]
        public string[] Communities { get; set; }
        [DataMember(IsRequired = true)]
        public int Retries { get; set; }
        [DataMember(IsRequired = true)]
        public int TimeoutInMilliseconds { get; set; }

        /// <summary>
        /// Null Communities prints as empty brackets rather than failing, e.g. "Communities:[]".
        /// </summary>
        public override string ToString()
        {
            return String.Format("Enabled:{0}, Port:{1}, Communities:[{2}], Retries:{3}, Timeout:{4}",
                                 Enabled,
                                 Port,
                                 string.Join(",", (Communities ?? new string[] {})),
                                 Retries,
                                 TimeoutInMilliseconds);
        }

    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DeviceMonitoring
    {
        [DataMember(IsRequired = true)]
        public string Mode { get; set; }

        public override string ToString()
        {
            return String.Format("Mode:{0}", Mode);
        }

    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DocumentNameMappings
    {
        [DataMember(IsRequired = false)]
        public string Default { get; set; }

        [DataMember(IsRequired = true)]
        public DocumentMapping[] Mappings { get; set; }

        /// <summary>
        /// Compiles each mapping's Matches into case-insensitive compiled regexes in Regexes and
        /// returns their total. For example, mappings with 3 and 2 patterns return 5. Mappings with
        /// null Matches keep their previous Regexes. An invalid pattern makes the Regex constructor
        /// throw, leaving earlier mappings already updated. Regexes is not serialized, so this must
        /// run again after every deserialization.
        /// </summary>
        public int Preprocess()
        {
            int count = 0;
            if (Mappings != null)
            {
                foreach (var dm in Mappings)
                {
                    if (dm.Matches != null)
                    {
                        dm.Regexes = (dm.Matches).Select(pattern => new System.Text.RegularExpressions.Regex(
                                                      pattern,
                                                      System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                      System.Text.RegularExpressions.RegexOptions.Compiled)).ToArray();
                        count += dm.Regexes.Length;
                    }
                }
            }
            return count;
        }

        public override string ToString()
        {
            // Prints only the number of mappings, e.g. "Default:x, Mappings:[3]".
            return String.Format("Default:{0}, Mappings:[{1}]", Default, (Mappings == null ? 0 : Mappings.Length));
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DocumentMapping
    {
        [DataMember(IsRequired = true)]
        public string Name { get; set; } // this is the document name used in the push data

        [DataMember(EmitDefaultValue = false, IsRequired = false)]
        public string Description { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Matches { get; set; }

        /// <summary>
        /// Not a data member; stays null until Preprocess fills it from Matches.
        /// </summary>
        public System.Text.RegularExpressions.Regex[] Regexes { get; set; }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class InformationProtection
    {
        /// <summary>
        /// Required is a DataAnnotations attribute and matters only to a validator; for the
        /// serializer the member is optional and Fields can be null.
        /// </summary>
        [DataMember(IsRequired = false), Required]
        public ProtectionField[] Fields { get; set; }
        /// <summary>
        /// Builds "ProtectedFields:[A=T1],[B=T2]" and trims the last comma; with no fields the
        /// result is "ProtectedFields:". Reading each Type parses the enum, so a bad type name
        /// throws here.
        /// </summary>
        public override string ToString()
        {
            var result = new System.Text.StringBuilder("ProtectedFields:");
            if (Fields != null)
                foreach (var fieldInfo in Fields)
                {
                    result.AppendFormat("[{0}={1}],", fieldInfo.Field, fieldInfo.Type);
                }
            return result.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Orders the fields by name.
        /// </summary>
        public void Sort()
        {
            // Case-insensitive ordinal order, so "beta" sorts after "Alpha"; Array.Sort is not
            // stable, so fields whose names differ only in case may come out in either order.
            if (Fields != null)
                Array.Sort(Fields, (a, b) => string.Compare(a.Field, b.Field, StringComparison.OrdinalIgnoreCase));
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class ProtectionField
    {
        [DataMember, Required]
        public string Field { get; set; }
        [DataMember(Name="Type"), Required]
        private string type;
        /// <summary>
        /// Parsed on every read; a null or unknown type string throws from Enum.Parse.
        /// </summary>
        public ProtectionType Type
        {
            get { return (ProtectionType)Enum.Parse(typeof(ProtectionType), type); }
            set { type = value.ToString(); }
        }

        /// <summary>
        /// Uses the raw string, so it works even when the stored type is not a valid enum name.
        /// </summary>
        public override string ToString()
        {
            return Field + ": " + type;
        }
    }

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

        [DataMember(IsRequired = false)]
        public bool DisableHostnameLookup { get; set; }

        [Obsolete]
        [DataMember(IsRequired = false)]
        public bool DisableReporting { get; set; }

        [DataMember(IsRequired = false, Name = "DisableDirectReporting")]
        public bool disableDirectReporting { get; set; }

        /// <summary>
        /// Reads true when either the obsolete DisableReporting or the new flag is set. Setting it
        /// changes only the new flag, so with DisableReporting true, assigning false still reads
        /// back true.
        /// </summary>
        public bool DisableDirectReporting
        {
            get { return DisableReporting || disableDirectReporting; }
            set { disableDirectReporting = value; }
        }

        public override string ToString()
        {
            return string.Format(
                "IncludeDiagnosticDetail:{0} Workstation:'{1}' PageCounting:'{2}' UserLookup:'{3}' DisableHostnameLookup:'{4}' DisableDirectReporting:'{5}'",
                IncludeDiagnosticDetail,
                Workstation,
                PageCounting,
                UserLookup,
                DisableHostnameLookup,
                DisableDirectReporting);
        }


    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class WorkstationTracking
    {
        [DataMember(IsRequired = true)]
        public WorkstationTrackingInjection Injection { get; set; }

        public override string ToString()
        {
            return string.Format("Injection:'{0}'", Injection);
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class WorkstationTrackingInjection
    {
        [DataMember(IsRequired = true)]
        public int GlobalOptions { get; set; }

        [DataMember(IsRequired = true)]
        public int HookFlags { get; set; }

        [DataMember(IsRequired = true)]
        public int HookFlagsIPP { get; set; }

        /// <summary>
        /// Each value prints as 8 hex digits, e.g. 255 gives 0x000000FF and -1 gives 0xFFFFFFFF.
        /// </summary>
        public override string ToString()
        {
            return string.Format("GlobalOptions:0x{0:X8} HookFlags:0x{1:X8} HookFlagsIPP:0x{2:X8}",
                                 GlobalOptions,
                                 HookFlags,
                                 HookFlagsIPP);
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PageCounting
    {
        [DataMember(IsRequired = true, Name = "PageCountSourceGlobal")]
        private string pageCountSourceGlobal;

        /// <summary>
        /// The string is required in the XML, but its value is checked only here; an unknown name
        /// makes Enum.Parse throw on read.
        /// </summary>
        public PageCountSourceGlobal PageCountSourceGlobal
        {
            get
            {
                return (PageCountSourceGlobal)Enum.Parse(typeof(PageCountSourceGlobal), pageCountSourceGlobal);
            }
            set
            {
                pageCountSourceGlobal = value.ToString();
            }
        }

        [DataMember(IsRequired = true)]
        public DriverOverrides DriverOverrides { get; set; }

        /// <summary>
        /// Prints the raw string, so logging does not throw on a bad enum name.
        /// </summary>
        public override string ToString()
        {
            return string.Format("PageCountSourceGlobal:'{0}' DriverOverrides:'{1}'",
                                 pageCountSourceGlobal,
                                 DriverOverrides);
        }

    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DriverOverrides
    {
        [DataMember(IsRequired = true)]
        public string[] Heuristics { get; set; }

        [DataMember(IsRequired = true)]
        public string[] PageCounter { get; set; }

        [DataMember(IsRequired = true)]
        public string[] Windows { get; set; }

        /// <summary>
        /// Prints only array lengths, with null arrays counted as 0.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Heuristics:{0}, PageCounter:[{1}], Windows:[{2}]",
                                 (Heuristics == null ? 0 : Heuristics.Length),
                                 (PageCounter == null ? 0 : PageCounter.Length),
                                 (Windows == null ? 0 : Windows.Length));
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PortCorrectionTool
    {
        [DataMember(IsRequired = true)]
        public bool AutoSchedule { get; set; }

        public override string ToString()
        {
            return string.Format("AutoSchedule:'{0}'", AutoSchedule);
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class RemoteDiagnosticsControl
    {
        [DataMember(IsRequired = false, Name = "ServiceLoggingLevel")]
        private string serviceLoggingLevel;

        [DataMember(IsRequired = false, Name = "InjectedProcessLoggingLevel")]
        private string injectedProcessLoggingLevel;

        /// <summary>
        /// Null or empty reads as null. Setting null stores the empty string from the nullable's
        /// ToString, which reads back as null.
        /// </summary>
        public LoggingLevel? ServiceLoggingLevel
        {
            get
            {
                if (!string.IsNullOrEmpty(serviceLoggingLevel))
                    return (LoggingLevel)Enum.Parse(typeof(LoggingLevel), serviceLoggingLevel);
                else
                    return null;
            }
            set
            {
                serviceLoggingLevel = value.ToString();
            }
        }

        public LoggingLevel? InjectedProcessLoggingLevel
        {
            get
            {
                if (!string.IsNullOrEmpty(injectedProcessLoggingLevel))
                    return (LoggingLevel)Enum.Parse(typeof(LoggingLevel), injectedProcessLoggingLevel);
                else
                    return null;
            }
            set
            {
                injectedProcessLoggingLevel = value.ToString();
            }
        }

        public override string ToString()
        {
            // Prints the raw strings, so an unparsable level still shows in logs.
            return string.Format("ServiceLoggingLevel:'{0}' InjectedProcessLoggingLevel:'{1}'", serviceLoggingLevel, injectedProcessLoggingLevel);
        }
    }    

    /// <summary>
    /// Has no data members, so an instance carries nothing beyond being present in Settings;
    /// ToString always gives "&lt;requested&gt;".
    /// </summary>
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class RemoteLogTransfer
    {
        public override string ToString()
        {
            return string.Format("<requested>");
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class SecurePullPrint
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return string.Format("SecurePullPrint Enabled:'{0}'", Enabled);
        }
    }
    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class DirectPrint
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return string.Format("DirectPrint Enabled:'{0}'", Enabled);
        }
    }

    [DataContract(Namespace = "http://www.evritro.com/Beacon")]
    public class PolicyPrint
    {
        [DataMember(IsRequired = true)]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            return string.Format("PolicyPrint Enabled:'{0}'", Enabled);
        }
    }
}
