/*
 * Holds the agent's settings as one lazily created, process-wide object. Product paths come from
 * the install record at construction; the communication, service and logging sections live in a
 * private store that is read from and written to an XML file in the application data folder. The
 * first read of Instance builds the object and loads the file. Each later reload replaces the
 * whole store, so section objects fetched before it are no longer the live ones. Loading and
 * saving share one lock, and a missing or unreadable file leaves the current sections in place.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration
{
    /// <summary>
    /// The agent's settings: product paths (from the install record), communication with the server,
    /// the agent service and logging. Saved as <c>AgentConfiguration.xml</c> in the product's
    /// application data folder.
    /// </summary>
    public interface IAgentConfiguration
    {
        ProductSettings Product { get; }

        CommunicationConfiguration Communication { get; }

        AgentServiceConfiguration AgentService { get; }

        LoggingConfiguration Logging { get; }

        void SaveConfiguration();

        void LoadConfiguration();
    }

    public sealed class AgentConfiguration : IAgentConfiguration
    {
        private const string ConfigurationFileName = "AgentConfiguration.xml";

        /// <summary>
        /// A Lazy built from a factory is thread-safe by default, so concurrent first reads of
        /// Instance construct and load the object only once.
        /// </summary>
        private static readonly Lazy<AgentConfiguration> instance = new Lazy<AgentConfiguration>(() =>
        {
            var configuration = new AgentConfiguration();
            configuration.Load();
            return configuration;
        });

        private readonly object lockObj = new object();

        /// <summary>
        /// Private so Instance is the only way in; Store starts with defaults, and these remain if
        /// no file is found.
        /// </summary>
        private AgentConfiguration()
        {
            // The install record is read here, before any Load, because ConfigurationFile is built
            // from its ApplicationDataPath.
            this.Product = new ProductSettings(true);
            this.Store = new ConfigurationStore();
        }

        /// <summary>
        /// The process-wide configuration, loaded on first use.
        /// </summary>
        public static IAgentConfiguration Instance => instance.Value;

        /// <summary>
        /// Reloads the process-wide configuration from its file.
        /// </summary>
        public static void LoadConfiguration()
        {
            // On the very first call this builds the instance, which already loads the file, and
            // then loads the file a second time.
            Instance.LoadConfiguration();
        }

        public ProductSettings Product { get; }

        /// <summary>
        /// Read through Store on each access, so it returns the section from the latest successful
        /// load.
        /// </summary>
        public CommunicationConfiguration Communication => this.Store.Communication;

        public AgentServiceConfiguration AgentService => this.Store.AgentService;

        public LoggingConfiguration Logging => this.Store.Logging;

        private ConfigurationStore Store { get; set; }

        /// <summary>
        /// A null ApplicationDataPath falls back to the working directory, giving
        /// .\AgentConfiguration.xml; with C:\Data it gives C:\Data\AgentConfiguration.xml.
        /// </summary>
        private string ConfigurationFile => Path.Combine(this.Product.ApplicationDataPath ?? ".", ConfigurationFileName);

        /// <summary>
        /// Implemented explicitly because the class already has a static method with the same name
        /// and signature.
        /// </summary>
        void IAgentConfiguration.LoadConfiguration()
        {
            this.Load();
        }

        public void SaveConfiguration()
        {
            // Shares lockObj with Load, so a save never overlaps the replacement of Store.
            lock (this.lockObj)
            {
                Utility.SaveToFile(this.Store, this.ConfigurationFile, false);
            }
        }

        private void Load()
        {
            lock (this.lockObj)
            {
                try
                {
                    // With no file, the current store is kept; on the first load that is the set
                    // of defaults from the constructor.
                    if (File.Exists(this.ConfigurationFile))
                    {
                        // A new store is built instead of keeping the loaded one, so Store changes
                        // in a single assignment only after every section is non-null.
                        var store = Utility.LoadFromFile<ConfigurationStore>(this.ConfigurationFile, false);
                        // Sections missing from an older file keep their defaults.
                        this.Store = new ConfigurationStore
                        {
                            Communication = store.Communication ?? new CommunicationConfiguration(),
                            AgentService = store.AgentService ?? new AgentServiceConfiguration(),
                            Logging = store.Logging ?? new LoggingConfiguration(),
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a malformed file, is logged, and Store stays as it
                    // was.
                    Logger.LogError(ex, "[AgentConfiguration] (LoadConfiguration) Failed to load '{0}', using the current settings.", this.ConfigurationFile);
                }
            }
        }

        /// <summary>
        /// Name sets the root element to AgentConfiguration; Order fixes the sequence of the three
        /// sections in the file.
        /// </summary>
        [DataContract(Name = "AgentConfiguration", Namespace = ConfigurationNamespace)]
        private sealed class ConfigurationStore
        {
            [DataMember(Order = 1)]
            public CommunicationConfiguration Communication { get; set; } = new CommunicationConfiguration();

            [DataMember(Order = 2)]
            public AgentServiceConfiguration AgentService { get; set; } = new AgentServiceConfiguration();

            [DataMember(Order = 3)]
            public LoggingConfiguration Logging { get; set; } = new LoggingConfiguration();
        }

        /// <summary>
        /// Every section contract uses this namespace, so a file can be read back only if it was
        /// written under the same namespace.
        /// </summary>
        internal const string ConfigurationNamespace = "http://schemas.eltelix.example/ManagedPrintServices/Agent/Configuration";
    }

    /// <summary>
    /// Where and how the agent reaches the MPS server.
    /// </summary>
    [DataContract(Namespace = AgentConfiguration.ConfigurationNamespace)]
    public sealed class CommunicationConfiguration
    {
        /// <summary>
        /// Trailing slashes are trimmed when ServerAgentsUrl is derived, so a value ending in mps/
        /// gives mps/Agents.
        /// </summary>
        [DataMember]
        public string ServerUrl { get; set; }

        /// <summary>
        /// The agents API of the server: <see cref="ServerUrl"/> + "/Agents".
        /// </summary>
        public string ServerAgentsUrl => string.IsNullOrEmpty(this.ServerUrl) ? null : this.ServerUrl.TrimEnd('/') + "/Agents";

        [DataMember]
        public bool EnforceCertificateValidation { get; set; } = true;

        [DataMember]
        public ProxyConfiguration Proxy { get; set; } = new ProxyConfiguration();

        /// <summary>
        /// Runs after the object is read from the file; a file with no Proxy element would
        /// otherwise leave Proxy null for callers that use it without a check.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            this.Proxy = this.Proxy ?? new ProxyConfiguration();
        }
    }

    /// <summary>
    /// Settings of the agent service.
    /// </summary>
    [DataContract(Namespace = AgentConfiguration.ConfigurationNamespace)]
    public sealed class AgentServiceConfiguration
    {
        [DataMember]
        public bool DumpCollectedData { get; set; }

        [DataMember]
        public ServiceUpdateType UpdateType { get; set; } = ServiceUpdateType.Automatic;

        /// <summary>
        /// How often collected devices are flushed to the server while a long collection runs; zero disables it.
        /// </summary>
        [DataMember]
        public TimeSpan ProcessCollectedDataInterval { get; set; } = TimeSpan.FromMinutes(10);

        [DataMember]
        public TimeSpan DeviceStatusCacheCleanUpInterval { get; set; } = TimeSpan.FromHours(1);

        [DataMember]
        public TimeSpan DeviceStatusCacheExpireInterval { get; set; } = TimeSpan.FromHours(4);
    }

    /// <summary>
    /// Logging switches of the agent programs.
    /// </summary>
    [DataContract(Namespace = AgentConfiguration.ConfigurationNamespace)]
    public sealed class LoggingConfiguration
    {
        [DataMember]
        public bool UseFileLog { get; set; } = true;

        [DataMember]
        public bool UseTraceLog { get; set; }

        [DataMember]
        public bool IncludeVerbose { get; set; }

        /// <summary>
        /// The default of 32 applies when the section is created in code, for example when Load
        /// replaces a missing Logging section.
        /// </summary>
        [DataMember]
        public int MaxLogFileSizeInMb { get; set; } = 32;
    }

    /// <summary>
    /// Under data contract serialization these members are written by name, so renaming one makes
    /// saved values unreadable; their order sets the numbers 0 to 3.
    /// </summary>
    public enum ServiceUpdateType
    {
        Automatic,
        Manual,
        Off,
        ManualCheck,
    }
}
