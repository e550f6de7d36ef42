// This file is used by the UI Designer and NSCreatedFromSuperview option, consider not deleting it.
using System;

using AppKit;

using Foundation;

namespace BeaconConfig
{
    [Register("MainWindow")]
    public partial class MainWindow : NSWindow
    {
        #region Constructors
        /// <summary>
        /// The runtime calls this constructor when wrapping an existing native window.
        /// </summary>
        public MainWindow(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        /// <summary>
        /// Used when the window is loaded from the interface designer file.
        /// </summary>
        [Export("initWithCoder:")]
        public MainWindow(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        void Initialize()
        {
        }
        #endregion
    }
}
