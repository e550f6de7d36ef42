using System.Collections.Generic;
using System.Threading.Tasks;
using ElteLix.AssetManagement.Library.TaskFramework;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using Task = System.Threading.Tasks.Task;

namespace ElteLix.ManagedPrintServices.Client.Agent;

/// <summary>
/// This interface defines the calls into the Evritro Agent
/// </summary>
public interface IAgentService : IAgentStatusHostApplication
{
    /// <summary>
    /// Returns the agent configuration
    /// </summary>
    IAgentConfiguration Configuration { get; }

    /// <summary>
    /// Returns the offline device processor
    /// </summary>
    IOfflineDeviceProcessor OfflineDeviceProcessor { get; }

    /// <summary>
    /// Returns the agent registration
    /// </summary>
    AgentRegistration Registration { get; }

    /// <summary>
    /// Returns the channel manager
    /// </summary>
    ChannelManager<IMetersAndAlertsService> ChannelManager { get; }

    /// <summary>
    /// Returns the path of the cached job configuration folder
    /// </summary>
    string CachedConfigurationFolder { get; }

    /// <summary>
    /// Updates the external tasks
    /// </summary>
    void UpdateExternalTasks(IEnumerable<ElteLix.AssetManagement.Library.TaskFramework.Task> tasks);

    /// <summary>
    /// Starts the agent update
    /// </summary>
    /// <param name="updateProcessingConfiguration">The update configuration</param>
    void StartAgentUpdate(object updateProcessingConfiguration);

    /// <summary>
    /// Reports the operation status
    /// </summary>
    /// <param name="update">The operation status to report.</param>
    /// <param name="noThrow">true if the method should catch any exception and not throw anything back to the caller.</param>
    void ReportOperationStatus(OperationStatusUpdate update, bool noThrow = false);
}
