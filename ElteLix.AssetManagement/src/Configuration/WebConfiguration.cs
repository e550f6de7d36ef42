/*
 * Holds web (HTTP) settings at their defaults: port 80, timeout 2000 and 3 retries. Only
 * subclasses can change them, through the protected setters.
 */
namespace ElteLix.AssetManagement.Configuration
{
    /// <summary>
    /// Immutable class for storing Web (HTTP) settings of an asset profile.
    /// </summary>
    public class WebConfiguration : IWebConfiguration
    {
        /// <summary>
        /// DefaultDefaultPort is the default for the DefaultPort property, hence the doubled
        /// prefix.
        /// </summary>
        public const int DefaultDefaultPort = 80;
        public const int DefaultRequestTimeout = 2000;
        public const int DefaultRequestRetries = 3;

        public WebConfiguration()
        {
            DefaultPort = DefaultDefaultPort;
            RequestTimeout = DefaultRequestTimeout;
            RequestRetries = DefaultRequestRetries;
        }
        
        public int DefaultPort { get; protected set; }

        public int RequestTimeout { get; protected set; }

        public int RequestRetries { get; protected set; }
    }
}
