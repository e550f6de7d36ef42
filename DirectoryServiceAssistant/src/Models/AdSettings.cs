/*
 * Wraps an ActiveDirectorySettings object for an editing UI. Static loaders read it from the
 * default settings file, a given file or an xml string, then fill in null sections and turn field
 * protection off, so the nested sections that the properties below dereference are present.
 * Properties expose the user filter, connection, authentication and search scope values, and most
 * setters compare before storing and raise PropertyChanged for a change. The search range is
 * cached in a field and translated to and from the flags and lists of SearchDomains, SearchForests
 * and SearchPaths. Saving writes to a path held in a static field shared by every instance, set by
 * LoadSettings(), LoadSettingsFromFile or SaveSettingsToFile, whichever ran last.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using ElteLix.Library;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.DirectoryService;
using DirectoryService = ElteLix.PrintAgent.DirectoryService;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    /// <summary>
    /// Implements INotifyPropertyChanged by hand through FirePropertyChanged; the names passed are
    /// the property names below, including the private SearchRange.
    /// </summary>
    public class AdSettings : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Search scope modes offered by the editor; Unknown (0) is the field default and makes
        /// SearchRange derive the mode from the settings on first read.
        /// </summary>
        public enum LdapSearchRange
        {
            Unknown = 0,
            SpecifyPaths = 1,
            SpecifyDomains = 2,
            CurrentDomain = 3,
            DiscoverAll = 4
        }
        /// <summary>
        /// Static, so one path is shared by all instances. LoadSettings() sets it before checking
        /// that the file exists, LoadSettingsFromFile sets it only after a successful read, and
        /// LoadSettings(string) leaves it unchanged.
        /// </summary>
        private static string _settingsFilePath;

        /// <summary>
        /// Used both as the directory searcher's page size and as the cap on entries that one
        /// DirectoryPagedSearcher.Search call turns into nodes.
        /// </summary>
        private const int maxSearchResults = 1000;

        private ActiveDirectorySettings settings;

        /// <summary>
        /// Cached mode; stays Unknown until SearchRange is first read or set.
        /// </summary>
        private LdapSearchRange searchRange;

#region Constructors
        public AdSettings() {}

        /// <summary>
        /// Wraps the settings as given, without PrepareForEdit, so null sections are not filled
        /// here. The search-range properties need LdapConfiguration and its SearchDomains and
        /// SearchForests to exist already.
        /// </summary>
        public AdSettings(DirectoryService.ActiveDirectorySettings settings)
        {
            this.settings = settings;
        }
#endregion Constructors

#region Load And Save
        /// <summary>
        /// Load settings, normally by reading the current configuration.
        /// </summary>
        /// <returns>The helper class instance.</returns>
        public static AdSettings LoadSettings()
        {
            AdSettings adSettings = new AdSettings();

            // read the xml config file
            _settingsFilePath = DefaultSettingsFilePath();
            // _settingsFilePath is already set at this point, so on a missing file the method
            // returns null, yet a later SaveSettings on any instance targets this default path.
            if (!File.Exists(_settingsFilePath))
            {
                Log.ReportError("[AdSettings.LoadSettings] Could not find ActiveDirectorySettings.xml file");
                return null;
            }

            // ReadSettings parses the file; PrepareForEdit must follow so the property getters
            // find non-null sections.
            adSettings.Settings = ActiveDirectorySettings.ReadSettings(_settingsFilePath);

            adSettings.PrepareForEdit();

            return adSettings;
        }

        /// <summary>
        /// Load settings from an ActiveDirectorySettings file.
        /// </summary>
        /// <param name="filePath">
        /// Path to the file containing the settings.
        /// </param>
        /// <returns>The helper class instance.</returns>
        public static AdSettings LoadSettingsFromFile(string filePath)
        {
            AdSettings adSettings = new AdSettings();
            // read the xml config file
            if (!File.Exists(filePath))
            {
                Log.ReportError("[AdSettings.LoadSettings] Could not find {0} file", filePath);
                return null;
            }

            adSettings.Settings = ActiveDirectorySettings.ReadSettings(filePath);

            adSettings.PrepareForEdit();

            // Stored only after the read succeeds, so a missing file leaves the previous save path
            // in place.
            _settingsFilePath = filePath;

            return adSettings;
        }

        private static string DefaultSettingsFilePath()
        {
            // An installed agent keeps its copy under SettingsCache in the application data
            // folder; otherwise the file is expected beside the running assembly.
            if (LocalConfig.Current.IsPrintAgentInstalled)
            {
                return Path.Combine(LocalConfig.Current.ApplicationDataPath, "SettingsCache\\ActiveDirectorySettings.xml");
            }
            else
            {
                // GetDirectoryName can return null, for example for a root path, and the ?? ""
                // turns that into a bare file name relative to the current directory.
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "ActiveDirectorySettings.xml");
            }
        }

        /// <summary>
        /// Load settings from a string containing xml.
        /// </summary>
        /// <param name="xml">The string containing the xml settings.</param>
        /// <returns>The helper class instance.</returns>
        public static AdSettings LoadSettings(string xml)
        {
            AdSettings adSettings = new AdSettings();
            // Unlike the file loaders this leaves _settingsFilePath untouched, so a later
            // SaveSettings writes to whatever path an earlier load or SaveSettingsToFile stored.
            adSettings.Settings = ActiveDirectorySettings.LoadSettings(xml);

            adSettings.PrepareForEdit();

            return adSettings;
        }

        /// <summary>
        /// Save settings to an ActiveDirectorySettings file.
        /// </summary>
        /// <param name="filePath">
        /// Path to the file to save the settings.
        /// </param>
        public void SaveSettingsToFile(string filePath)
        {
            // The path goes into the shared static field, so it also becomes the target of later
            // SaveSettings calls on any instance.
            _settingsFilePath = filePath;
            SaveSettings();
        }

        /// <summary>
        /// Save settings to the current settings file, or back to the configuration if
        /// they were loaded from there.
        /// </summary>
        public void SaveSettings()
        {
            // ApplyInformationProtection runs only when the agent is installed, and before
            // WriteSettings, so whatever it changes in settings is part of what gets written.
            if (LocalConfig.Current.IsPrintAgentInstalled)
            {
                settings.ApplyInformationProtection();
            }

            settings.WriteSettings(_settingsFilePath);
            // Cleared only after WriteSettings returns, so an exception while writing leaves the
            // dirty flag as it was.
            IsDirty = false;
        }

        /// <summary>
        /// Prepare the settings for editing, eg ensure default values for all settings.
        /// </summary>
        private void PrepareForEdit()
        {
            // The order matters because TurnOffFieldProtection iterates settings.Fields, which
            // FillNullFields guarantees is non-null.
            FillNullFields();
            TurnOffFieldProtection();
        }

        /// <summary>
        /// Ensure sensible default values are set for all values within the settings that
        /// are currently null.
        /// </summary>
        private void FillNullFields()
        {
            // Each null section gets an empty array or a newly constructed object; sections
            // already present are left as they are, so loaded values are never overwritten.
            DirectoryService.LdapConfiguration conf = settings.LdapConfiguration;
            if (conf == null)
            {
                // Creating LdapConfiguration first lets the checks that follow dereference conf.
                conf = settings.LdapConfiguration = new DirectoryService.LdapConfiguration();
            }

            if (conf.Authentication == null)
            {
                conf.Authentication = new DirectoryService.Authentication();
            }

            if (conf.SearchPaths == null)
            {
                conf.SearchPaths = new string[] { };
            }

            if (conf.SearchDomains == null)
            {
                conf.SearchDomains = new DirectoryService.SearchScope();
            }

            if (conf.SearchForests == null)
            {
                conf.SearchForests = new DirectoryService.SearchScope();
            }

            if (settings.Fields == null)
            {
                settings.Fields = new DirectoryService.Field[] {};
            }
        }

        /// <summary>
        /// Turn off protection - PA could not encrypt the stuff we need it to (MSPASS1-86) but we do not
        /// want to have confusingly saved protected data then have opaque base64 in configuration that needs
        /// to be edited before it can work with PA.
        /// </summary>
        private void TurnOffFieldProtection()
        {
            // Changes the Field objects in place for every entry of settings.Fields; an empty
            // array leaves nothing to do.
            foreach (DirectoryService.Field field in settings.Fields)
            {
                field.ProtectionType = ProtectionType.None;
            }
        }
#endregion Load And Save

        /// <summary>
        /// Maximum number of object to be returned per search batch.
        /// </summary>
        public int MaxSearchResults
        {
            get { return maxSearchResults; }
        }
       
        /// <summary>
        /// The settings loaded or to be saved,
        /// </summary>
        public ActiveDirectorySettings Settings
        {
            get
            {
                return settings;
            }
            set
            {
                settings = value;
            }
        }


#region Flags
        /// <summary>
        /// Only SaveSettings clears this and nothing in this class sets it to true, so callers that
        /// edit must set it themselves.
        /// </summary>
        public bool IsDirty { get; set; }
#endregion Flags


#region User Search
        /// <summary>
        /// A null or absent filter reads as "", and writing "" stores null, so the UI sees an empty
        /// string while the settings omit the filter. A non-empty value creates LdapConfiguration
        /// if needed; DirectoryPagedSearcher applies this filter when its UseUserFilter is on.
        /// </summary>
        public string UserFilterString
        {
            get
            {
                if (settings.LdapConfiguration != null && settings.LdapConfiguration.ListUsersFilter != null)
                {
                    return settings.LdapConfiguration.ListUsersFilter;
                }
                return "";
            }
            set
            {
                // Clearing never creates LdapConfiguration; when none exists there is nothing to
                // clear and no event fires.
                if (value == "")
                {
                    if (settings.LdapConfiguration != null)
                    {
                        if (settings.LdapConfiguration.ListUsersFilter != value)
                        {
                            settings.LdapConfiguration.ListUsersFilter = null;
                            FirePropertyChanged("UserFilterString");
                        }
                    }
                    return;
                }

                if (settings.LdapConfiguration == null)
                {
                    settings.LdapConfiguration = new DirectoryService.LdapConfiguration();
                }
                if (settings.LdapConfiguration.ListUsersFilter != value)
                {
                    settings.LdapConfiguration.ListUsersFilter = value;
                    FirePropertyChanged("UserFilterString");
                }
            }
        }

        /// <summary>
        /// Reads false when LdapConfiguration is missing. Setting false never creates it, setting
        /// true creates it on demand, and the event fires only when BasicLdapServer actually flips.
        /// </summary>
        public bool UseBasicLdapConnection
        {
            get
            {
                return (settings.LdapConfiguration != null && settings.LdapConfiguration.BasicLdapServer);
            }
            set
            {
                if (!value)
                {
                    if (settings.LdapConfiguration != null)
                    {
                        if (settings.LdapConfiguration.BasicLdapServer)
                        {
                            settings.LdapConfiguration.BasicLdapServer = false;
                            FirePropertyChanged("UseBasicLdapConnection");
                        }
                    }
                    return;
                }

                if (settings.LdapConfiguration == null)
                {
                    settings.LdapConfiguration = new DirectoryService.LdapConfiguration();
                }
                if (!settings.LdapConfiguration.BasicLdapServer)
                {
                    settings.LdapConfiguration.BasicLdapServer = true;
                    FirePropertyChanged("UseBasicLdapConnection");
                }
            }
        }
#endregion

#region Authentication
        /// <summary>
        /// True whenever an Authentication object exists, whatever its contents. PrepareForEdit
        /// always creates one, so settings loaded through the static loaders report true, unless
        /// Settings is later replaced, and DirectoryPagedSearcher.Connect then binds with Username,
        /// Password and AuthenticationType.
        /// </summary>
        public bool UseAuthentication
        {
            get
            {
                return (settings.LdapConfiguration != null && settings.LdapConfiguration.Authentication != null);
            }
        }

        /// <summary>
        /// Falls back to AuthenticationTypes.None when any link in the chain, including the stored
        /// type value, is null; otherwise the conversion is left to AuthenticationTypeAsEnum.
        /// </summary>
        public AuthenticationTypes AuthenticationType
        {
            get
            {
                if (settings.LdapConfiguration == null ||
                    settings.LdapConfiguration.Authentication == null ||
                    settings.LdapConfiguration.Authentication.AuthenticationType == null)
                {
                    return AuthenticationTypes.None;
                }
                return settings.LdapConfiguration.Authentication.AuthenticationTypeAsEnum;
            }
        }

        /// <summary>
        /// Returns "" only when the configuration or its Authentication is missing; an existing
        /// Authentication's UserName is returned as stored.
        /// </summary>
        public string Username
        {
            get
            {
                return ((settings.LdapConfiguration == null ||
                         settings.LdapConfiguration.Authentication == null) ? "" : settings.LdapConfiguration.Authentication.UserName);
            }
        }

        /// <summary>
        /// Same fallback as Username, applied to the stored Password.
        /// </summary>
        public string Password
        {
            get
            {
                return ((settings.LdapConfiguration == null ||
                         settings.LdapConfiguration.Authentication == null) ? "" : settings.LdapConfiguration.Authentication.Password);
            }
        }
        #endregion

#region Search Range
        /// <summary>
        /// Each of the four mode flags is a radio-button style view of SearchRange. True selects
        /// that mode. False reassigns the current range, which reapplies that mode's flag and list
        /// settings but raises no events, because the cached value does not change.
        /// </summary>
        public bool IsSearchRangeSpecifyPathMode
        {
            get
            {
                return (SearchRange == LdapSearchRange.SpecifyPaths);
            }
            set 
            {
                SearchRange = (value ? LdapSearchRange.SpecifyPaths : SearchRange);
            }
        }

        public bool IsSearchRangeSpecifyDomainMode
        {
            get
            {
                return (SearchRange == LdapSearchRange.SpecifyDomains);
            }
            set
            {
                SearchRange = (value ? LdapSearchRange.SpecifyDomains : SearchRange);
            }
        }

        public bool IsSearchRangeCurrentDomainMode
        {
            get
            {
                return (SearchRange == LdapSearchRange.CurrentDomain);
            }
            set
            {
                SearchRange = (value ? LdapSearchRange.CurrentDomain : SearchRange);
            }
        }

        public bool IsSearchRangeDiscoverMode
        {
            get
            {
                return (SearchRange == LdapSearchRange.DiscoverAll);
            }
            set 
            {
                SearchRange = (value ? LdapSearchRange.DiscoverAll : SearchRange);
            }
        }

        /// <summary>
        /// Private bridge between the single UI mode and the underlying scope settings. Both
        /// accessors dereference LdapConfiguration.SearchDomains, and the setter also dereferences
        /// SearchForests, so they need the sections that FillNullFields creates.
        /// </summary>
        private LdapSearchRange SearchRange
        {
            get
            {
                // use cached range setting.
                if (searchRange == LdapSearchRange.Unknown)
                {
                    // Use settings to determine search range.
                    if (settings.LdapConfiguration.SearchDomains.IncludeTrusted)
                    {
                        // The mode is derived from SearchDomains only, checked in priority order:
                        // IncludeTrusted, then IncludeCurrentMachines, then a non-empty Include
                        // list, else paths. For example, IncludeTrusted false,
                        // IncludeCurrentMachines true and two Include entries give CurrentDomain,
                        // because the list is never reached.
                        searchRange = LdapSearchRange.DiscoverAll;
                    }
                    else if (settings.LdapConfiguration.SearchDomains.IncludeCurrentMachines)
                    {
                        searchRange = LdapSearchRange.CurrentDomain;
                    }
                    else if (settings.LdapConfiguration.SearchDomains.Include != null &&
                                settings.LdapConfiguration.SearchDomains.Include.Length > 0)
                    {
                        searchRange = LdapSearchRange.SpecifyDomains;
                    }
                    else
                    {
                        // The fallback also covers settings with nothing selected at all, such as
                        // freshly filled empty sections.
                        searchRange = LdapSearchRange.SpecifyPaths;
                    }
                }

                // Computed once. Later changes made directly to the settings object are not seen,
                // since nothing here sets the field back to Unknown.
                return searchRange;
            }
            set 
            {
                // Each mode rewrites the domain and forest flags. DiscoverAll sets all six and
                // clears both lists. CurrentDomain keeps only the current-machine and current-user
                // domain flags and clears both lists. SpecifyDomains clears every flag and the
                // paths but keeps the domain list. SpecifyPaths clears every flag and the domain
                // list but keeps the paths. Unknown matches no branch and changes nothing.
                if (value == LdapSearchRange.DiscoverAll)
                {
                    // Configure based on searching the entire network.
                    // Check all the checkboxes and empty the access lists.
                    settings.LdapConfiguration.SearchForests.IncludeCurrentMachines = true;
                    settings.LdapConfiguration.SearchForests.IncludeCurrentUsers = true;
                    settings.LdapConfiguration.SearchForests.IncludeTrusted = true;

                    settings.LdapConfiguration.SearchDomains.IncludeCurrentMachines = true;
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentUsers = true;
                    settings.LdapConfiguration.SearchDomains.IncludeTrusted = true;
                    settings.LdapConfiguration.SearchDomains.Include = new string[0];

                    settings.LdapConfiguration.SearchPaths = new string[0];
                }
                if (value == LdapSearchRange.CurrentDomain)
                {
                    // Configure based on searching the current user/computer accounts search root.
                    // Check appropriate boxes and empty the access lists.
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentMachines = true;
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentUsers = true;

                    settings.LdapConfiguration.SearchForests.IncludeCurrentMachines = false;
                    settings.LdapConfiguration.SearchForests.IncludeCurrentUsers = false;
                    settings.LdapConfiguration.SearchForests.IncludeTrusted = false;
                    settings.LdapConfiguration.SearchDomains.IncludeTrusted = false;
                    settings.LdapConfiguration.SearchDomains.Include = new string[0];

                    settings.LdapConfiguration.SearchPaths = new string[0];
                }
                if (value == LdapSearchRange.SpecifyDomains)
                {
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentMachines = false;
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentUsers = false;
                    settings.LdapConfiguration.SearchDomains.IncludeTrusted = false;

                    settings.LdapConfiguration.SearchForests.IncludeCurrentMachines = false;
                    settings.LdapConfiguration.SearchForests.IncludeCurrentUsers = false;
                    settings.LdapConfiguration.SearchForests.IncludeTrusted = false;

                    settings.LdapConfiguration.SearchPaths = new string[0];
                }
                if (value == LdapSearchRange.SpecifyPaths)
                {
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentMachines = false;
                    settings.LdapConfiguration.SearchDomains.IncludeCurrentUsers = false;
                    settings.LdapConfiguration.SearchDomains.IncludeTrusted = false;

                    settings.LdapConfiguration.SearchForests.IncludeCurrentMachines = false;
                    settings.LdapConfiguration.SearchForests.IncludeCurrentUsers = false;
                    settings.LdapConfiguration.SearchForests.IncludeTrusted = false;

                    settings.LdapConfiguration.SearchDomains.Include = new string[0];
                }

                // Compared against the cached field rather than the property, so a first
                // assignment while the field is still Unknown always counts as a change.
                // SearchPaths and SearchDomains are announced too, because the branches above may
                // have replaced those arrays.
                if (value != searchRange)
                {
                    this.searchRange = value;
                    FirePropertyChanged("SearchRange");
                    FirePropertyChanged("IsSearchRangeSpecifyPathMode");
                    FirePropertyChanged("IsSearchRangeSpecifyDomainMode");
                    FirePropertyChanged("IsSearchRangeCurrentDomainMode");
                    FirePropertyChanged("IsSearchRangeDiscoverMode");
                    FirePropertyChanged("SearchPaths");
                    FirePropertyChanged("SearchDomains");
                }
            }
        }

        /// <summary>
        /// Exposes the settings array itself. The setter compares references, so assigning a new
        /// array with identical contents still stores it and raises SearchPaths.
        /// </summary>
        public string[] SearchPaths
        {
            get
            {
                return settings.LdapConfiguration.SearchPaths;
            }
            set 
            {
                if (settings.LdapConfiguration.SearchPaths != value)
                {
                    settings.LdapConfiguration.SearchPaths = value;
                    FirePropertyChanged("SearchPaths");
                }
            }
        }

        /// <summary>
        /// Uses the same reference comparison as SearchPaths, applied to SearchDomains.Include.
        /// </summary>
        public string[] SearchDomains
        {
            get
            {
                return settings.LdapConfiguration.SearchDomains.Include;
            }
            set 
            {
                if (settings.LdapConfiguration.SearchDomains.Include != value)
                {
                    settings.LdapConfiguration.SearchDomains.Include = value;
                    FirePropertyChanged("SearchDomains");
                }
            }
        }

#endregion  // Search Range

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Copies the delegate to a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a null invocation.
        /// </summary>
        private void FirePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                var e = new System.ComponentModel.PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
