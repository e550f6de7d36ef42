/*
 * Declares a one-method contract that supplies a System.Net WebProxy.
 */
using System.Net;

namespace ElteLix.PrintAgent.Communication
{
    public interface IWebProxyProvider
    {
        WebProxy GetWebProxy();
    }
}
