namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector;

/// <summary>
/// Interface for methods accessible from the cloud
/// </summary>
public interface IClientSiteService
{
    /// <summary>
    /// heartbeat ping
    /// </summary>
    /// <param name="message">ping message</param>
    string Ping(string message);

    /// <summary>
    /// Scan request
    /// </summary>
    /// <param name="deviceScanRequest">device scan request</param>
    void ScanDevices(DeviceScanRequest deviceScanRequest);
}
