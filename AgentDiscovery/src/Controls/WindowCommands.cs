/*
 * Two routed commands, CloseWindow and DragWindow, owned by CustomWindow, whose constructor binds
 * them to Close and DragMove.
 */
using System.Windows.Input;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls
{
    public class WindowCommands
    {
        public static RoutedCommand CloseWindow = new RoutedCommand("CloseWindow", typeof(CustomWindow));
        public static RoutedCommand DragWindow = new RoutedCommand("DragWindow", typeof(CustomWindow));
    }
}
