/*
 * Holds the host, request URI, remote endpoint and basic credentials of one IPP call.
 */
using System;
using System.Net;

namespace ElteLix.IppCore
{
    public class CallContext
    {
        public string Host { get; set; }
        public Uri RequestUri { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
        public NetworkCredential BasicCredential { get; set; }
    }
}
