/*
 * Exposes whether a service restart is running and starts one, with change notification.
 */
using System.Security;
using System.Windows;
using System.ComponentModel;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts
{
	internal interface IRestartServiceViewModel : INotifyPropertyChanged
	{
		bool IsRestartingMPSService { get; }
		void StartRestartMPSService();
	}
}
