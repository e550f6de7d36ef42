/*
 * Returns a new SnmpMessageReceiver on every call, behind the ISnmpMessageReceiverFactory
 * interface.
 */
using Lextm.SharpSnmpLib;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public class SnmpMessageReceiverFactory : ISnmpMessageReceiverFactory
    {
        public ISnmpMessageReceiver CreateMessageReceiver()
        {
            return new SnmpMessageReceiver();
        }
    }
}
