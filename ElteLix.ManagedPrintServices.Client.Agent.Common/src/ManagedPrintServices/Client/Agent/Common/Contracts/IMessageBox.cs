using System.Windows;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Contracts
{
    /// <summary>
    /// Shows a message box (injected into view-models so they can be tested without a window).
    /// </summary>
    public interface IMessageBox
    {
        MessageBoxResult ShowMessage(string message, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult);
    }
}
