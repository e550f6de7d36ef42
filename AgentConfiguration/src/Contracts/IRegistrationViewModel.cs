/*
 * Exposes registration state and customer name, with change notification for binding.
 */
using System.Windows;
using System.ComponentModel;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts
{
	internal interface IRegistrationViewModel : INotifyPropertyChanged
	{
		bool IsRegistered { get; }
		string CustomerName { get; }
	}
}
