/*
 * Implements IMessageBox on top of the WPF MessageBox and exports it through MEF, so code
 * importing IMessageBox receives this class.
 */
using System.ComponentModel.Composition;
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;

using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Resources;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Views
{
    [Export(typeof(IMessageBox))]
    public class StandardMessageBox : IMessageBox
    {
        public MessageBoxResult ShowMessage(string message, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            // The branded application title becomes the caption and the main window the owner, and
            // the user's choice comes back as the result.
            return MessageBox.Show(Application.Current.MainWindow, message, BrandingHelper.GetBrandedName(Strings.ApplicationTitle), button, image, defaultResult);
        }
    }
}
