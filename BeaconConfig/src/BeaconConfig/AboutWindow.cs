/*
 * Native window class for the about panel, registered with the Objective-C runtime as AboutWindow
 * so a nib can create it. Both construction paths call Initialize. The nib loader fills the outlet
 * properties, and ReleaseDesignerOutlets tears them down.
 */
using System;
using AppKit;
using Foundation;

namespace BeaconConfig
{
    [Register("AboutWindow")]
    public class AboutWindow : NSWindow
    {
        public AboutWindow(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// Used when the window is unarchived from a nib; the exported selector lets the native
        /// side find this constructor.
        /// </summary>
        [Export("initWithCoder:")]
        public AboutWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }

        #region UI Outlets

        [Outlet]
        NSTextField copyrightLabel { get; set; }

        [Outlet]
        NSTextField powerByLabel { get; set; }

        [Outlet]
        NSTextField registeredLabel { get; set; }

        [Outlet]
        NSTextField versionLabel { get; set; }

        [Outlet]
        AboutWindow window { get; set; }

        #endregion

        /// <summary>
        /// Disposes each outlet the nib connected and clears its property, so a repeated call finds
        /// nulls and does nothing.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (copyrightLabel != null)
            {
                copyrightLabel.Dispose();
                copyrightLabel = null;
            }
            if (registeredLabel != null)
            {
                registeredLabel.Dispose();
                registeredLabel = null;
            }
            if (versionLabel != null)
            {
                versionLabel.Dispose();
                versionLabel = null;
            }
            if (powerByLabel != null)
            {
                powerByLabel.Dispose();
                powerByLabel = null;
            }
            if (window != null)
            {
                window.Dispose();
                window = null;
            }
        }
    }
}
