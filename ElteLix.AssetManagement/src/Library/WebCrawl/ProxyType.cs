/*
 * Enumerates proxy kinds: none, HTTP, SOCKS5 or a custom one.
 */
namespace ElteLix.AssetManagement.Library.WebCrawl
{
    public enum ProxyType
    {
        None,
        Http,
        Socks5,
        Custom
    }
}
