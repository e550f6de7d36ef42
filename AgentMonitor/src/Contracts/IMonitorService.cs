/*
 * Declares a disposable contract for querying, starting, stopping and killing Windows services by
 * name, reporting admin rights, restarting by elevation, recording force-start diagnostics and
 * getting an agent status service proxy.
 */
using System;
using System.ServiceProcess;

using ElteLix.ManagedPrintServices.Client.Agent.Contracts;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts
{
    internal interface IMonitorService : IDisposable
    {
        ServiceControllerStatus GetServiceControllerStatus(string serviceName);
        bool IsUserAnAdmin { get; }
        int RestartMPSServiceByElevation();
        void RobustStartService(string serviceName);
        void RobustStopService(string serviceName);
        bool KillService(string serviceName);
        void MarkNeedForceStartWarning(string diagnosticsPath, string eventSourceName);
        void MarkForceStartError(string eventSourceName, string errorMessage);
        IAgentStatusService GetAgentStatusServiceProxy();
    }
}
