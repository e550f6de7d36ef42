/*
 * Abstracts showing a message box and reading which button was chosen.
 */
using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts
{
	internal interface IMessageBox
	{
		MessageBoxResult ShowMessage(string message, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult);
	}
}
