namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector;

/// <summary>
/// Interface to start and stop the cloud connector
/// </summary>
public interface ICloudConnector
{
    /// <summary>
    /// Starts the connection between this agent and the cloud.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the cloud connection started by Start.
    /// </summary>
    void Stop();
}
