/*
 * Acts as the shell. After preparing registration on view load, it activates the initial setup
 * screen if an initial setup file exists. Otherwise it activates the main screen when already
 * registered, or shows an error text. Event aggregator messages drive the rest: BusyEvent updates
 * the busy overlay, ConfigurationRequired and ConfigurationDone swap between the main and initial
 * setup screens while toggling MainViewModel.InInitialSetup, and a shutdown request closes. One
 * MPSRegistration instance is shared with InitialSetupViewModel. CanClose asks for confirmation
 * depending on errors, unsaved settings, registration and device discovery state.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
  using System;
  using System.ComponentModel.Composition;
  using System.Configuration;
  using System.Globalization;
  using System.Linq;
  using System.Threading.Tasks;
  using System.Windows;
  using Caliburn.Micro;
  using Common;
  using Common.AgentConfiguration;
  using Common.Integration;
  using Common.Logging;
  using Common.Utilities;
  using Configuration.Contracts;
  using Configuration.Events;
  using Configuration.Models;
  using Configuration.Resources;
  using IShell = Contracts.IShell;

  [Export(typeof(IShell))]
  internal sealed class RootViewModel : Conductor<object>, IShell, IHandle<RegisterEvent>,
    IHandle<BusyEvent>, IHandle<ConfigurationRequiredEvent>, IHandle<ConfigurationDoneEvent>,
                                        IHandle<RequestingShutDownEvent>
  {
    private readonly IEventAggregator events;
    private readonly IWindowManager windowManager;
    private readonly IMessageBox messageBox;
    private readonly ICommunicationService communicationService;
    private readonly InitialSetupViewModel initialSetupViewModel;
    private readonly MainViewModel mainViewModel;
    private readonly AboutViewModel aboutViewModel;
    /// <summary>
    /// Created once here and handed to InitialSetupViewModel in the constructor, so both work on
    /// the same registration state.
    /// </summary>
    private readonly MPSRegistration mpsRegistration = new MPSRegistration();

    private string error;
    private bool isBusy;
    /// <summary>
    /// Shown until the first BusyEvent or service restart changes it.
    /// </summary>
    private string busyPrompt = "Checking Server Connection...";

    [ImportingConstructor]
    internal RootViewModel(
      IEventAggregator events,
      IWindowManager windowManager,
      IMessageBox messageBox,
      ICommunicationService communicationService,
      InitialSetupViewModel initialSetupViewModel,
      MainViewModel mainViewModel,
      AboutViewModel aboutViewModel)
    {
      // Subscribing lets the aggregator deliver the five message types named in the IHandle
      // interfaces to the Handle methods below.
      events.Subscribe(this);
      this.events = events;
      this.windowManager = windowManager;
      this.messageBox = messageBox;
      this.initialSetupViewModel = initialSetupViewModel;
      this.communicationService = communicationService;
      this.mainViewModel = mainViewModel;
      this.aboutViewModel = aboutViewModel;

      this.DisplayName = BrandingHelper.GetBrandedName(Strings.ApplicationTitle);
      // The shared registration must be assigned before OnViewLoaded can activate the initial
      // setup screen.
      this.initialSetupViewModel.MpsRegistration = this.mpsRegistration;
    }

    protected override void OnViewLoaded(object view)
    {
      base.OnViewLoaded(view);

      try
      {
        // If preparation throws, Error is set and no child screen is activated; CanClose then
        // allows closing without a prompt because Error is non-empty.
        this.mpsRegistration.PrepareForRegistration();
      }
      catch (Exception ex)
      {
        Logger.LogError("[RootViewModel.OnViewLoaded] PrepareForRegistration Failed: {0}", ex.Message);
        this.Error = "Unexpected Error in preparing registration: " + ex.Message;
        return;
      }


      // An initial setup file takes precedence over an existing registration.
      if (this.mpsRegistration.InitialSetupFileExists)
      {
        Logger.Log("[RootViewModel.OnViewLoaded] First time setup detected.");
        // Remembered for CanClose, which warns only in this case if device discovery was not
        // scheduled.
        this.InitialSetupDetected = true;
        this.ActivateItem(this.initialSetupViewModel);
        return;
      }

      // test if is registered
      if (this.IsCustomerRegistered)
      {
        Logger.Log("[RootViewModel.OnViewLoaded] Customer already registered. Switch to Configuration View");
        // Called before the main screen is activated; the push itself runs on a background task.
        this.PushToMfpServiceIfNeeded();
        this.ActivateItem(this.mainViewModel);
      }
      else
      {
        Logger.Log("[RootViewModel.OnViewLoaded] Customer not registered and Initial Setup Data not detected.");
        // No child screen is activated in this case; the view is expected to display Error.
        this.Error = string.Concat(
          "Unable to automatically register this ",
          BrandingHelper.ProductShortName,
          ". You may need to re-install from the downloaded package.");
      }
    }

    public string Error
    {
      get
      {
        return this.error;
      }

      private set
      {
        if (this.error != value)
        {
          this.error = value;
          this.NotifyOfPropertyChange("Error");
        }
      }
    }

    public bool IsBusy
    {
      get
      {
        return this.isBusy;
      }

      private set
      {
        if (this.isBusy != value)
        {
          this.isBusy = value;
          this.NotifyOfPropertyChange("IsBusy");
        }
      }
    }

    public string BusyPrompt
    {
      get
      {
        return this.busyPrompt;
      }

      private set
      {
        if (this.busyPrompt != value)
        {
          this.busyPrompt = value;
          this.NotifyOfPropertyChange("BusyPrompt");
        }
      }
    }

    public string UIMenuItemRestartMPSText
    {
      get
      {
        // Formats the product short name into the menu caption using the current UI culture.
        return string.Format(CultureInfo.CurrentUICulture, Strings.UIMenuItemRestartMPSText,
          BrandingHelper.ProductShortName);
      }
    }

    private bool IsCustomerRegistered
    {
      get
      {
        return this.mpsRegistration.IsRegistered;
      }
    }

    private bool IsDeviceDiscoveryScheduled
    {
      get
      {
        return this.initialSetupViewModel.IsDeviceDiscoveryScheduled;
      }
    }


    /// <summary>
    /// Set only in OnViewLoaded, so it stays false when no initial setup file was found.
    /// </summary>
    private bool InitialSetupDetected { get; set; }

    /// <summary>
    /// Handles the <see cref="BusyEvent"/>.
    /// </summary>
    /// <param name="message">The published message.</param>
    public void Handle(BusyEvent message)
    {
      // Both values come from whichever screen published the event; the prompt is replaced even
      // when IsBusy is false.
      this.IsBusy = message.IsBusy;
      this.BusyPrompt = message.BusyPrompt;
    }

    /// <summary>
    /// Handles the <see cref="RegisterEvent"/>.
    /// </summary>
    /// <param name="message">The published message.</param>
    public void Handle(RegisterEvent message)
    {
    }

    /// <summary>
    /// Handles the <see cref="ConfigurationDoneEvent"/>.
    /// </summary>
    /// <param name="message">The published message.</param>
    public void Handle(ConfigurationDoneEvent message)
    {
      // The flag is cleared first so MainViewModel's ShowRegistration no longer holds the user on
      // the communication screen.
      this.mainViewModel.InInitialSetup = false;
      this.ActivateItem(this.initialSetupViewModel);
    }

    public void Handle(ConfigurationRequiredEvent message)
    {
      // The flag is set before activation so the communication model already knows it is in
      // initial setup when shown.
      this.mainViewModel.InInitialSetup = true;
      this.ActivateItem(this.mainViewModel);
    }

    public void Handle(RequestingShutDownEvent message)
    {
      // Uses the same close path as Exit.
      this.TryClose();
    }

    public void Exit()
    {
      this.TryClose();
    }

    /// <summary>Shows the About Dialog</summary>
    public void About()
    {
      this.aboutViewModel.CustomerName = this.mpsRegistration.CustomerName;
      this.windowManager.ShowDialog(this.aboutViewModel);
    }

    public void RestartMPSService()
    {
      // Set on the UI thread before the task starts, so the overlay appears at once.
      this.IsBusy = true;
      this.BusyPrompt = "Restarting Service";

      Task.Factory.StartNew(() =>
      {
        // Captured here and read in the UI-thread callback; null means the restart succeeded.
        string errorMessage = null;
        try
        {
          this.communicationService.RestartMPSService();
        }
        catch (Exception e)
        {
          errorMessage = string.Concat("Unabled to restart the service.\r\n", e.Message);
        }

        // Property changes and the message box are marshalled back to the UI thread. IsBusy is
        // cleared whether or not the restart failed, and BusyPrompt keeps "Restarting Service".
        Execute.OnUIThread(() =>
       {
         this.IsBusy = false;
         if (errorMessage != null)
           this.messageBox.ShowMessage(errorMessage, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
       });
      });
    }

    public override void CanClose(Action<bool> callback)
    {
      // Defaults to Yes, so closing goes ahead without a prompt when no branch below matches.
      var result = MessageBoxResult.Yes;

      bool hasRegistrationKeys = this.mpsRegistration.IsRegistered;

      // The first matching branch decides. For example, unsaved settings while registered shows
      // the second warning, while a registered user with saved settings and no initial setup
      // closes silently.
      if (!string.IsNullOrEmpty(this.Error) || this.initialSetupViewModel.HasFatalError)
      {
        // has error...
        result = MessageBoxResult.Yes;
      }
      else if (this.mainViewModel.HasUnsavedSettings && !hasRegistrationKeys)
      {
        result = this.messageBox.ShowMessage(
          Strings.UnSavedSettingsAndNotRegisteredCloseWarningText,
          MessageBoxButton.YesNo,
          MessageBoxImage.Exclamation,
          MessageBoxResult.No);
      }
      else if (this.mainViewModel.HasUnsavedSettings)
      {
        result = this.messageBox.ShowMessage(
          Strings.UnSavedSettingsCloseWarningText,
          MessageBoxButton.YesNo,
          MessageBoxImage.Exclamation,
          MessageBoxResult.No);
      }
      else if (!this.IsCustomerRegistered) // not yet registered
      {
        result = this.messageBox.ShowMessage(
          Strings.NotRegisteredCloseWarningText,
          MessageBoxButton.YesNo,
          MessageBoxImage.Exclamation,
          MessageBoxResult.No);
      }
      else if (this.InitialSetupDetected && !this.IsDeviceDiscoveryScheduled)
      {
        result = this.messageBox.ShowMessage(
          Strings.NotDeviceDiscoveryCloseWarningText,
          MessageBoxButton.YesNo,
          MessageBoxImage.Exclamation,
          MessageBoxResult.No);
      }

      // Only a Yes answer allows the close; every dialog defaults to No.
      callback.Invoke(result == MessageBoxResult.Yes);
    }

    /// <summary>
    ///  This will push the customer key to mfp service if needed
    /// </summary>
    private void PushToMfpServiceIfNeeded()
    {
      // A new integration object is created on each call; its checks decide whether a push is
      // needed at all.
      var mfpIntegration = new MfpClientIntegration();

      if (mfpIntegration.IsMfpClientInstalled &&
          !mfpIntegration.MfpClientGotCustomerKey)
      {
        // Without a private key there is nothing to push, so this logs and returns and the main
        // view opens anyway.
        if (string.IsNullOrEmpty(mpsRegistration.CustomerKeys?.PrivateKey))
        {
          Logger.LogError("[RootViewModel.PushToMfpServiceIfNeeded] Mfp client detected, but current registration has no Customer keys.");
          return;
        }

        // Runs in the background, so a slow or failing push does not hold up showing the main
        // view. Any exception is caught and logged here.
        Task.Factory.StartNew(() =>
        {
          try
          {
            // Passes the shared agent registration and the current communication settings to the
            // MFP client.
            mfpIntegration.PushToMfpServiceIfInstalled(
              mpsRegistration.AgentRegistration,
              AgentConfiguration.Instance.Communication,
              out var edm50InventoryRunning);
          }
          catch (Exception ex)
          {
            Logger.LogError("[RootViewModel.PushToMfpServiceIfNeeded] Push to Mfp service failed: {0}", ex.Message);
          }
        });
      }
    }
  }
}
