using System.Net;

namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// Provide a web proxy object.
    /// </summary>
    public interface IWebProxyProvider
    {
        /// <summary>
        /// Get a web proxy object to use for outbound requests.
        /// </summary>
        WebProxy GetWebProxy();
    }
}
