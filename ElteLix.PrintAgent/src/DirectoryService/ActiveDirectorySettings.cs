/*
 * Defines the XML-serialized configuration for the directory export and the loading that turns it
 * into a ready-to-use settings object. The small classes map onto XML elements and attributes
 * through XmlSerializer attributes. ReadSettings deserializes a document and appends the built-in
 * Username and EmployeeId fields. ReadInternalData then fills missing sections with defaults,
 * turns zero limits into int.MaxValue, derives PropertyList and OutputFields and builds the
 * FieldExtractor, which reads back through this object. Clone copies the values back into their
 * serialized form, and ApplyInformationProtection publishes the mapped property names as a
 * protection profile in the agent settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts.AgentSettings;

namespace ElteLix.PrintAgent.DirectoryService
{
    /// <summary>
    /// Scope used by ActiveDirectoryQuery for forests and for domains; the Include and Exclude name
    /// lists serialize as child elements named Name.
    /// </summary>
    public class SearchScope
    {
        /// <summary>
        /// DefaultValue only affects serialization: XmlSerializer omits a value equal to it when
        /// writing, and the attribute does not set the property.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IncludeCurrentUsers { get; set; }
        
        [DefaultValue(false)]
        [XmlAttribute]
        public bool IncludeCurrentMachines { get; set; }
        
        [DefaultValue(false)]
        [XmlAttribute]
        public bool IncludeTrusted { get; set; }
        
        [XmlArrayItem(ElementName = "Name")]
        public string[] Include { get; set; }
        
        [XmlArrayItem(ElementName = "Name")]
        public string[] Exclude { get; set; }
    }

    public class ExtractSubString
    {
        [XmlAttribute]
        public string Regex { get; set; }
    }

    public class CombineProperties
    {
        /// <summary>
        /// Setting " " here means an element written without a Separator attribute reads back with
        /// the same value, since the serializer omits " " as the DefaultValue.
        /// </summary>
        public CombineProperties()
        {
            Separator = " ";
        }

        [XmlAttribute]
        [DefaultValue(" ")]
        public string Separator { get; set; }

        [XmlArrayItem(ElementName = "Property")]
        public string[] Properties { get; set; }
    }

    public class ValueReplacement
    {
        [XmlAttribute]
        public string Value { get; set; }
        
        [XmlAttribute]
        public string With { get; set; }

        /// <summary>
        /// Decides how a null value is matched in AssembleField: with WithNull, null matches only a
        /// rule whose Value is null; without it, null matches any rule.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool WithNull { get; set; }
    }

    public class CharacterReplacement
    {
        [XmlAttribute]
        public string Value { get; set; }
     
        [XmlAttribute]
        public string With { get; set; }
    }

    /// <summary>
    /// Start and End are stripped repeatedly, after control-character removal when
    /// RemoveControlCharacters is set.
    /// </summary>
    public class TrimCharacter
    {
        [XmlAttribute]
        public string Start { get; set; }
        
        [XmlAttribute]
        public string End { get; set; }
        
        [XmlAttribute]
        [DefaultValue(false)]
        public bool RemoveControlCharacters { get; set; }
    }

    [System.Diagnostics.DebuggerDisplay("{Name}")]
    public class Field
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        [DefaultValue(null)]
        public string Default { get; set; }

        /// <summary>
        /// Passed to the extractor's Protect step unless AssembleOutput is told to skip protection.
        /// </summary>
        [XmlAttribute]
        public ProtectionType ProtectionType { get; set; }

        /// <summary>
        /// XmlElement makes each mapping a repeated Mapping element directly under Field, with no
        /// wrapper element; their document order is the order in which AssembleOutput tries them.
        /// </summary>
        [XmlElement("Mapping")]
        public Mapping[] Mappings { get; set; }
    }

    public class Mapping
    {
        [XmlAttribute]
        public string Property { get; set; }

        public ExtractSubString ExtractSubString { get; set; }

        public CombineProperties CombineProperties { get; set; }

        [XmlArrayItem(ElementName = "Replace")]
        public ValueReplacement[] ValueReplacements { get; set; }

        [XmlArrayItem(ElementName = "Replace")]
        public CharacterReplacement[] CharacterReplacements { get; set; }

        [XmlArrayItem(ElementName = "Trim")]
        public TrimCharacter[] TrimCharacters { get; set; }

        /// <summary>
        /// With CombineProperties set, yields its Properties and ignores Property; otherwise yields
        /// just Property. ReadInternalData and ApplyInformationProtection collect names through
        /// this, while AssembleField reads only Property.
        /// </summary>
        public IEnumerable<string> GetMappingProperties()
        {
            if (CombineProperties == null)
            {
                yield return Property;
            }
            else
            {
                foreach (var s in CombineProperties.Properties)
                {
                    yield return s;
                }
            }
        }
    }

    public class Authentication
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string AuthenticationType { get; set; }

        /// <summary>
        /// Kept out of the XML; only the AuthenticationType string is stored.
        /// </summary>
        [XmlIgnore]
        public AuthenticationTypes AuthenticationTypeAsEnum
        {
            get 
            {
                try
                {
                    // Enum.Parse accepts names, comma-separated flag names or numbers, so "Secure,
                    // Sealing" and "0" both parse; null or unknown text throws and falls back to
                    // None.
                    return (AuthenticationTypes)Enum.Parse(typeof(AuthenticationTypes), AuthenticationType);
                }
                catch(Exception)
                {
                    return AuthenticationTypes.None;
                }
            }
            // Stores the enum's name, so None is written as "None".
            set { AuthenticationType = value.ToString(); }
        }
    }

    public class ExportSettings
    {
        /// <summary>
        /// 0 means no limit: ReadInternalData replaces it with int.MaxValue, and Clone turns
        /// int.MaxValue back into 0.
        /// </summary>
        [DefaultValue(0)]
        public int MaxEntriesToExport { get; set; }

        [DefaultValue(0)]
        public int MaxEntriesPerDirectory { get; set; }
    }

    public class LdapConfiguration
    {
        public Authentication Authentication { get; set; }

        public string ListUsersFilter { get; set; }

        public string FindUserFilter { get; set; }

        public bool BasicLdapServer { get; set; }

        [XmlArrayItem(ElementName = "Path")]
        public string[] SearchPaths { get; set; }

        public SearchScope SearchDomains { get; set; }

        public SearchScope SearchForests { get; set; }
    }

    [XmlRoot("ActiveDirectorySettings", Namespace = "http://www.vendor.example/Beacon", IsNullable = false)]
    public partial class ActiveDirectorySettings
    {
        /// <summary>
        /// Derived values filled only by ReadInternalData; they stay null on an instance that has
        /// not been through it, including every result of Clone.
        /// </summary>
        private string[] propertyList;
        private List<string> outputFields;
        private ActiveDirectoryFieldExtractor fieldExtractor;

        internal ActiveDirectorySettings()
        {
            // Deserialization or Clone overwrites this initial Version.
            Version = "1.0";
        }

        public ActiveDirectorySettings Clone()
        {
            // Limits come back in serialized form, int.MaxValue as 0, so a clone of loaded
            // settings carries the configured values. Include and Exclude arrays are shared with
            // the original, while SearchPaths, Properties and the field, mapping, trim and
            // replacement arrays are new arrays with new elements. Strings are shared, and the
            // derived values are not set.
            var clonedSettings =  new ActiveDirectorySettings
            {
                Version = (Version == null) ? null : Version,
                ExportSettings = (ExportSettings == null) ? null : new ExportSettings 
                { 
                    MaxEntriesPerDirectory = (ExportSettings.MaxEntriesPerDirectory == int.MaxValue)  ? 0 : ExportSettings.MaxEntriesPerDirectory,
                    MaxEntriesToExport = (ExportSettings.MaxEntriesToExport == int.MaxValue) ? 0 : ExportSettings.MaxEntriesToExport
                },
                LdapConfiguration = (LdapConfiguration == null) ? null : new LdapConfiguration() 
                {
                    Authentication = (LdapConfiguration.Authentication == null) ? null : new Authentication
                    {
                        AuthenticationType = (LdapConfiguration.Authentication.AuthenticationType == null) ? null : LdapConfiguration.Authentication.AuthenticationType,
                        UserName = (LdapConfiguration.Authentication.UserName == null) ? null : LdapConfiguration.Authentication.UserName,
                        Password = (LdapConfiguration.Authentication.Password == null) ? null : LdapConfiguration.Authentication.Password
                    },
                    BasicLdapServer = LdapConfiguration.BasicLdapServer,
                    FindUserFilter = (LdapConfiguration.FindUserFilter == null) ? null : LdapConfiguration.FindUserFilter,
                    ListUsersFilter = (LdapConfiguration.ListUsersFilter== null) ? null : LdapConfiguration.ListUsersFilter,
                    SearchDomains = LdapConfiguration.SearchDomains != null ? new SearchScope()
                    {
                        IncludeCurrentMachines = LdapConfiguration.SearchDomains.IncludeCurrentMachines,
                        IncludeCurrentUsers   = LdapConfiguration.SearchDomains.IncludeCurrentUsers,
                        IncludeTrusted = LdapConfiguration.SearchDomains.IncludeTrusted,
                        Include = (LdapConfiguration.SearchDomains.Include == null) ? null : LdapConfiguration.SearchDomains.Include,
                        Exclude = (LdapConfiguration.SearchDomains.Exclude == null) ? null : LdapConfiguration.SearchDomains.Exclude
                    }:null,
                    SearchForests = LdapConfiguration.SearchForests != null ? new SearchScope
                    {
                        IncludeCurrentMachines = LdapConfiguration.SearchForests.IncludeCurrentMachines,
                        IncludeCurrentUsers   = LdapConfiguration.SearchForests.IncludeCurrentUsers,
                        IncludeTrusted = LdapConfiguration.SearchForests.IncludeTrusted,
                        Include = (LdapConfiguration.SearchForests.Include == null) ? null : LdapConfiguration.SearchForests.Include,
                        Exclude = (LdapConfiguration.SearchForests.Exclude == null) ? null : LdapConfiguration.SearchForests.Exclude
                    } : null,
                    SearchPaths = LdapConfiguration.SearchPaths==null ? null : LdapConfiguration.SearchPaths.Select(s => s.ToString()).ToArray()
                },

                Fields = (Fields == null) ? null : Fields.Select(field => new Field()
                {
                    Name = field.Name,
                    Default = field.Default,
                    ProtectionType = field.ProtectionType,
                    Mappings = (field.Mappings == null) ? null : field.Mappings.Select(mapping => new Mapping()
                    {
                        CombineProperties = (mapping.CombineProperties == null) ? null : new CombineProperties()
                        {
                            Separator = mapping.CombineProperties.Separator,
                            Properties = (mapping.CombineProperties.Properties == null) ? null : mapping.CombineProperties.Properties.ToArray()
                        },
                        ExtractSubString = (mapping.ExtractSubString == null) ? null : new ExtractSubString() 
                        {
                            Regex = (mapping.ExtractSubString.Regex == null) ? null : mapping.ExtractSubString.Regex
                        },
                        Property = (mapping.Property == null) ? null : mapping.Property,
                        TrimCharacters = (mapping.TrimCharacters == null) ? null : mapping.TrimCharacters.Select(tc => new TrimCharacter
                        {
                            End = (tc.End == null) ? null : tc.End,
                            RemoveControlCharacters = tc.RemoveControlCharacters,
                            Start = (tc.Start == null) ? null : tc.Start,
                        }).ToArray(),
                        CharacterReplacements = (mapping.CharacterReplacements == null) ? null : mapping.CharacterReplacements.Select(cr => new CharacterReplacement 
                        { 
                            Value = (cr.Value == null) ? null :cr.Value,
                            With = (cr.With == null) ? null : cr.With
                        }).ToArray(),
                        ValueReplacements = (mapping.ValueReplacements == null) ? null : mapping.ValueReplacements.Select(vr => new ValueReplacement 
                        { 
                            With = (vr.With == null) ? null : vr.With,
                            Value = (vr.Value == null) ? null : vr.Value,
                            WithNull = vr.WithNull
                        }).ToArray()
                    }).ToArray()
                }
                ).ToArray()
            };
            return clonedSettings;
        }
        
        [XmlAttribute] 
        public string Version { get; set; }

        public ExportSettings ExportSettings { get; set; }

        public LdapConfiguration LdapConfiguration { get; set; }

        public Field[] Fields { get; set; }

        /// <summary>
        /// Read-only views of the values ReadInternalData derives; XmlIgnore keeps them out of the
        /// document.
        /// </summary>
        [XmlIgnore]
        public string[] PropertyList { get { return propertyList; } }

        [XmlIgnore]
        public List<string> OutputFields { get { return outputFields; } }

        [XmlIgnore]
        public ActiveDirectoryFieldExtractor FieldExtractor { get { return fieldExtractor; } }

        public static ActiveDirectorySettings ReadSettings(TextReader reader)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ActiveDirectorySettings));
                // DtdProcessing.Prohibit makes a document containing a DTD throw, and a null
                // XmlResolver keeps external resources from being fetched. Any failure in this
                // block, these included, is rethrown wrapped with the original as inner exception.
                var settings = (ActiveDirectorySettings)serializer.Deserialize(XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));

                // Username and EmployeeId are appended after the configured fields unless already
                // present, so a config without Fields throws here and is wrapped below.
                settings.Fields = settings.Fields.Concat(new[]
                                                             {
                                                                 new Field
                                                                     {
                                                                         // The Where keeps a built-in field only when no
                                                                         // configured field has that Name, so a configured
                                                                         // Username with its own mappings replaces the
                                                                         // default sAMAccountName mapping.
                                                                         Name = "Username",
                                                                         Mappings = new[] {new Mapping {Property = "sAMAccountName"}}
                                                                     },
                                                                 new Field
                                                                     {
                                                                         Name = "EmployeeId",
                                                                         Mappings = new[] {new Mapping {Property = "employeeId"}}
                                                                     },
                                                             }.Where(f => settings.Fields.All(e => e.Name != f.Name))).ToArray();
                
                // Runs after Fields is complete, because the derived lists and the extractor are
                // built from it.
                settings.ReadInternalData();
                return settings;
            }
            catch (Exception e)
            {
                throw new Exception("Failed to read / parse the AD sync settings XML", e);
            }
        }

        public static ActiveDirectorySettings ReadSettings(string settingsFilename)
        {
            // File.OpenText reads the file as UTF-8, and the reader is disposed once parsing ends.
            using (var reader = File.OpenText(settingsFilename))
            {
                return ReadSettings(reader);
            }
        }

        /// <summary>
        /// Same parsing path for XML held in a string.
        /// </summary>
        public static ActiveDirectorySettings LoadSettings(string xml)
        {
            using (var stream = new StringReader(xml))
            {
                return ReadSettings(stream);
            }
        }

        /// <summary>
        /// File.CreateText overwrites the file. The output is the current state, which after
        /// ReadInternalData includes int.MaxValue limits, the appended built-in fields and any
        /// defaulted LdapConfiguration rather than the text originally read.
        /// </summary>
        public void WriteSettings(string settingsFilename)
        {
            var xmlSerializer = new XmlSerializer(typeof(ActiveDirectorySettings));
            using (var textWriter = File.CreateText(settingsFilename))
            {
                xmlSerializer.Serialize(textWriter, this);
            }
        }

        private void ReadInternalData()
        {
            if (ExportSettings == null)
            {
                // A missing ExportSettings section means no limit on either count.
                ExportSettings = new ExportSettings { MaxEntriesToExport = int.MaxValue, MaxEntriesPerDirectory = int.MaxValue };
            }
            else
            {
                if (ExportSettings.MaxEntriesPerDirectory == 0) ExportSettings.MaxEntriesPerDirectory = int.MaxValue;
                if (ExportSettings.MaxEntriesToExport == 0) ExportSettings.MaxEntriesToExport = int.MaxValue;
            }

            if (LdapConfiguration == null)
            {
                // A missing LdapConfiguration gets defaults with every scope flag true and no
                // Include or Exclude lists; the authentication type "0" parses to None through
                // AuthenticationTypeAsEnum.
                LdapConfiguration = new LdapConfiguration
                {
                    Authentication = new Authentication { AuthenticationType = "0", UserName = string.Empty, Password = string.Empty },
                    FindUserFilter = "(&(objectCategory=person)(objectClass=user)(SAMAccountName={0})(!iscriticalsystemobject=TRUE))",
                    ListUsersFilter = "(&(objectCategory=person)(objectClass=user)(SAMAccountName=*)(!iscriticalsystemobject=TRUE))",
                    SearchDomains = new SearchScope
                    {
                        IncludeCurrentMachines = true,
                        IncludeCurrentUsers = true,
                        IncludeTrusted = true
                    },
                    SearchForests = new SearchScope
                    {
                        IncludeCurrentMachines = true,
                        IncludeCurrentUsers = true,
                        IncludeTrusted = true
                    }
                };
            }
            else
            {
                if (LdapConfiguration.Authentication == null)
                {
                    LdapConfiguration.Authentication = new Authentication { AuthenticationTypeAsEnum = AuthenticationTypes.None };
                }

                // A missing SearchDomains or SearchForests section turns every scope flag off;
                // with SearchForests all false, FindForests returns an empty list.
                if (LdapConfiguration.SearchDomains == null)
                {
                    LdapConfiguration.SearchDomains = new SearchScope
                    {
                        IncludeCurrentMachines = false,
                        IncludeCurrentUsers = false,
                        IncludeTrusted = false
                    };
                }

                if (LdapConfiguration.SearchForests == null)
                {
                    LdapConfiguration.SearchForests = new SearchScope
                    {
                        IncludeCurrentMachines = false,
                        IncludeCurrentUsers = false,
                        IncludeTrusted = false
                    };
                }

            }

            // Runs before the derived lists are built and receives this object.
            SettingsManager.ApplyInformationProtection(this);

            // Collects every mapping property, including CombineProperties lists, lower-cased and
            // with duplicates kept.
            propertyList = Fields.SelectMany(field => field.Mappings)
                                 .SelectMany(mapping => mapping.GetMappingProperties())
                                 .Select(s => s.ToLower())
                                 .ToArray();

            // Configured fields Dept, Username, EmployeeId give ["EmployeeId", "Dept"]: Username
            // never appears and EmployeeId is always first.
            outputFields = Fields.Where(f => f.Name != "Username" && f.Name != "EmployeeId").Select(f => f.Name).ToList();
            outputFields.Insert(0, "EmployeeId");

            // Version is forced to "1.0" whatever the document held.
            Version = "1.0";
            // Built last so the extractor sees the final Fields; it keeps a reference to this
            // object.
            fieldExtractor = new ActiveDirectoryFieldExtractor(this);
        }

        /// <summary>
        /// Builds a profile of the distinct lower-cased non-empty property names, each starting as
        /// ProtectionType.None. InformationProtector then lists the fields and assigns types, and
        /// the profile is sorted, stored in the agent settings and written out. Every normal return
        /// gives true; when agent settings are missing, the error is logged and
        /// InvalidOperationException is thrown.
        /// </summary>
        public bool ApplyInformationProtection()
        {
            var mappings = Fields.Select(field => field.Mappings).ToArray();
            var profile = new InformationProtection()
            {
                Fields = mappings
                    .SelectMany(x => x.SelectMany(y => y.GetMappingProperties().Where(s => !string.IsNullOrEmpty(s))))
                    .Select(s => s.ToLower())
                    .Distinct()
                    .Select(s => new ProtectionField
                    {
                        Field = s,
                        Type = ProtectionType.None
                    })
                    .ToArray()
            };

            var protector = new InformationProtector(profile);
            protector.ListFields();
            protector.AssignProtectionTypes();
            profile.Sort();

            var settings = SettingsManager.Instance.Settings;
            if (settings == null)
            {
                var errorMessage = "Official Third-Party AD Sync unable to load agent settings";
                Log.ReportError(errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            settings.InformationProtection = profile;

            SettingsManager.WriteSettings();

            return true;
        }
    }
}
