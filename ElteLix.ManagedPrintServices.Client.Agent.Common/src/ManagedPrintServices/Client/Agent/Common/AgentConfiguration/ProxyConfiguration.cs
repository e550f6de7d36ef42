using System;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using ElteLix.AssetManagement.Library.Security;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration
{
    public enum ProxyType
    {
        /// <summary>Direct connection.</summary>
        None,

        /// <summary>The configured proxy, installed as the process default web proxy (<see cref="ProxyConfiguration.ConfigureCustomWebProxy"/>).</summary>
        CustomWebProxy,

        /// <summary>The configured proxy, handed to each client that builds its own connection.</summary>
        CustomisedProxy,
    }

    /// <summary>
    /// The proxy section of the communication settings. The password is kept encrypted in the file.
    /// </summary>
    [DataContract(Namespace = AgentConfiguration.ConfigurationNamespace)]
    public sealed class ProxyConfiguration
    {
        [DataMember]
        public ProxyType ProxyType { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public int? ServerPort { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember(Name = "Password")]
        private string encryptedPassword;

        public string Password
        {
            get => string.IsNullOrEmpty(this.encryptedPassword) ? this.encryptedPassword : AesCryptor.DecryptToString(this.encryptedPassword, KeyGenerator.SharedKeyGenerator());
            set => this.encryptedPassword = string.IsNullOrEmpty(value) ? value : AesCryptor.EncryptToString(value, KeyGenerator.SharedKeyGenerator());
        }

        /// <summary>
        /// The host of a proxy address that may have been typed with a scheme, path or port
        /// ("http://proxy:8080/" gives "proxy").
        /// </summary>
        public static string GetUriSafeHost(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return address;
            }

            string candidate = address.Contains("://") ? address : "http://" + address;
            return Uri.TryCreate(candidate, UriKind.Absolute, out Uri uri) ? uri.Host : address;
        }

        /// <summary>
        /// Takes over the values edited in a <see cref="ProxySetting"/>.
        /// </summary>
        public void UpdateSetting(ProxySetting setting)
        {
            this.ProxyType = setting.HasProxy ? ProxyType.CustomWebProxy : ProxyType.None;
            this.ServerAddress = setting.HasProxy ? setting.ProxyServer : null;
            this.ServerPort = setting.HasProxy ? setting.ProxyPort : null;
            this.Username = setting.HasProxy && setting.HasProxyAuthentication ? setting.ProxyUsername : null;
            this.Password = setting.HasProxy && setting.HasProxyAuthentication ? setting.ProxyPassword : null;
        }

        /// <summary>
        /// Makes the configured proxy the default web proxy of the process.
        /// </summary>
        public void ConfigureCustomWebProxy()
        {
            var proxy = new WebProxy(GetUriSafeHost(this.ServerAddress), this.ServerPort ?? 8080);
            if (!string.IsNullOrEmpty(this.Username))
            {
                proxy.Credentials = new NetworkCredential(this.Username, this.Password);
            }

            WebRequest.DefaultWebProxy = proxy;
        }
    }

    /// <summary>
    /// The proxy values as the configuration program edits them. <see cref="Flush"/> writes them
    /// into the configuration it was made from (saving it is the caller's job).
    /// </summary>
    public sealed class ProxySetting
    {
        private readonly IAgentConfiguration configuration;

        public ProxySetting()
        {
        }

        public ProxySetting(IAgentConfiguration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            var proxy = configuration.Communication.Proxy;
            this.HasProxy = proxy.ProxyType != ProxyType.None;
            this.ProxyServer = proxy.ServerAddress;
            this.ProxyPort = proxy.ServerPort;
            this.HasProxyAuthentication = !string.IsNullOrEmpty(proxy.Username);
            this.ProxyUsername = proxy.Username;
            this.ProxyPassword = proxy.Password;
        }

        public bool HasProxy { get; set; }

        public string ProxyServer { get; set; }

        public int? ProxyPort { get; set; }

        public bool HasProxyAuthentication { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPassword { get; set; }

        public void Flush()
        {
            this.configuration?.Communication.Proxy.UpdateSetting(this);
        }
    }
}
