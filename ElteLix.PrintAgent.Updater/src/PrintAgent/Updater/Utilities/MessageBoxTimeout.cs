/*
 * Shows a message box through the native MessageBoxTimeout export, which dismisses the box after
 * the given milliseconds, and returns the result as a DialogResult. Both overloads end in the
 * style-based one. If the export or its library is missing, that overload returns
 * DialogResultTimedOut.
 */
using System;
using System.Windows.Forms;

namespace ElteLix.PrintAgent.Updater.Utilities
{
    public static class MessageBoxTimeout
    {
        public const int DefaultMessageBoxTimeout = 20 * 1000;     // 20s
        /// <summary>
        /// Returned when user32 or its MessageBoxTimeout export is missing, so callers treat it as a timeout.
        /// </summary>
        public const DialogResult DialogResultTimedOut = (DialogResult)0x7D00;     // 32000

        public static DialogResult Show(IWin32Window parent, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon, int timeoutInMilliseconds = DefaultMessageBoxTimeout)
        {
            var hwnd = (parent != null) ? parent.Handle : System.IntPtr.Zero;

            // Button and icon values sit in separate bits, so adding them combines them: YesNo (4)
            // plus Question (0x20) gives 0x24.
            var style = (int)buttons + (int)icon;
            return Show(parent, text, title, style, timeoutInMilliseconds);
        }

        public static DialogResult Show(IWin32Window parent, string text, string title, int style, int timeoutInMilliseconds = DefaultMessageBoxTimeout)
        {
            var hwnd = (parent != null) ? parent.Handle : System.IntPtr.Zero;

            try
            {
                // A null parent passes IntPtr.Zero, so the box has no owner window, and a null
                // title becomes an empty string.
                var result = NativeMethods.MessageBoxTimeout(hwnd, text, title ?? "", style, 0, timeoutInMilliseconds);
                return (DialogResult)result;
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                return DialogResultTimedOut;
            }
        }
    }
}
