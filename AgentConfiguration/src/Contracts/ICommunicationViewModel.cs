/*
 * Declares the communication settings view model: change notification, RegisterEvent handling
 * through Caliburn.Micro, guards for pinging and testing the server, an unsaved-changes flag,
 * service restart and UI reset.
 */
using System.Security;
using System.Windows;
using System.ComponentModel;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events;
using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Validation;
using System.ComponentModel.DataAnnotations;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts
{
	internal interface ICommunicationViewModel : INotifyPropertyChanged, IHandle<RegisterEvent>
	{
		bool InInitialSetup { set; }
		bool CanPingServer();
		bool CanTestServer { get; }
		bool HasUnsavedSettings { get; }
		void RestartMPSService();
		void ResetUI();
	}
}
