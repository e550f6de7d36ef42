/*
 * Adds an extension that treats both a null OctetString and OctetString.Empty as empty.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    public static class SharpSnmpExtensions
    {
        public static bool IsNullOrEmpty(this OctetString o)
        {
            return o == null || o == OctetString.Empty;
        }
    }
}
