/*
 * Enumerates online states: unknown, online, offline and faulted.
 */
namespace ElteLix.AssetManagement.Snmp
{
    public enum OnlineState { Unknown, Online, Offline, Faulted }
}
