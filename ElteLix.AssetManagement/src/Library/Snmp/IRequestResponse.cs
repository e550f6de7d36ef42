/*
 * Contract for exchanging one SNMP message for a response, given a timeout, an endpoint, a socket
 * and a protocol configuration.
 */
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface IRequestResponse
    {
        ISnmpMessage GetResponse(ISnmpMessage message, int timeout, IPEndPoint endpoint, Socket socket, ISnmpProtocolConfiguration config);
    }
}
