/*
 * Drives the agent's configuration window. It loads server and proxy settings from
 * LocalConfig.Current into the controls, writes edits back to that shared object as the user
 * types, and marks the form dirty so Save and Revert are enabled. A snapshot of the last saved
 * values lets Revert restore LocalConfig and reload the controls from it.
 * PopulateRegistrationState picks one of three registration states, and the single registration
 * button uses that state to register, load a deployment settings file, or check registration with
 * the server. Slow network, process and service work runs through BackgroundAction, which disables
 * the controls, runs the work on a worker task, then restores the controls and finishes on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Foundation;
using AppKit;
using Registration = ElteLix.PrintAgent.Registration;

using ElteLix.PrintAgent.Registration;

using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.PrintAgentConfiguration;
using PrintAgentConfiguration = ElteLix.PrintAgent.PrintAgentConfiguration;

namespace BeaconConfig
{
	/// <summary>
	/// The Register attribute exposes this class to the Objective-C runtime under this name, so the
	/// nib can create and connect it.
	/// </summary>
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		#region Constructors
		/// <summary>
		/// Used by the runtime when it wraps an existing native instance. Like the other
		/// constructors it ends in Initialize, so every creation path shares the same setup.
		/// </summary>
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		/// <summary>
		/// Used when the controller is unarchived from a nib.
		/// </summary>
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// Creates the controller from the nib named MainWindow.
		/// </summary>
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}

		/// <summary>
		/// Setup that must run on every construction path belongs here. Work that needs outlets
		/// belongs in AwakeFromNib, because outlets are not connected yet at this point.
		/// </summary>
		void Initialize()
		{
		}
		#endregion
		
		//strongly typed window accessor
		public new MainWindow Window {
			get {
				// Casts the inherited window, and throws InvalidCastException if the nib's window
				// is not a MainWindow.
				return (MainWindow)base.Window;
			}
		}

		#region Implementation
		/// <summary>
		/// Meaning of the registration button. Only PopulateRegistrationState sets it, and
		/// RegistrationAction reads it.
		/// </summary>
		enum RegistrationActionState
		{
			Register,
			SelectDeploymentFile,
			CheckRegistration
		}

		/// <summary>
		/// Schemes that ValidateUrl accepts for the server URL; the proxy check skips this list.
		/// </summary>
		string[] validSchemes = new string[] { "https" };

		/// <summary>
		/// Replaced wholesale when a deployment settings file is loaded, so handlers read this
		/// field each time instead of keeping their own copy.
		/// </summary>
		AgentRegistration agentRegistration;
		RegistrationActionState registrationActionState;

		/// <summary>
		/// Backing field for ConfigNeedsSaving. Set it through the property so the Save and Revert
		/// buttons stay in step.
		/// </summary>
		bool _configNeedsSaving = false;
		/// <summary>
		/// Values of LocalConfig.Current that SnapShotSettings captures after a load or save and
		/// RevertSnapShot writes back.
		/// </summary>
		string _lastServerUrl;
		Uri _lastProxyUri;
		string _lastProxyUsername, _lastProxyPassword;
		bool _lastEnforceCertificateValidation;
		bool _lastProxyBypassEnabled;
		/// <summary>
		/// Controls disabled during registration, server tests and image creation. It is assigned
		/// near the end of AwakeFromNib and is null until then.
		/// </summary>
		NSControl[] allControls;

		/// <summary>
		/// ValidateMenuItem reads this to keep the deployment menu item disabled while the image
		/// script runs. It is set before the script starts and cleared in the script's UI
		/// continuation.
		/// </summary>
		bool creatingDeploymentFile = false;
		/// <summary>
		/// True once the agent is registered, either at load or after a successful registration or
		/// deployment file load. ValidateMenuItem reads it.
		/// </summary>
		bool registrationCompleted = false;

		/// <summary>
		/// Perform post-nib loading actions here
		/// </summary>
		public override void AwakeFromNib()
		{
			// Set TLS session cache to one second, since the config app only uses each
			// secure stream once, but leaves it open for longer due to the slowness of form
			// entry.  Otherwise this application won't release its TCP sockets for a couple
			// minutes, they stay in ESTABLISHED after getting a TLS close notify.
			System.Environment.SetEnvironmentVariable ("MONO_TLS_SESSION_CACHE_TIMEOUT", "0");

			//present the window and activate it so it can receive key events
			NSRunningApplication.CurrentApplication.Activate (NSApplicationActivationOptions.ActivateIgnoringOtherApps);

			//load the settings from the config file into the controls
			LoadConfiguration ();

			// load the registration information from the keychain
			agentRegistration = new AgentRegistration ();
			// Keys are loaded before the registration state is read. A failure here is only
			// logged; the end of this method acts on it.
			if (!agentRegistration.LoadKeys()) {
				Logger.LogWarning ("[MainWindowController.AwakeFromNib] Failed to load secure keys");
			}
			// Passing false shows the state without starting a server check at launch.
			PopulateRegistrationState (false);
			registrationCompleted = agentRegistration.IsRegistered;

			// if not registered then show registration pane
			if (!registrationCompleted) {
				// Selecting the tab through its own TabView switches the window to the
				// registration pane.
				RegistrationTab.TabView.Select (RegistrationTab);
			}

			// Text edits reach LocalConfig through these handlers.
			ServerName.Changed += ServerTextChanged;
			ProxyAddress.Changed += ProxyFieldChanged;
			// Passing ProxyPort as the sender makes PortChanged copy the typed value into the
			// stepper, not the other way round.
			ProxyPort.Changed += delegate { PortChanged(ProxyPort); };
			ProxyUser.Changed += ProxyFieldChanged;
			ProxyPass.Changed += ProxyFieldChanged;
			// Save clicks arrive through Activated, which is also how WindowCanClose starts a save
			// with PerformClick.
			SaveButton.Activated += SaveConfiguration;
			RevertButton.Activated += RevertConfiguration;

			// Clears the dirty flag after the first load and the wiring, so the window opens with
			// Save and Revert disabled.
			ConfigNeedsSaving = false;

			// Must be built before the PerformClick below, because the registration action passes
			// this array to BackgroundAction.
			allControls = new NSControl[] {SaveButton, RevertButton, ServerName, ServerTestButton, ProxyEnabled, ProxyAddress, ProxyPort, PortStepper, ProxyAuth, ProxyUser, ProxyPass, ProxyBypass, EnforceCertificateValidationCheckbox, RegistrationActionButton};

			// if we couldn't load the keys from the keychain then cause a prompt to start the registration process.
			if (!agentRegistration.LoadKeys ()) {
				// Simulates a click on the registration button so its action runs for the current
				// registration state, prompting the user at launch.
				RegistrationActionButton.PerformClick (this);
			}
		}

		//Load the config from the config file
		void LoadConfiguration ()
		{
			// Falls back to the branding default when no server is configured, so the field never
			// starts blank. The default is also written into LocalConfig.
			if (string.IsNullOrEmpty(LocalConfig.Current.ServerUrl)) {
				LocalConfig.Current.ServerUrl = MacBranding.DefaultServerUrl;
			}
			ServerName.StringValue = LocalConfig.Current.ServerUrl ?? "";
			EnforceCertificateValidationCheckbox.State = LocalConfig.Current.EnforceCertificateValidation ? NSCellStateValue.On : NSCellStateValue.Off;

			//proxy
			var proxyUrl = LocalConfig.Current.ProxyUrl;
			// The proxy counts as enabled exactly when a proxy URL is stored. When none is stored,
			// the proxy fields keep whatever they held.
			ProxyEnabled.State = (proxyUrl != null) ? NSCellStateValue.On : NSCellStateValue.Off;
			if (proxyUrl != null) {
				ProxyAddress.StringValue = proxyUrl.Host;
				// The port comes from the stored Uri. Both the field and the stepper get it, so
				// PortChanged sees them as equal.
				ProxyPort.IntValue = proxyUrl.Port;
				PortStepper.IntValue = proxyUrl.Port;

				//authentication
				var authEnabled = !String.IsNullOrEmpty (LocalConfig.Current.ProxyUsername);
				// Authentication shows as on whenever a username is stored; an empty or null
				// username means off.
				ProxyAuth.State = authEnabled ? NSCellStateValue.On : NSCellStateValue.Off;
				ProxyUser.StringValue = LocalConfig.Current.ProxyUsername ?? "";
				ProxyPass.StringValue = LocalConfig.Current.ProxyPassword ?? "";

				//proxy bypass
				ProxyBypass.State = LocalConfig.Current.ProxyBypassEnabled ? NSCellStateValue.On : NSCellStateValue.Off;
			}

			//process changes
			ServerTextChanged (this, null);
			// Re-running the change handlers normalises the server URL, enables or greys the proxy
			// fields and rebuilds ProxyUrl from the controls. Both handlers mark the form dirty,
			// which is why the flag is cleared below, after the snapshot.
			ProxyChanged (this);

			//snapshot the settings so we can compare them later
			SnapShotSettings ();
			ConfigNeedsSaving = false;
		}

		#region Command handlers

		//Save the settings
		void SaveConfiguration (object sender, EventArgs eventArgs)
		{
			// Any failure, including the not-registered check, is logged and shown as an alert
			// instead of escaping the button handler.
			try {

				Logger.Log ("[MainWindowController.SaveConfiguration] Saving configuration...");
				SaveConfigurationInternal ();
			} catch (Exception e) {
				Logger.LogError (string.Format ("Error saving configuration. {0}", e));
				ShowAlertMessage ("Error saving configuration", e.Message);
			}
		}

		private void SaveConfigurationInternal() {

			// Saving is refused until registration is done; the exception reaches the user as the
			// alert in SaveConfiguration.
			if (!agentRegistration.IsRegistered) {
				throw new ApplicationException ("Unable to save until machine has registered");
			}
			
			// Persists the values the change handlers have already written into
			// LocalConfig.Current.
			LocalConfig.Current.SaveServerDetails ();

			// Restart garnodor so that it uses the new config values unless we
			// are running with dontStartServices in order to not interfere with unit test framework.
			if (!MainClass.options.dontStartServices) {
				// The service restart runs in the background with an empty control list, so no
				// control is disabled; only the activity message and spinner show progress.
				ActivityMessage.StringValue = "Restarting components";
				ActivityProgress.StartAnimation (this);

				BackgroundAction (() => {
					PrintAgentConfiguration.Services.RestartServices ();
				}, () => {
					ActivityMessage.StringValue = "";
					ActivityProgress.StopAnimation (this);
				});
			}

			// The snapshot and dirty flag are updated at once, before the restart finishes, so
			// Revert now returns to the saved values.
			SnapShotSettings ();
			ConfigNeedsSaving = false;
		}

		//Revert the settings
		void RevertConfiguration (object sender, EventArgs e)
		{
			// Order matters: LocalConfig is restored first, so LoadConfiguration then pushes the
			// restored values into the controls and takes a fresh snapshot.
			RevertSnapShot ();
			LoadConfiguration ();
		}

		#endregion

		/// <summary>
		/// Copies the six communication settings out of LocalConfig.Current. A Uri is immutable, so
		/// keeping the reference is enough.
		/// </summary>
		void SnapShotSettings ()
		{
			_lastServerUrl = LocalConfig.Current.ServerUrl;
			_lastEnforceCertificateValidation = LocalConfig.Current.EnforceCertificateValidation;
			_lastProxyUri = LocalConfig.Current.ProxyUrl;
			_lastProxyUsername = LocalConfig.Current.ProxyUsername;
			_lastProxyPassword = LocalConfig.Current.ProxyPassword;
			_lastProxyBypassEnabled = LocalConfig.Current.ProxyBypassEnabled;
		}

		/// <summary>
		/// Exact inverse of SnapShotSettings; a field added to one must be added to the other.
		/// </summary>
		void RevertSnapShot ()
		{
			LocalConfig.Current.ServerUrl = _lastServerUrl;
			LocalConfig.Current.EnforceCertificateValidation = _lastEnforceCertificateValidation;
			LocalConfig.Current.ProxyUrl = _lastProxyUri; 
			LocalConfig.Current.ProxyUsername = _lastProxyUsername;
			LocalConfig.Current.ProxyPassword = _lastProxyPassword;
			LocalConfig.Current.ProxyBypassEnabled = _lastProxyBypassEnabled;
		}

		/// <summary>
		/// Setting this also enables or disables Save and Revert, so the buttons always match the
		/// flag.
		/// </summary>
		bool ConfigNeedsSaving
		{
			get {
				return _configNeedsSaving;
			}
			set {
				SaveButton.Enabled = value;
				RevertButton.Enabled = value;
				_configNeedsSaving = value;
			}
		}

		//if there are unsaved changes, ask whether to save them before allowing close
		public bool WindowCanClose ()
		{
			// NSAlert returns 1000, 1001 and 1002 for the first, second and third added buttons.
			// Apply saves and then allows closing, Discard closes without saving, and Don't Quit
			// keeps the window open.
			if (ConfigNeedsSaving) {
				var alert = new NSAlert ();
				alert.AddButton ("Apply");
				alert.AddButton ("Discard");
				alert.AddButton ("Don't Quit");
				alert.MessageText = "There are unsaved changes.";
				alert.InformativeText = "Do you wish to apply these changes before exiting?";
				// RunSheetModal shows the alert as a sheet on this window and blocks until a
				// button is chosen.
				int result = (int)alert.RunSheetModal (Window);
				if (result == 1000) {
					SaveButton.PerformClick (this);
				}
				return result != 1002;
			}

			return true;
		}

		/// <summary>
		/// Runs CheckRegistration on a worker task with all controls disabled, then shows the
		/// outcome in the registration message and image.
		/// </summary>
		void CheckRegistrationAsync()
		{
			ActivityMessage.StringValue = "Checking Registration...";
			ActivityProgress.StartAnimation (this);

			ErrorMessage errorMessage = null;
			Action asyncAction = () => {
				// CheckRegistration hands out an error object on success too; only a failed check shows it.
				if (agentRegistration.CheckRegistration (out errorMessage)) errorMessage = null;
			};
	
			// Both lambdas capture errorMessage. The continuation runs after the background
			// action, so it sees the value the check left behind, which is null on success.
			Action uiContinuation = () => {
				ActivityMessage.StringValue = "";
				ActivityProgress.StopAnimation (this);
				ShowRegistrationActionResult(errorMessage);
			};

			BackgroundAction (asyncAction, uiContinuation, allControls);
		}

		/// <summary>
		/// Any edit of the proxy host, user or password rebuilds the stored proxy settings.
		/// </summary>
		void ProxyFieldChanged (object sender, EventArgs args)
		{
			ReloadProxy ();
		}

		void RegisterAsync()
		{
			// The worker lambda writes both variables and the UI continuation reads them; the
			// continuation runs only after the worker completes.
			bool canPingServer = false;
			Exception exception = null;
			ImageView.Image = null;
			ActivityProgress.StartAnimation (this);
			Action asyncAction = () => {
				try {
					// Text changes made from the worker are marshalled to the main thread.
					this.InvokeOnMainThread (() => {
						ActivityMessage.StringValue = "Testing Server Connection...";
					});

					// If PingServer itself throws, canPingServer stays false, so the user sees the
					// connection message rather than the exception text.
					canPingServer = agentRegistration.PingServer ();
					if (canPingServer) {
						this.InvokeOnMainThread (() => {
							ActivityMessage.StringValue = "Registering...";
						});

						// Register, save and daemon restart run in that order. An exception from
						// any of them skips the rest, and the continuation reports it.
						agentRegistration.Register ();
						registrationCompleted = true;

						// Call Save here otherwise any initial registration will not get the current settings
						// (which might not have been applied)
						LocalConfig.Current.SaveServerDetails ();
						// Restarts the daemon so it picks up the saved settings and the new
						// registration.
						PrintAgentConfiguration.Services.RestartGarnoDorDaemon ();
					}
				} catch (Exception e) {
					exception = e;
				}
			};

			Action uiContinuation = () => {
				ActivityProgress.StopAnimation (this);
				ActivityMessage.StringValue = "";
				// There are three outcomes. No connection sends the user to the Configuration tab,
				// success refreshes the registration state and starts a check, and any other
				// exception is shown with its message.
				if (!canPingServer) {
					var errorMessage = "Cannot connect to server.\nPlease verify the connection settings in the Configuration Tab";
					ShowAlertMessage ("Error", errorMessage);
					// ConfigurationTab is selected through the TabView that RegistrationTab
					// belongs to.
					RegistrationTab.TabView.Select (ConfigurationTab);
 				} else if (exception == null) {
					// as before AgentRegistratinShared.dll attemptRegistration would blow up if already registered now it just returns
					PopulateRegistrationState (true);
				} else {
					ShowAlertMessage("Error", "Registration has failed due to an error.\n" + exception.Message);
				}
			};

			BackgroundAction (asyncAction, uiContinuation, allControls);
		}

		#region Server Settings Handlers
		/// <summary>
		/// Every edit marks the form dirty. If the text forms an https URL, it is written straight
		/// into LocalConfig; an invalid entry leaves the previous server URL there.
		/// </summary>
		void ServerTextChanged (object sender, EventArgs e)
		{
			OnCommunicationSettingsChanged ();

			string serverUrl = ServerName.StringValue.Trim ();
			if (serverUrl.IndexOf("://", StringComparison.OrdinalIgnoreCase) < 0) {
				serverUrl = "https://" + serverUrl;
			}
			var urlValid = ValidateUrl (serverUrl);
			// The Test button is usable only while the entry is valid.
			ServerTestButton.Enabled = urlValid;
			if (urlValid) {
				LocalConfig.Current.ServerUrl = serverUrl;
			} else {
				bool httpProvided = serverUrl.IndexOf ("http:", StringComparison.OrdinalIgnoreCase) >= 0;
				ServerTestMessage.StringValue = httpProvided ? "An HTTPS server address is required." : "Invalid Server URL.";
			}
		}

		/// <summary>
		/// Shared by all communication edits: it marks the form dirty and replaces any earlier test
		/// result.
		/// </summary>
		void OnCommunicationSettingsChanged ()
		{
			ConfigNeedsSaving = true;
			ServerTestMessage.StringValue = "Click the 'Test' button to test this connection.";
		}

		
		/// <summary>
		/// Menu items are told apart by their Tag; any tag other than 2 and 3 is always enabled.
		/// </summary>
		public bool ValidateMenuItem(NSMenuItem menuItem) {
			int menuTag = (int)menuItem.Tag;

			// 1: Preferences Item
			if (menuTag == 2) {
				// menu item is enabled unless registration has been completed
				return !registrationCompleted;
			}
			// 2: Deployment Item
			else if (menuTag == 3) {
				// enabled only when registered, settings saved and no disk image is being created
				return !creatingDeploymentFile && agentRegistration != null && agentRegistration.IsRegistered && !ConfigNeedsSaving;
			}

			// otherwise menu item is enabled
			return true;
		}

		/// <summary>
		/// If InstallConfig.ini exists in the configured folder, it is loaded directly. Otherwise
		/// an open panel starting at the deployment path lets the user pick a file, and cancelling
		/// ends the method without a message.
		/// </summary>
		public void LoadDeploymentFile() {
			try {
				var url = NSUrl.FromFilename (LocalConfig.Current.DeploymentPath);
				var installConfigFile = MainClass.options.configFolder + "/InstallConfig.ini";

				Logger.Log ("MainWindowController.LoadDeploymentFile] loading file " + installConfigFile);

				// if a file is not present then we have to got to open-file-dialog instead of loading by default, like Linux Config
				if (!File.Exists(installConfigFile)) {
					var dialog = NSOpenPanel.OpenPanel;
					dialog.DirectoryUrl = url;
					dialog.CanChooseDirectories = false;
					dialog.AllowedFileTypes = new [] { "ini" };
					dialog.AllowsOtherFileTypes = true;
					
					using (dialog) {
						// RunModal returns 1 when the user confirms; any other response is treated
						// as cancel.
						if (dialog.RunModal () != 1) {
							return;
						}
						
						// Only the first selected file is used.
						installConfigFile = dialog.Urls [0].Path;
						
						dialog.Close ();
						
						System.Threading.Thread.Sleep(100);
					}
				}

				// Switches to the registration pane so the results below appear there.
				RegistrationTab.TabView.Select (RegistrationTab);

				AgentRegistration newRegistration;

				// with .net xml file you have to give it the file name not just the directory..
				InstallConfig.ReadInstallConfigFile(installConfigFile, false, out newRegistration);

				// if this registration file does not have secure keys, then registration will not proceen
				// and deployment disk image will not be created
				if (newRegistration.SppIdentity == null || newRegistration.SppIdentity.SecureKey == null 
					|| string.IsNullOrWhiteSpace(newRegistration.SppIdentity.SecureKey.SiteKey) 
					|| string.IsNullOrWhiteSpace(newRegistration.SppIdentity.SecureKey.PrivateRsaKey)) {
					// Missing keys are only logged. Processing continues, and the later steps
					// decide whether registration succeeds.
					Logger.Log("[MainWindowController.LoadDeploymentFile] Deployment settings file doesn't contain secure keys");
				}

				// load configuration settings
				LoadConfiguration();

				// The new registration replaces the current one before it is confirmed. A failed
				// confirmation leaves the new object in this field but skips saving keys and
				// marking registration complete.
				agentRegistration = newRegistration;
				// Throws on a failed report, which lands in the catch below with the server's user
				// message.
				ConfirmRegistration();

				// Call Save here otherwise any initial registration will not get the current settings (which might not have been applied)
				LocalConfig.Current.SaveServerDetails ();
				// Keys are persisted only after the server has confirmed the registration.
				agentRegistration.SaveKeys ();
				registrationCompleted = true;

				// Restart garnodor so that it sends a WakeupCall to the server using the new credentials and updated config values
				PrintAgentConfiguration.Services.RestartGarnoDorDaemon(); 

				// Passing true starts an immediate registration check if the new object reports
				// itself registered.
				PopulateRegistrationState (true);

			} catch (Exception error) {
				// Any failure, from reading the file through confirmation, is shown as an alert;
				// nothing is rethrown.
				ShowAlertMessage ("Unable to load the deployment settings", error.Message + ".");
			}
		}

		// confirmRegistration()
		// This function will throw exceptions
		private void ConfirmRegistration() {
			// Reports the agent to the server. A null error object gives an empty suffix, so the
			// exception text still builds when no message is returned.
			ErrorMessage errorMessage;

			if (!agentRegistration.ReportAgent (out errorMessage)) {
				var msg = errorMessage == null ? "" : errorMessage.UserMessage;
				throw new InvalidOperationException ("Registration validation failed. " + msg);
			} 
		}

		/// <summary>
		/// Create a deployment image that includes the current registration and config information.
		/// </summary>
		/// <param name="dmg">Dmg.</param>
		public void CreateDeploymentImage(string dmg) {
			// Callers must handle the exceptions thrown here; SaveDeploymentFile catches them and
			// shows an alert.
			if (!agentRegistration.IsRegistered) {
				throw new InvalidOperationException ("Not registered");
			} else if (agentRegistration.IsRegistered && agentRegistration.SppIdentity.SecureKey == null) {
				throw new InvalidOperationException ("This client has a registration file but no secure key file.\nTo install new client, please download an installation package.");
			}

			// We first generate an install config file to our configFolder for the script to generate our image  from.
			// NOTE: The file that we generate from does NOT exist on the final product that the user downloadsclient
			InstallConfig.WriteInstallConfigFile (agentRegistration);

			// The image is built by a bundled bash script, DeploymentDiskImage.sh. It receives the
			// script path, deployment folder, bundle version and target dmg path, in that order.
			string script = NSBundle.MainBundle.PathForResource ("DeploymentDiskImage", "sh");
			string deployment = LocalConfig.Current.DeploymentPath;
			// The version comes from CFBundleVersion in the app's Info.plist.
			string version = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleVersion"];
			ActivityProgress.StartAnimation (this);
			ActivityMessage.StringValue = "Please wait, creating deployment file...";
			// The value stays -1 if the worker never reads ExitCode; any non-zero value leads to
			// an alert.
			int scriptResult = -1;
			string scriptError = "";
			// Set on the UI thread before the worker starts, so the menu item is disabled at once.
			creatingDeploymentFile = true;
			BackgroundAction (() => {

				// Each value is escaped and wrapped in double quotes so paths with spaces stay one
				// argument. For example, My Disk\a"b becomes "My Disk\\a\"b".
				string args = String.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\"", EscapeArgument(script), EscapeArgument(deployment), EscapeArgument(version), EscapeArgument(dmg));
				using (var p = new Process()) {
				p.StartInfo = new ProcessStartInfo("/bin/bash", args);
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardError = true;

				try {
					p.Start();
					// Standard error is read to its end before WaitForExit, so a full pipe cannot
					// stall the script.
					scriptError = p.StandardError.ReadToEnd();
					p.WaitForExit();
				} catch (Exception e) {
					Logger.LogError(e);
					scriptError = "Failed to launch helper: " + e.Message;
				}
					
				scriptResult = p.ExitCode;
				}
			}, () => {
				creatingDeploymentFile = false;
				ActivityMessage.StringValue = "";
				ActivityProgress.StopAnimation (this);

				// We are interested in the last error, not warning.
				if (scriptResult != 0 && scriptError.Contains(":")) {
					scriptError = scriptError.Substring(scriptError.LastIndexOf(":") + 1);
					scriptResult = 1;
				}
			
				if (scriptResult != 0) {
					ShowAlertMessage ("Failed to create the deployment image", scriptError);
				}
			}, allControls);
		}

		/// <summary>
		/// Saves the deployment file.
		/// </summary>
		public void SaveDeploymentFile() {
			// Preconditions are checked first so the save panel opens only when an image can be
			// built. They require registration, secure keys and an existing deployment directory.
			string errorMessage = null;

			// Cannot completed deployment image without a registration file and the secure keys it contains
			if (agentRegistration == null || !agentRegistration.IsRegistered) {
				errorMessage = "This client has not been registered.";
			} else if (agentRegistration.SppIdentity == null || agentRegistration.SppIdentity.SecureKey == null) {
				errorMessage = "Cannot create a deployment image without secure keys.";
			} else if (!Directory.Exists(LocalConfig.Current.DeploymentPath)) {
				errorMessage = "Deployment image will not be created for upgraded GarnoDor.";
			}
			if (errorMessage != null) {
				Logger.LogError ("Cannot create deployment image. " + errorMessage);
				ShowAlertMessage ("Cannot create deployment image", errorMessage);
				return;
			}

			//make a pretty, version-specific name
			string version = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleVersion"];
			// The save panel is restricted to .dmg files and starts in the user's Documents
			// folder.
			var panel = NSSavePanel.SavePanel;
			panel.AllowedFileTypes = new [] { "dmg" };
			panel.ExtensionHidden = false;
			// The default name is "MacGarnoDor-<bundle version>.dmg".
			panel.NameFieldStringValue = "MacGarnoDor-" + version + ".dmg";
			panel.Directory = System.Environment.GetFolderPath (System.Environment.SpecialFolder.MyDocuments);
			// The completion runs when the sheet ends. 1 is the OK response; any other response,
			// or a missing URL, ends without action.
			panel.BeginSheet (Window, result => {

				//cancel, or no URL?
				if ((int)result != 1 || panel.Url == null)
					return;

				// create deployment image with path and version
				try {
					// The image is written to the chosen path. Exceptions from the precondition
					// checks in CreateDeploymentImage end up in this alert.
					CreateDeploymentImage(panel.Url.Path);
				} catch (Exception e) {
					Logger.LogError("Error saving deployment image. {0}", e);
					ShowAlertMessage ("Error saving deployment image", e.Message);
				}
			});
		}
		#endregion
	
		#region Utilities
		
		/// <summary>
		/// run an async task while disabling the ui
		/// </summary>
		void BackgroundAction (Action action, Action uiContinue, params NSControl[] disableControls)
		{			
			// Each control's Enabled value is saved first, so restoring puts back the earlier
			// state instead of enabling everything.
			var savedState = new Dictionary<NSControl, bool> ();
			// Captured on the calling thread. When this is called from the UI thread, the
			// continuation runs back on it and may touch controls.
			var scheduler = TaskScheduler.FromCurrentSynchronizationContext ();
			
			foreach (var control in disableControls) {
				// save current state and then disable control to prevent
				// more actions from being performed while background work is processing
				savedState [control] = control.Enabled;
				control.Enabled = false;
			}
			
			// Exceptions from the action are logged and swallowed, so the continuation always runs
			// and the controls are re-enabled.
			Task.Factory.StartNew (() => {
				try
                {
					action();
				}
				catch(Exception e)
                {
                    Logger.LogError(string.Format("[MainWindowController.BackgroundAction] Uncaught exception running background task: {0}", e));
                }
			}).ContinueWith ((Task parentTask) => {
				foreach (var control in disableControls) {
					control.Enabled = savedState [control];
				}
				// uiContinue is optional; with null, the continuation only restores the controls.
				if (uiContinue != null) {
					uiContinue ();
				}
			}, scheduler);
		}

		//escape a value so it stays a single quoted argument
		static string EscapeArgument (string value)
		{
			// Backslashes are escaped first, then double quotes, so the added backslashes are not
			// doubled again. Null becomes an empty string.
			return (value ?? "").Replace ("\\", "\\\\").Replace ("\"", "\\\"");
		}

		//proxy settings have been changed and must be reassembled
		void ReloadProxy ()
		{
			// Cleared first so an incomplete or invalid proxy entry leaves ProxyUrl null, which
			// BeginServerTest reports as an incomplete proxy.
			LocalConfig.Current.ProxyUrl = null;

			bool enabled = ProxyEnabled.State == NSCellStateValue.On;
			bool authEnabled = ProxyAuth.State == NSCellStateValue.On;
			if (enabled) {
				var host = ProxyAddress.StringValue.Trim();
				var proxyUrl = String.Format ("http://{0}:{1}", host, ProxyPort.IntValue);
				if (Uri.CheckHostName(host) != UriHostNameType.Unknown &&
					ValidateUrl (proxyUrl, true)) {
					LocalConfig.Current.ProxyUrl = new Uri (proxyUrl);
					// Credentials and the bypass flag are written only with a valid URL. With
					// authentication off, the credentials are stored as empty strings.
					LocalConfig.Current.ProxyUsername = authEnabled ? ProxyUser.StringValue : "";
					LocalConfig.Current.ProxyPassword = authEnabled ? ProxyPass.StringValue : "";
					LocalConfig.Current.ProxyBypassEnabled = ProxyBypass.State == NSCellStateValue.On;
				}
			}

			// Runs whether or not the proxy was valid, so every proxy edit marks the form dirty.
			OnCommunicationSettingsChanged ();
		}

		/// <summary>
		/// Chooses the registration step from the current registration object. Registered leads to
		/// checking, a customer secret without registration leads to registering, and neither leads
		/// to selecting a deployment file. It also refreshes the registered-to and region labels.
		/// </summary>
		void PopulateRegistrationState(bool startCheckingWhenRegistered)
		{
			if (agentRegistration.IsRegistered) {
				Logger.Log ("[SetRegistrationState] Agent Registered. Go 'Check Registration' step.");

				// we know that we're registered so we should go straight to checking registration
				registrationActionState = RegistrationActionState.CheckRegistration;
				RegistrationMessage.StringValue = "";
				RegistrationActionButton.Title = "Check Registration";

				// Callers pass true after registering or loading a deployment file, so the result
				// is confirmed with the server at once.
				if(startCheckingWhenRegistered) {
					// already have registration and have just changed the deployment file(figer crossed), so try to check registration
					CheckRegistrationAsync();
				}
			} else if (agentRegistration.HasCustomerSecret) {
				Logger.Log ("[SetRegistrationState] Agent not registered and CustomerSecret found. Go 'Register' step.");

				registrationActionState = RegistrationActionState.Register;
				ImageView.Image = NSImage.ImageNamed("Info_32");
				RegistrationMessage.StringValue = "Click the Register Button";
				RegistrationActionButton.Title = "Register";
			} else {
				Logger.Log ("[SetRegistrationState] Agent not registered and CustomerSecret not found. Go 'SelectDeploymentFile' step.");

				// no secret and not registered yet, so give user a chance to select a deployment file
				registrationActionState = RegistrationActionState.SelectDeploymentFile;
				ImageView.Image = NSImage.ImageNamed("Info_32");
				RegistrationMessage.StringValue = "You may register by selecting a Deployment Settings file.";
				RegistrationActionButton.Title = "Select Deployment File";
			}

			ShowRegisteredTo();
			ShowRegisteredRegion();
		}

		void ShowRegisteredTo()
		{
			if (agentRegistration.IsRegistered) {
				// A registration without a customer key still shows as registered, with the name
				// "Unknown".
				var customerName = agentRegistration.CustomerKey == null ? "Unknown" : agentRegistration.CustomerKey.DisplayName;
				RegisteredTo.StringValue = "Registered to: '" + customerName + "'";
			} else {
				RegisteredTo.StringValue = "Not registered";
			}
		}

		void ShowRegisteredRegion()
		{
			// An empty or null region clears the label instead of showing "Region: ".
			string region = StashRegistration.GetCurrentRegisteredRegion ();
			if (string.IsNullOrEmpty (region)) {
				RegisteredRegion.StringValue = "";
			} else {
				RegisteredRegion.StringValue = "Region: " + region;
			}
		}

		void ShowRegistrationActionResult(ErrorMessage errorMessage)
		{
			// Null means the check succeeded. A 404 status gets a fixed not-found message; other
			// failures show the server's user message.
			if (errorMessage != null) {
				ImageView.Image = NSImage.ImageNamed ("Error_32");
				// build up error message
				if (errorMessage.Status == 404) {
					RegistrationMessage.StringValue = "Registration check failed. The client record could not be found";
				} else {
					RegistrationMessage.StringValue = "Registration check failed. " + errorMessage.UserMessage;
				}
			} else {
				ImageView.Image = NSImage.ImageNamed("Tick_32");
				RegistrationMessage.StringValue = "Successfully confirmed registration with the server.";
			}
		}

		bool ValidateUrl (string url, bool skipSchemeCheck = false)
		{
			try {
				var uri = new Uri(url);
				return skipSchemeCheck || validSchemes.Contains (uri.Scheme.ToLower());
			} catch (UriFormatException) {
				return false;
			}
		}
		
		void ShowAlertMessage(string message, string full)
		{
			// Shows a single-button OK alert as a sheet on this window and disposes it once
			// dismissed.
			using (var alert = NSAlert.WithMessage (message, "OK", null, null, full)) {
				alert.RunSheetModal (this.Window);
			}
		}
		#endregion
		#endregion
        /// <summary>
        /// Outlets are filled from the nib's connections when it loads. ReleaseDesignerOutlets
        /// disposes them and sets them back to null.
        /// </summary>
        [Outlet]
        AppKit.NSTextField ActivityMessage { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator ActivityProgress { get; set; }

        [Outlet]
        AppKit.NSTabViewItem ConfigurationTab { get; set; }

        [Outlet]
        AppKit.NSButton EnforceCertificateValidationCheckbox { get; set; }

        [Outlet]
        AppKit.NSImageView ImageView { get; set; }

        [Outlet]
        AppKit.NSStepper PortStepper { get; set; }

        [Outlet]
        AppKit.NSTextField ProxyAddress { get; set; }

        [Outlet]
        AppKit.NSButton ProxyAuth { get; set; }

        [Outlet]
        AppKit.NSBox ProxyBox { get; set; }

        [Outlet]
        AppKit.NSButton ProxyBypass { get; set; }

        [Outlet]
        AppKit.NSButton ProxyEnabled { get; set; }

        [Outlet]
        AppKit.NSSecureTextField ProxyPass { get; set; }

        [Outlet]
        AppKit.NSTextField ProxyPassLabel { get; set; }

        [Outlet]
        AppKit.NSTextField ProxyPort { get; set; }

        [Outlet]
        AppKit.NSTextField ProxyUser { get; set; }

        [Outlet]
        AppKit.NSTextField ProxyUserLabel { get; set; }

        [Outlet]
        AppKit.NSTextField RegisteredRegion { get; set; }

        [Outlet]
        AppKit.NSTextField RegisteredTo { get; set; }

        [Outlet]
        AppKit.NSButton RegistrationActionButton { get; set; }

        [Outlet]
        AppKit.NSBox RegistrationBox { get; set; }

        [Outlet]
        AppKit.NSTextField RegistrationMessage { get; set; }

        [Outlet]
        AppKit.NSTabViewItem RegistrationTab { get; set; }

        [Outlet]
        AppKit.NSButton RevertButton { get; set; }

        [Outlet]
        AppKit.NSButton SaveButton { get; set; }

        [Outlet]
        AppKit.NSTextField ServerName { get; set; }

        [Outlet]
        AppKit.NSButton ServerTestButton { get; set; }

        [Outlet]
        AppKit.NSTextField ServerTestMessage { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator ServerTestProgress { get; set; }

        /// <summary>
        /// The credential fields and their labels are usable only when both the proxy and
        /// authentication boxes are on. ReloadProxy then stores or clears the credentials to match.
        /// </summary>
        [Action ("authenticationChanged:")]
        void AuthenticationChanged (Foundation.NSObject sender)
        {
            bool enabled = ProxyEnabled.State == NSCellStateValue.On && ProxyAuth.State == NSCellStateValue.On;
            var color = enabled ? NSColor.ControlText : NSColor.DisabledControlText;
            foreach (var field in new NSTextField[] { ProxyUser, ProxyUserLabel, ProxyPass, ProxyPassLabel }) {
                field.Enabled = enabled;
                field.TextColor = color;
            }
            ReloadProxy ();
        }

        [Action ("beginServerTest:")]
        void BeginServerTest (Foundation.NSObject sender)
        {
            // Relies on ReloadProxy having left ProxyUrl null for an incomplete proxy entry, and
            // stops before any network call.
            if (ProxyEnabled.State == NSCellStateValue.On && LocalConfig.Current.ProxyUrl == null) {
                ServerTestMessage.StringValue = "Proxy configuration is not complete.";
                return;
            }

            ServerTestMessage.StringValue = "Testing connection to the server...";
            string message = "";
            ServerTestProgress.StartAnimation (this);
            // The ping runs with all controls disabled. The worker builds the message, including
            // the error text on failure, and the continuation shows it.
            BackgroundAction (() => {
                string error;
                if (agentRegistration.PingServer (out error)) {
                    message = "Test successful.";
                } else {
                    message = "Unable to connect to the remote server.\n" + error;
                }
            }, () => {
                ServerTestMessage.StringValue = message;
                ServerTestProgress.StopAnimation (this);
            }, allControls);
        }

        [Action ("EnforceCertificateValidationChanged:")]
        void EnforceCertificateValidationChanged (Foundation.NSObject sender)
        {
            // Written straight into LocalConfig; Save persists it and Revert restores the snapshot
            // value.
            bool enforce = EnforceCertificateValidationCheckbox.State == NSCellStateValue.On;
            LocalConfig.Current.EnforceCertificateValidation = enforce;
            OnCommunicationSettingsChanged ();
        }

        [Action ("PortChanged:")]
        void PortChanged (Foundation.NSObject sender)
        {
            // Keeps the field and stepper equal. When the field changed, the stepper takes its
            // value; when the stepper changed, the field takes the stepper's value. The field is
            // also rewritten if the stepper still holds a different number after the copy.
            if (sender != PortStepper) {
                PortStepper.IntValue = ProxyPort.IntValue;
            }
            if (sender != ProxyPort || ProxyPort.IntValue != PortStepper.IntValue) {
                ProxyPort.IntValue = PortStepper.IntValue;
            }
            ReloadProxy ();
        }

        [Action ("ProxyBypassChanged:")]
        void ProxyBypassChanged (Foundation.NSObject sender)
        {
            // The bypass flag is stored only as part of a valid proxy, so the change goes through
            // ReloadProxy.
            ReloadProxy ();
        }

        [Action ("proxyChanged:")]
        void ProxyChanged (Foundation.NSObject sender)
        {
            // Finds the child of ProxyBox that contains the address field and enables or greys
            // every control in it. If no such child exists, an alert is shown and nothing changes.
            bool enabled = ProxyEnabled.State == NSCellStateValue.On;
            var color = enabled ? NSColor.ControlText : NSColor.DisabledControlText;
            var container = ProxyBox.Subviews.FirstOrDefault (view => view.Subviews.Contains<NSView> (ProxyAddress));
            if (container == null) {
                ShowAlertMessage ("Unexpected error", "Could not enable the proxy input fields.");
                return;
            }

            foreach (var subview in container.Subviews) {
                var control = subview as NSControl;
                if (control != null) {
                    control.Enabled = enabled;
                    var textField = control as NSTextField;
                    if (textField != null) {
                        textField.TextColor = color;
                    }
                }
            }

            // Applied after the proxy fields, so the credential fields end up enabled only when
            // authentication is also on.
            AuthenticationChanged (null);
            ReloadProxy ();
        }

        [Action ("RegistrationAction:")]
        void RegistrationAction (Foundation.NSObject sender)
        {
            // The button's meaning follows the state that PopulateRegistrationState last set.
            switch (registrationActionState) {
            case RegistrationActionState.Register:
                RegisterAsync ();
                break;
            case RegistrationActionState.SelectDeploymentFile:
                LoadDeploymentFile ();
                break;
            case RegistrationActionState.CheckRegistration:
                CheckRegistrationAsync ();
                break;
            }
        }
        
        /// <summary>
        /// Disposes each outlet's managed wrapper and clears the property, so later handler code
        /// would find these outlets null.
        /// </summary>
        void ReleaseDesignerOutlets ()
        {
            if (ActivityMessage != null) 
            {
                ActivityMessage.Dispose ();
                ActivityMessage = null;
            }

            if (ActivityProgress != null) {
                ActivityProgress.Dispose ();
                ActivityProgress = null;
            }

            if (ConfigurationTab != null) {
                ConfigurationTab.Dispose ();
                ConfigurationTab = null;
            }

            if (EnforceCertificateValidationCheckbox != null) {
                EnforceCertificateValidationCheckbox.Dispose ();
                EnforceCertificateValidationCheckbox = null;
            }

            if (ImageView != null) {
                ImageView.Dispose ();
                ImageView = null;
            }

            if (PortStepper != null) {
                PortStepper.Dispose ();
                PortStepper = null;
            }

            if (ProxyAddress != null) {
                ProxyAddress.Dispose ();
                ProxyAddress = null;
            }

            if (RegisteredRegion != null) {
                RegisteredRegion.Dispose ();
                RegisteredRegion = null;
            }

            if (ProxyAuth != null) {
                ProxyAuth.Dispose ();
                ProxyAuth = null;
            }

            if (ProxyBox != null) {
                ProxyBox.Dispose ();
                ProxyBox = null;
            }

            if (ProxyBypass != null) {
                ProxyBypass.Dispose ();
                ProxyBypass = null;
            }

            if (ProxyEnabled != null) {
                ProxyEnabled.Dispose ();
                ProxyEnabled = null;
            }

            if (ProxyPass != null) {
                ProxyPass.Dispose ();
                ProxyPass = null;
            }

            if (ProxyPassLabel != null) {
                ProxyPassLabel.Dispose ();
                ProxyPassLabel = null;
            }

            if (ProxyPort != null) {
                ProxyPort.Dispose ();
                ProxyPort = null;
            }

            if (ProxyUser != null) {
                ProxyUser.Dispose ();
                ProxyUser = null;
            }

            if (ProxyUserLabel != null) {
                ProxyUserLabel.Dispose ();
                ProxyUserLabel = null;
            }

            if (RegisteredTo != null) {
                RegisteredTo.Dispose ();
                RegisteredTo = null;
            }

            if (RegistrationActionButton != null) {
                RegistrationActionButton.Dispose ();
                RegistrationActionButton = null;
            }

            if (RegistrationBox != null) {
                RegistrationBox.Dispose ();
                RegistrationBox = null;
            }

            if (RegistrationMessage != null) {
                RegistrationMessage.Dispose ();
                RegistrationMessage = null;
            }

            if (RegistrationTab != null) {
                RegistrationTab.Dispose ();
                RegistrationTab = null;
            }

            if (RevertButton != null) {
                RevertButton.Dispose ();
                RevertButton = null;
            }

            if (SaveButton != null) {
                SaveButton.Dispose ();
                SaveButton = null;
            }

            if (ServerName != null) {
                ServerName.Dispose ();
                ServerName = null;
            }

            if (ServerTestButton != null) {
                ServerTestButton.Dispose ();
                ServerTestButton = null;
            }

            if (ServerTestMessage != null) {
                ServerTestMessage.Dispose ();
                ServerTestMessage = null;
            }

            if (ServerTestProgress != null) {
                ServerTestProgress.Dispose ();
                ServerTestProgress = null;
            }
        }
    }
}
