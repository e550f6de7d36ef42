/*
 * Holds fixed values shared by the monitor helpers, such as the configuration executable's file
 * name that Utils looks for.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper
{
    class Constants
    {
        public const string CheckService = "/check";
        public const string CheckServiceSourceName = "AgentMonitorCheck";
        public const string ConfigurationUI_Name = "AgentConfiguration.exe";
        public const int RetryCount = 2;
        public const int ServiceOpertionTimeoutInMins = 1;
    }
}
