using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Contracts
{
    /// <summary>
    /// A WPF message box over the application's main window, captioned with the program's title.
    /// </summary>
    public class StandardMessageBox : IMessageBox
    {
        public MessageBoxResult ShowMessage(string message, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return MessageBox.Show(Application.Current.MainWindow, message, BrandingHelper.Title, button, image, defaultResult);
        }
    }
}
