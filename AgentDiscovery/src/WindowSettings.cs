/*
 * Saves and restores the main window's left, top and height as one semicolon-separated,
 * invariant-culture line in per-user, per-assembly isolated storage. The constructor hooks
 * Closing, so saving happens by itself, but LoadWindowState has to be called by the owner before
 * the window is shown, because WindowStartupLocation only applies then. Any failure on either path
 * is logged and leaves the window as it is.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Keeps the main window's place and height between runs (user isolated storage). The state is
    /// saved when the window closes; the width is not kept because it follows the results grid.
    /// </summary>
    internal sealed class WindowSettings
    {
        private const string FileName = "WindowState.txt";
        private readonly Window window;

        public WindowSettings(Window window, GridWindow gridWindow)
        {
            this.window = window;
            this.window.Closing += (sender, e) => SaveWindowState();
        }

        public void LoadWindowState()
        {
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    if (!store.FileExists(FileName))
                    {
                        return;
                    }

                    string[] parts;
                    using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                    {
                        // Too few parts makes an index below throw, and a bad number makes Parse
                        // throw; both are caught below, so nothing is applied.
                        parts = reader.ReadToEnd().Split(';');
                    }

                    double left = double.Parse(parts[0], CultureInfo.InvariantCulture);
                    double top = double.Parse(parts[1], CultureInfo.InvariantCulture);
                    double height = double.Parse(parts[2], CultureInfo.InvariantCulture);
                    // A place off the current screens (e.g. a detached monitor) is not restored.
                    if (left < SystemParameters.VirtualScreenLeft || top < SystemParameters.VirtualScreenTop
                        || left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                        || top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
                    {
                        // For example, with a virtual screen at 0,0 sized 1920 by 1080, a saved
                        // left of 1900 is more than 1870, so the window keeps its default place.
                        return;
                    }

                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                    window.Left = left;
                    window.Top = top;
                    // A saved height of 100 with a MinHeight of 300 becomes 300.
                    window.Height = Math.Max(window.MinHeight, height);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[WindowSettings] (LoadWindowState) Window state not restored.");
            }
        }

        private void SaveWindowState()
        {
            // While the window is minimized or maximized, the file from the last save stays
            // unchanged.
            if (window.WindowState != WindowState.Normal)
            {
                return;
            }

            try
            {
                // FileMode.Create replaces any earlier content of the file.
                using (var store = IsolatedStorageFile.GetUserStoreForAssembly())
                using (var writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create, FileAccess.Write)))
                {
                    // Both this line and the parse in LoadWindowState use the invariant culture,
                    // so the decimal separator matches whatever the user's culture is.
                    writer.Write(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", window.Left, window.Top, window.Height));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[WindowSettings] (SaveWindowState) Window state not saved.");
            }
        }
    }
}
