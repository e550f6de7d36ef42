/*
 * Carries one on-demand scan request: an operation id and address ranges.
 */
using System;

namespace ElteLix.ManagedPrintServices.Client.Agent.CloudConnector;


public class DeviceScanRequest
{
    public Guid OperationId { get; set; }
    public string[] ScanRanges { get; set; }
}
