/*
 * A Caliburn.Micro conductor that switches its single active child between a communication screen
 * and a registration screen, chosen by the string in CurrentItem. The CurrentItem setter keeps the
 * two toggle-button flags in sync and activates the chosen child. When the view loads, the
 * communication screen is shown first. ShowRegistration guards the way out of that screen:
 * validation errors block it. While InInitialSetup is true it never switches; it either warns
 * about unsaved settings or publishes ConfigurationDoneEvent. InInitialSetup is set from outside
 * and mirrored into the communication model.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using System.Windows;
using Caliburn.Micro;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Configuration.Events;

namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
  [Export(typeof(MainViewModel))]
  internal sealed class MainViewModel : Conductor<object>
  {
    private readonly IEventAggregator events;
    private readonly ICommunicationViewModel communicationModel;
    private readonly IRegistrationViewModel registrationModel;
    private readonly IMessageBox messageBox;
    private readonly IWindowManager windowManager;

    private string currentItem;
    private bool isCommunicationButtonChecked;
    private bool isRegistrationButtonChecked;
    private bool inInitialSetup;

    [ImportingConstructor]
    public MainViewModel(
      IEventAggregator events,
      ICommunicationViewModel communicationModel,
      IRegistrationViewModel registrationModel,
      IMessageBox messageBox,
      IWindowManager windowManager)
    {
      // Registers this instance with the aggregator before the fields are assigned; the aggregator
      // is kept so ShowRegistration can publish.
      events.Subscribe(this);
      this.events = events;
      this.communicationModel = communicationModel;
      this.registrationModel = registrationModel;
      this.messageBox = messageBox;
      this.windowManager = windowManager;
    }

    protected override void OnViewLoaded(object view)
    {
      base.OnViewLoaded(view);

      // On first load currentItem is still null, so the setter's change check passes and the
      // communication branch resets and activates that screen.
      this.ShowCommunication();

      // Hack: Automatically test the connection after showing the view
      if (this.communicationModel is CommunicationViewModel &&
          this.communicationModel.CanTestServer)
          (this.communicationModel as CommunicationViewModel)?.TestServer();
    }

    /// <summary>Shows the Communication View</summary>
    public void ShowCommunication()
    {
      this.CurrentItem = "communication";
    }

    /// <summary>Shows the Registration View</summary>
    public void ShowRegistration()
    {
      // The checks only apply when leaving the communication screen; calling this while already on
      // registration falls through, and the setter ignores the unchanged value.
      if (this.CurrentItem == "communication")
      {
        // If the model does not implement IDataErrorInfo, error is null and counts as no errors.
        string error = (this.communicationModel as IDataErrorInfo)?.Error;
        if (!string.IsNullOrEmpty(error))
        {
          this.messageBox.ShowMessage("Please correct errors: " + error, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
          return;
        }

        // During initial setup this never shows the registration screen; the return keeps
        // CurrentItem on communication either way.
        if (this.InInitialSetup)
        {
          if (this.communicationModel.HasUnsavedSettings)
          {
            this.messageBox.ShowMessage("You have unsaved settings.", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK);
          }
          else
          {
            // RootViewModel handles this event by clearing InInitialSetup and reactivating its
            // initial setup screen.
            this.events?.PublishOnUIThread(new ConfigurationDoneEvent());
          }

          return;
        }
      }

      this.CurrentItem = "registration";
    }

    /// <summary>
    /// Handles the <see cref="RegisterEvent"/>.
    /// </summary>
    /// <param name="message">The published message.</param>
    public void Handle(RegisterEvent message)
    {
    }

    public string CurrentItem
    {
      get
      {
        return this.currentItem;
      }

      set
      {
        // Re-selecting the current screen does nothing, so the communication screen is not reset
        // again.
        if (this.currentItem != value)
        {
          // Any value other than "registration", including null or unknown text, is stored as
          // "communication".
          if (value == "registration")
          {
            this.currentItem = "registration";
            this.IsCommunicationButtonChecked = false;
            this.IsRegistrationButtonChecked = true;
            this.ActivateItem(this.registrationModel);
          }
          else
          {
            this.currentItem = "communication";
            this.IsCommunicationButtonChecked = true;
            this.IsRegistrationButtonChecked = false;
            // The reset runs before activation, so each switch back to communication shows a
            // freshly reset screen.
            this.communicationModel.ResetUI();
            this.ActivateItem(this.communicationModel);
          }
        }
      }
    }

    public bool InInitialSetup
    {
      // Only ShowRegistration reads the flag; outside callers can only write it.
      private get { return this.inInitialSetup; }

      set
      {
        // The chained assignment stores the same value in both places; no change notification is
        // raised.
        this.communicationModel.InInitialSetup = this.inInitialSetup = value;
      }
    }

    public bool HasUnsavedSettings
    {
      // Read by RootViewModel.CanClose to decide whether to warn before closing.
      get { return this.communicationModel.HasUnsavedSettings; }
    }

    public bool IsCommunicationButtonChecked
    {
      get { return this.isCommunicationButtonChecked; }

      set
      {
        if (this.isCommunicationButtonChecked != value)
        {
          this.isCommunicationButtonChecked = value;
          this.NotifyOfPropertyChange(() => this.IsCommunicationButtonChecked);
        }
      }
    }

    public bool IsRegistrationButtonChecked
    {
      get { return this.isRegistrationButtonChecked; }

      set
      {
        if (this.isRegistrationButtonChecked != value)
        {
          this.isRegistrationButtonChecked = value;
          this.NotifyOfPropertyChange(() => this.IsRegistrationButtonChecked);
        }
      }
    }
  }
}
