/*
 * Contract for a disposable SNMP scan. The caller starts it with discovery settings and later
 * cancels or finishes it, while discovered devices, progress, state changes and errors come back
 * through four events.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery {

	using System;
	using OperationErrorEventArgs = AssetManagement.Library.OperationErrorEventArgs;
	using OperationProgressEventArgs = AssetManagement.Library.OperationProgressEventArgs;
	using OperationStateChangeEventArgs = AssetManagement.Library.OperationStateChangeEventArgs;

	/// <summary>
	/// An SNMP scan of the discovery settings' ranges (SnmpAgent), as MainWindow drives it.
	/// </summary>
	public interface ISnmpAgent : IDisposable {
		void StartSnmpScan(Models.DiscoverySettings settings);
		void CancelSnmpScan();
		void FinishSnmpScan();

		event EventHandler<SnmpDeviceDiscoveredEventArgs> SnmpDeviceDiscovered;
		event EventHandler<OperationProgressEventArgs> OperationProgress;
		event EventHandler<OperationStateChangeEventArgs> OperationStateChanged;
		event EventHandler<OperationErrorEventArgs> OperationError;
	}
}
