/*
 * Disposable contract that sends an SNMP request to an agent endpoint under a named configuration
 * and exposes a ProcessResponse event.
 */
using System;
using System.Net;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public interface ISnmpMessageReceiver : IDisposable
    {
        event EventHandler<SnmpMessageReceiverEventArgs> ProcessResponse;

        void Send(ISnmpMessage request, IPEndPoint agent, string configurationName);
    }
}
