using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Collections.Specialized;

namespace ElteLix.Library
{
    /// <summary>
    /// Class for remoting tasks.
    /// Easy calls of remoting methods.
    /// </summary>
    public sealed class RemotingHelper
    {
        /// <summary>
        /// Remoting is configured.
        /// </summary>
        private static bool configured;
        
        /// <summary>
        /// The <see cref="RemotingHelper"/> was initialized?
        /// </summary>
        private static bool isInitialized;
        
        /// <summary>
        /// Hashtable of well known types to instantiate.
        /// </summary>
        private static IDictionary wellKnownTypes = null;
        
        /// <summary>
        /// The name of the channel.
        /// </summary>
        private const string ChannelName = "[RemotingHelper.ConfigureRemoting] Channel";
        
        /// <summary>
        /// The configuration file if the configuration file does not exist.
        /// </summary>
        private const string RemotingConfig =
@"<configuration>
  <system.runtime.remoting>
    <customErrors mode=""off"" />
    <application>
      <channels>
        <channel ref=""tcp"" port=""{0}"">
          <clientProviders>
            <formatter ref=""binary"" includeVersions=""false"" />
          </clientProviders>
          <serverProviders>
            <formatter ref=""binary"" includeVersions=""false"" typeFilterLevel=""Low"" />
          </serverProviders>
        </channel>
      </channels>
    </application>
  </system.runtime.remoting>
</configuration>";

        /// <summary>
        /// Private constructor.
        /// </summary>
        private RemotingHelper()
        {
        }

        /// <summary>
        /// Get a remote object of a given type.
        /// </summary>
        /// <param name="type">The type of the remote object returned.</param>
        /// <returns>The remote object.</returns>
        public static object GetObject(Type type)
        {
            object remotedObject;

            if (!TryGetObject(type, out remotedObject) || remotedObject == null)
            {
                throw new RemotingException(
                    string.Concat("[RemotingHelper.GetObject] Type '", type.Name, "' not found."));
            }

            return remotedObject;
        }

