/*
 * Unknown equals zero, so the enum's default value is Unknown.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public enum DeviceMonitorOutcome
    {
        Unknown = 0,
        Confirmed = 1,
        Suspicious = 2,
        Replaced = 3
    }
}
