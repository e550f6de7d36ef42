using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ElteLix.AssetManagement.Library.Instrumentation;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public static partial class Messenger
    {
        /// <summary>
        /// SNMP GET with a protocol configuration (v1 community or v3 user). For v3 without
        /// discovery data the engine is discovered first.
        /// </summary>
        public static IList<Variable> Get(IPEndPoint endpoint, ReportMessage discoveryData, ISnmpProtocolConfiguration snmpProtocolConfiguration, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            if (snmpProtocolConfiguration.V3SnmpProtocolConfiguration != null && discoveryData == null)
            {
                discoveryData = Discover(endpoint, timeout, snmpProtocolConfiguration);
            }
            return Get(snmpProtocolConfiguration, (ep, discovery, vars) => snmpProtocolConfiguration.CreateGetRequestMessage(ep, discovery, vars),
                       endpoint, discoveryData, variables, timeout, retryCount, instrumentation).Variables;
        }

        /// <summary>
        /// SNMP GET-NEXT with a protocol configuration; see Get.
        /// </summary>
        public static IList<Variable> GetNext(IPEndPoint endpoint, ReportMessage discoveryData, ISnmpProtocolConfiguration snmpProtocolConfiguration, IList<Variable> variables, int timeout, int retryCount, IInstrumentation instrumentation)
        {
            if (snmpProtocolConfiguration.V3SnmpProtocolConfiguration != null && discoveryData == null)
            {
                discoveryData = Discover(endpoint, timeout, snmpProtocolConfiguration);
            }
            return Get(snmpProtocolConfiguration, (ep, discovery, vars) => snmpProtocolConfiguration.CreateGetNextRequestMessage(ep, discovery, vars),
                       endpoint, discoveryData, variables, timeout, retryCount, instrumentation).Variables;
        }

        /// <summary>
        /// One v1/v2c GET attempt without instrumentation.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            return Get(version, endpoint, community, variables, timeout, 1, null);
        }
    }

    /// <summary>
    /// Sends one message on the given socket and waits for the reply with the same message id.
    /// </summary>
    public class DefaultRequestResponse : IRequestResponse
    {
        public ISnmpMessage GetResponse(ISnmpMessage message, int timeout, IPEndPoint endpoint, Socket socket, ISnmpProtocolConfiguration config)
        {
            return message.GetResponse(timeout, endpoint, socket);
        }
    }
}
