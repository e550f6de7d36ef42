/*
 * Defines three enums. Each starts at Unknown = 0, so a default value reads as Unknown, and later
 * members are numbered consecutively.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public enum DestinationType
    {
        Unknown = 0,
        Network,
        Local,
        Fax,
        File,
        Ignore
    }

    public enum DeviceMonitorOutcome
    {
        Unknown = 0,
        Confirmed,
        Suspicious,
        Replaced
    }

    public enum LocalPortType
    {
        Unknown = 0,
        USB,
        Parallel,
        Serial
    }
}
