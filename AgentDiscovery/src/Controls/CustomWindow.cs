/*
 * A borderless WPF window base that supplies its own drag and close behaviour through routed
 * commands and recolours a templated edge border when the window gains or loses activation. The
 * constructor binds both commands. Once the native handle exists, the window looks up the template
 * border and hooks the Win32 message loop to watch activation changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls
{
    public class CustomWindow : Window
    {
        private Border edgeBorder;

        public CustomWindow()
        {
            CommandBindings.Add(new CommandBinding(WindowCommands.DragWindow, (_, e) =>
            {
                // Drag only when the left button is down, because DragMove throws otherwise.
                // Presses that originate on a TextBlock do not start a drag.
                if (e.Parameter is MouseButtonEventArgs mouseEvent
                    && mouseEvent.LeftButton == MouseButtonState.Pressed
                    && mouseEvent.Source is not TextBlock)
                {
                    this.DragMove();
                }
            }));
            CommandBindings.Add(new CommandBinding(WindowCommands.CloseWindow, (_, _) => Close()));

            SourceInitialized += CustomWindow_SourceInitialized;
        }

        private void CustomWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The handler unsubscribes itself so the border lookup and hook registration happen
            // once per window.
            SourceInitialized -= CustomWindow_SourceInitialized;

            // This is null if there is no template or it has no element named edgeBorder, and
            // HandleMessages then does nothing.
            edgeBorder = (this.Template?.FindName("edgeBorder", this) as Border);

            var source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(HandleMessages);
        }

        private IntPtr HandleMessages(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_NCACTIVATE = 0x0086;

            if (msg == WM_NCACTIVATE && edgeBorder != null)
            {
                // For WM_NCACTIVATE, wParam is nonzero when the window becomes active. Only 1
                // counts here and selects white, anything else selects gray.
                var isActive = wParam.ToInt32() == 1;
                edgeBorder.BorderBrush = isActive ? Brushes.White : Brushes.Gray;
            }

            // Zero is returned without setting handled, so WPF and the default window procedure
            // still process every message.
            return IntPtr.Zero;
        }
    }
}
