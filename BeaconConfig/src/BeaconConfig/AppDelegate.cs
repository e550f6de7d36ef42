/*
 * Application delegate that gates startup on write access to the install path, opens the main
 * window, and routes app-menu actions and quit requests to MainWindowController.
 * DidFinishLaunching runs CheckPrivileges first; when that relaunches elevated it returns false
 * and no window is created. The controller field stays null until launch completes, so the
 * terminate check, menu validation and menu handlers test it before delegating. The about panel is
 * loaded lazily from its nib into this delegate's exported outlets and refilled each time it is
 * shown.
 */
using System;
using AppKit;
using Foundation;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Registration;
using Directory = System.IO.Directory;
using File = System.IO.File;

namespace BeaconConfig
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        MainWindowController mainWindowController;

        public AppDelegate()
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            if (!CheckPrivileges())
                return;

            mainWindowController = new MainWindowController();
            mainWindowController.Window.MakeKeyAndOrderFront(this);

            // Closing the main window also closes the about panel if it was ever loaded, so the
            // app terminates once the last window is gone.
            mainWindowController.Window.WillClose += (e, x) =>
            {
                if (Window != null) Window.Close();
            };
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return true;
        }

        public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        {
            // No controller means launch stopped before the window existed, so quitting proceeds
            // without consulting it.
            if  (mainWindowController == null)  return NSApplicationTerminateReply.Now;

            // The controller decides whether its window may close, and a false answer cancels the
            // quit.
            if (!mainWindowController.WindowCanClose()) return NSApplicationTerminateReply.Cancel;

            return NSApplicationTerminateReply.Now;
        }

        // If this is not the admin user then re-launch with elevated privileges.
        bool CheckPrivileges()
        {
            try
            {
                // Probes write access by creating and deleting an empty file; missing rights
                // surface as UnauthorizedAccessException.
                var writeUrl = KeyValueStorage.BaseInstallPath + "/.tmp";
                if (!Directory.Exists(KeyValueStorage.BaseInstallPath))
                {
                    Directory.CreateDirectory(KeyValueStorage.BaseInstallPath);
                }
                using (File.Create(writeUrl)) { }
                File.Delete(writeUrl);
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("CheckPrivileges failed with UnauthorizedAccessException.");
                // Passing -disableElevation on the command line skips the relaunch and continues
                // unprivileged to the main UI.
                if ((Environment.CommandLine ?? "").Contains("-disableElevation"))
                {
                    Console.Error.WriteLine("Elevation disabled by debugging.");
                }
                else
                {
                    const Security.AuthorizationFlags auth = Security.AuthorizationFlags.Defaults;
                    using (var authRef = Security.Authorization.Create(auth))
                    {
                        // Launches this same executable with administrator rights, then shuts down
                        // logging and terminates this instance; returning false keeps
                        // DidFinishLaunching from building a window.
                        authRef.ExecuteWithPrivileges(NSBundle.MainBundle.ExecutablePath, auth, null);
                        LoggingHelper.ShutdownLogging();
                        NSApplication.SharedApplication?.Terminate(this);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged and ignored, and startup continues as if access were
                // granted.
                Console.Error.WriteLine("CheckPrivileges unknown exception: " + e.Message);
                Console.Error.WriteLine("Continue to main UI.");
            }

            return true;
        }

        private void UpdateBranding()
        {
            CopyrightLabel.StringValue = MacBranding.CopyrightText;
            PowerByLabel.StringValue = MacBranding.PoweredByText;
        }

        [Export("validateMenuItem:")]
		public bool ValidateMenuItem (NSMenuItem menuItem)
		{
			// Menu items stay disabled until the main window controller exists, then the
			// controller decides.
			return mainWindowController != null && mainWindowController.ValidateMenuItem(menuItem);
		}

        #region UI Outlets

        /// <summary>
        /// The exported names match the about nib's outlet connections, so these are null until
        /// showAboutWindow loads it.
        /// </summary>
        [Export("window")]
        public AboutWindow Window { get; set; }

        [Export("registeredLabel")]
        public NSTextField RegisteredLabel { get; set; }

        [Export("versionLabel")]
        public NSTextField VersionLabel { get; set; }

        [Export("copyrightLabel")]
        public NSTextField CopyrightLabel { get; set; }

        [Export("powerByLabel")]
        public NSTextField PowerByLabel { get; set; }

        #endregion

        #region App Menu Handlers

        [Action("loadDeploymentFile:")]
        void loadDeploymentFile(NSObject sender)
        {
            if (mainWindowController != null)
            {
                mainWindowController.LoadDeploymentFile();
            }
        }

        [Action("saveDeploymentFile:")]
        void saveDeploymentFile(NSObject sender)
        {
            if (mainWindowController != null)
            {
                mainWindowController.SaveDeploymentFile();
            }
        }

        [Action("showAboutWindow:")]
        void showAboutWindow(NSObject sender)
        {
            if (Window == null)
            {
                // Loading the nib with this delegate as owner fills Window and the label outlets
                // declared above.
                NSBundle.LoadNib("AboutWindow", this);
                // Keeping the window alive after it closes lets later calls reuse it instead of
                // reloading the nib.
                Window.ReleasedWhenClosed = false;
                Window.Center();
            }

            CopyrightLabel.StringValue = (NSString)NSBundle.MainBundle.InfoDictionary["NSHumanReadableCopyright"];
            VersionLabel.StringValue = String.Format("Version: {0}", NSBundle.MainBundle.InfoDictionary["CFBundleVersion"]);
            AgentRegistration reg = AgentRegistration.GetDefaultAgentRegistration();

            // A registration without a customer key shows as not registered.
            string registerLabel = (reg.CustomerKey == null) ? "<not registered>" : reg.CustomerKey.DisplayName;
            RegisteredLabel.StringValue = "Registered to: " + registerLabel;

            UpdateBranding();

            Window.MakeKeyAndOrderFront(this);
        } 

        #endregion

        void ReleaseDesignerOutlets()
        {
        }
    }
}