        /// <summary>
        /// Refresh the type cache with objects configured with remoting.
        /// Call this method after editing the remoting configuration.
        /// Gets called automatically by <see cref="TryGetObject"/>.
        /// </summary>
        public static void RefreshTypeCache()
        {
            Log.ReportDebug(2, "[RemotingHelper.RefreshTypeCache] Building type cache from configured remoting well known client types.");
            wellKnownTypes = new Hashtable();

            foreach (WellKnownClientTypeEntry wellKnownClientType in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
            {
                if (wellKnownClientType.ObjectType != null)
                {
                    wellKnownTypes.Add(wellKnownClientType.ObjectType, wellKnownClientType);
                }
                else
                {
                    Log.ReportWarning("[RemotingHelper.RefreshTypeCache] A configured type '{0}' could not be found. Please check spelling.", wellKnownClientType.TypeName);
                }
            }

            isInitialized = true;
        }

        /// <summary>
        /// Try to get a remote object of a given type.
        /// </summary>
        /// <param name="type">The type of the remote object returned.</param>
        /// <param name="remotedObject">The remote object.</param>
        /// <returns>True if a remote object was returned. False otherwise.</returns>
        public static bool TryGetObject(Type type, out object remotedObject)
        {
            remotedObject = null;

            // Make sure we have configured a client type cache.
            if (!isInitialized)
            {
                RefreshTypeCache();
            }

            // See if we can find the type in the type hashtable.
            WellKnownClientTypeEntry wellKnownClientType = (WellKnownClientTypeEntry)wellKnownTypes[type];

            if (wellKnownClientType == null)
            {
                return false;
            }
            else
            {
                // Found it!  Let's activate an instance.
                remotedObject = Activator.GetObject(
                    wellKnownClientType.ObjectType, wellKnownClientType.ObjectUrl);
                return true;
            }
        }

        /// <summary>
        /// Call this for clients to setup remoting.
        /// We'll setup remoting from either an
        /// application configuration file or
        /// via code calls if there is no app.config.
        /// </summary>
        /// <returns>Returns true if remoting was configured.</returns>
        public static bool ConfigureRemotingForClients()
        {
            return ConfigureRemoting(true, 0);
        }

        /// <summary>
        /// Call this for servers to setup remoting.
        /// We'll setup remoting from either an
        /// application configuration file or
        /// via code calls if there is no app.config.
        /// </summary>
        /// <param name="port">The port to use.</param>
        /// <returns>Returns true if remoting was configured.</returns>
        public static bool ConfigureRemotingForServers(int port)
        {
            return ConfigureRemoting(true, port);
        }

        /// <summary>
        /// Call this to enable remoting. We'll setup remoting from either an
        /// application configuration file or via code calls if there is
        /// no app.config.
        /// </summary>
        /// <param name="useAppConfigIfPresent">False if file should be ignored.</param>
        /// <param name="port">The port to use.</param>
        /// <returns>Returns true if remoting was configured.</returns>
        public static bool ConfigureRemoting(bool useAppConfigIfPresent, int port)
        {    
            if (!configured & useAppConfigIfPresent)
            {
                configured = ConfigureRemotingFromAppConfig();
            }

            if (!configured)
            {
                configured = ConfigureRemotingFromTempConfig(port);
            }

            if (!configured)
            {
                configured = ConfigureRemotingFromCode(port);
            }

            return configured;
        }

        /// <summary>
        /// Configure remoting using the applications configuration file.
        /// </summary>
        /// <returns>True if remoting was configured.</returns>
        private static bool ConfigureRemotingFromAppConfig()
        {
            bool remotingConfigured = false;
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

            if (File.Exists(configFile))
            {
                try
                {
                    System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                    document.Load(configFile);

                    if (document.SelectSingleNode("/configuration/system.runtime.remoting") != null)
                    {
                        Log.ReportDebug(2, "[RemotingHelper.ConfigureRemotingFromAppConfig] Configuring remoting from the file '{0}'.", configFile);
                        RemotingConfiguration.Configure(configFile, false);
                        remotingConfigured = true;
                    }
                }
                catch (System.Xml.XmlException xmlError)
                {
                    Log.ReportError("[RemotingHelper.ConfigureRemotingFromAppConfig] An exception occurred while configuring remoting from app.config. {0}", xmlError.Message);
                }
                catch (RemotingException remotingError)
                {
                    Log.ReportError("[RemotingHelper.ConfigureRemotingFromAppConfig] An exception occurred while configuring remoting from app.config. {0}", remotingError.Message);
                }
            }

            return remotingConfigured;
        }

        /// <summary>
        /// Configure a temporary remoting configuration file with the specified port and configure remoting from it.
        /// </summary>
        /// <param name="port">The port to use.</param>
        /// <returns>True if remoting was configured.</returns>
        private static bool ConfigureRemotingFromTempConfig(int port)
        {
            Log.ReportDebug(2, "[RemotingHelper.ConfigureRemotingFromTempConfig] Configuring default remoting on port '{0}'.", port);
            bool remotingConfigured = false;

            using (TempFile tempFile = new TempFile())
            {
                string tempFileName = tempFile.Create();

                try
                {
                    using (StreamWriter tempWriter = new StreamWriter(tempFileName))
                    {
                        tempWriter.Write(string.Format(CultureInfo.InvariantCulture, RemotingConfig, port));
                    }

                    Log.ReportDebug(2, "[RemotingHelper.ConfigureRemotingFromTempConfig] Configuring remoting from the temporary file '{0}'.", tempFileName);
                    RemotingConfiguration.Configure(tempFileName, false);
                    remotingConfigured = true;
                }
                catch (IOException ioError)
                {
                    Log.ReportError("[RemotingHelper.ConfigureRemotingFromTempConfig] An exception occurred while configuring remoting from the temporary config file. {0}", ioError.Message);
                }
                catch (RemotingException remotingError)
                {
                    Log.ReportError("[RemotingHelper.ConfigureRemotingFromTempConfig] An exception occurred while configuring remoting from the temporary config file. {0}", remotingError.Message);
                }
            }

            return remotingConfigured;
        }


        /// <summary>
        /// Configure remoting full on programatically.
        /// </summary>
        /// <param name="port">The port to use.</param>
        /// <returns>True if remoting was configured.</returns>
        private static bool ConfigureRemotingFromCode(int port)
        {
            Log.ReportDebug(2, "[RemotingHelper.ConfigureRemotingFromCode] Configuring default remoting on port '{0}'.", port);
            bool remotingConfigured = false;

            try
            {
                // Unregister our channel if it has already been registered.  This
                // enables this method to be called multiple times.
                IChannel channelToRemove = ChannelServices.GetChannel(ChannelName);

                if (channelToRemove != null)
                {
                    ChannelServices.UnregisterChannel(channelToRemove);
                }

                // Setup client channel providers.
                ListDictionary formatterProperties = new ListDictionary();
                formatterProperties.Add("includeVersions", false);
                // Client providers: Binary
                BinaryClientFormatterSinkProvider binaryClientProvider =
                    new BinaryClientFormatterSinkProvider(formatterProperties, null);

                // Setup server channel providers.
                formatterProperties.Add("typeFilterLevel", "Low");
                BinaryServerFormatterSinkProvider binaryServerProvider =
                    new BinaryServerFormatterSinkProvider(formatterProperties, null);

                // Setup channel properties.
                formatterProperties.Clear();
                formatterProperties.Add("name", ChannelName);
                formatterProperties.Add("port", port);

                // Setup the channel.
                TcpChannel tcpChannel =
                    new TcpChannel(formatterProperties, binaryClientProvider, binaryServerProvider);

                // Register our channel.
                ChannelServices.RegisterChannel(tcpChannel, false);
                remotingConfigured = true;
            }
            catch (RemotingException remotingError)
            {
                Log.ReportError("[RemotingHelper.ConfigureRemotingFromCode] An exception occurred while configuring remoting programmatically. {0}", remotingError.Message);
            }

            return remotingConfigured;
        }
    }
}
