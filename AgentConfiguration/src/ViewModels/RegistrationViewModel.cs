/*
 * Presents the agent's registration state. The constructor loads the stored registration and sets
 * the status to either a registered message naming the customer or "Not yet registered". When
 * registered it publishes a RegisterEvent with the customer name, and any exception becomes an
 * error status instead. ShowStatus and ShowError both write StatusText and log it, setting
 * HasError to false or true so the view can tell the two apart. The remaining properties read
 * straight through to the AgentRegistration instance.
 */
namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.ViewModels
{
  using System;
  using System.ComponentModel.Composition;
  using System.Globalization;
  using Caliburn.Micro;
  using Common.AgentConfiguration;
  using Common.Integration;
  using Common.Logging;
  using Common.Utilities;
  using Configuration.Events;
  using Configuration.Resources;
  using Contracts;
  using Models;
  using Newtonsoft.Json;
  using Common;

  [Export(typeof(IRegistrationViewModel))]
  internal sealed class RegistrationViewModel : PropertyChangedBase, IRegistrationViewModel
  {
    private readonly AgentRegistration registration = new AgentRegistration();

    private bool hasError;

    private string statusText;

    [ImportingConstructor]
    public RegistrationViewModel(IEventAggregator events)
    {
      try
      {
        // Must run first: IsRegistered, CustomerName and the status text all read what this load
        // put into the registration object.
        this.registration.TryLoadRegistration();

        this.ShowStatus(this.IsRegistered ? this.StatusTextRegistered : "Not yet registered");
        if (this.IsRegistered)
        {
          // The aggregator is not stored, so this is the only message this class publishes.
          events.PublishOnUIThread(new RegisterEvent(this.CustomerName));
        }
      }
      catch (Exception ex)
      {
        // A failure at any step, including the publish, ends up as an error status.
        this.ShowError(ex);
      }
    }

    public bool IsRegistered
    {
      get { return this.registration.IsRegistered; }
    }

    public string CustomerName
    {
      get { return this.registration.CustomerName; }
    }

    public bool HasError
    {
      get { return this.hasError; }

      set
      {
        if (this.hasError != value)
        {
          this.hasError = value;
          this.NotifyOfPropertyChange(() => this.HasError);
        }
      }
    }

    public string RegistrationCode
    {
      get { return this.registration.RegistrationCode; }
    }

    public string StatusText
    {
      get
      {
        return this.statusText;
      }

      set
      {
        if (this.statusText != value)
        {
          this.statusText = value;
          this.NotifyOfPropertyChange(() => this.StatusText);
        }
      }
    }

    private void ShowStatus(string text)
    {
      // Clears the error flag before the text changes, so a normal status never shows as an error;
      // empty text is not logged.
      this.HasError = false;
      this.StatusText = text;
      if (!string.IsNullOrEmpty(text))
      {
        Logger.Log("{0}", text);
      }
    }

    private void ShowError(Exception exception)
    {
      Logger.LogError(exception);
      // The exception is logged in full, then its translated user-facing message is shown and
      // logged again through the string overload.
      this.ShowError(CommunicationService.TranslateExceptionMessage(exception));
    }

    private void ShowError(string error)
    {
      this.HasError = true;
      this.StatusText = error;
      Logger.LogError("{0}", error);
    }
    
    private string StatusTextRegistered
    {
      // Formatted on each read with the current UI culture, inserting the customer name into the
      // resource string.
      get { return string.Format(CultureInfo.CurrentUICulture, Strings.StatusTextRegistered, this.registration.CustomerName); }
    }
  }
}
