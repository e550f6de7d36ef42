/*
 * Holds an SNMPv3 credential profile being edited in the UI, built either empty or from a stored
 * SnmpV3Configuration, and reports its validity through property change notifications and
 * IDataErrorInfo. Every setter except ContextName's raises change events for its own property and
 * for the derived flags and messages that read it, ending with IsValid, so bound indicators
 * refresh together. Stored passwords are kept apart as read-only fallbacks; the editable password
 * properties start null and take precedence once assigned. Setting authentication to None through
 * its setter also sets privacy to None.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using System.ComponentModel;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models
{
    public class SnmpV3Profile : NotifyPropertyChangedBase, IDataErrorInfo
    {
        string configurationName;
        string username;
        string contextName;

        AuthenticationProtocol authenticationProtocol;
        PrivacyProtocol privacyProtocol;
        string privacyPassword;
        string authenticationPassword;

        // Keep the original value of the entered password before it's changed
        readonly string originalPrivacyPassword;
        readonly string originalAuthenticationPassword;

        /// <summary>
        /// Starts with no id and with name, user and both passwords null, so IsValid stays false
        /// until a name and a user are filled in.
        /// </summary>
        public SnmpV3Profile()
        {
            contextName = String.Empty;
            authenticationProtocol = AuthenticationProtocol.None;
            privacyProtocol = PrivacyProtocol.None;
            ConfigurationId = null;
        }

        public SnmpV3Profile(SnmpV3Configuration config) : this()
        {
            // A null configuration or a blank guid throws ArgumentException before any state is
            // copied.
            if(config == null || String.IsNullOrWhiteSpace(config.ConfigurationGuid))
            {
                throw new ArgumentException("Invalid snmp v3 configuration");
            }

            ConfigurationId = config.ConfigurationGuid;
            // Text fields go through the setters, with null turned into an empty string.
            ConfigurationName = config.ConfigurationName == null ? "" : config.ConfigurationName;
            Username = config.Username == null ? "" : config.Username;
            ContextName = config.ContextName == null ? "" : config.ContextName;
            // Stored passwords go only to the read-only fallbacks; the password properties stay
            // null, so IsAuthPasswordChanged and IsPrivacyPasswordChanged start false.
            originalAuthenticationPassword = config.AuthenticationPassword;
            originalPrivacyPassword = config.PrivacyPassword;

            AuthenticationProtocol authProtocol;
            // Enum.TryParse here is case-sensitive and also accepts numeric text; null or empty
            // text quietly becomes None, while any other text that fails to parse is logged first.
            if(!Enum.TryParse(config.AuthenticationProtocol, out authProtocol))
            {
                authProtocol = AuthenticationProtocol.None;
                if(!String.IsNullOrEmpty(config.AuthenticationProtocol))
                {
                    Logger.LogError("Invalid AuthenticationProtocol '"+config.AuthenticationProtocol+"'. Changed to None.");
                }
            }

            PrivacyProtocol privProtocol;
            if (!Enum.TryParse(config.PrivacyProtocol, out privProtocol))
            {
                privProtocol = PrivacyProtocol.None;
                if(!String.IsNullOrEmpty(config.PrivacyProtocol))
                {
                    Logger.LogError("Invalid PrivacyProtocol '" + config.PrivacyProtocol + "'. Changed to None.");
                }
            } 
            // Both values go through the setters; an authentication value of None matches the
            // default, so that setter does nothing and leaves the privacy protocol that was just
            // assigned.
            PrivacyProtocol = privProtocol;
            AuthenticationProtocol = authProtocol;
        }

        public string ConfigurationName
        {
            get { return configurationName; }
            set
            {
                // Every setter compares first, so assigning the current value raises no
                // notifications; each change also re-raises the derived properties that read the
                // field.
                if (configurationName != value)
                {
                    configurationName = value;
                    FirePropertyChanged("ConfigurationName");
                    FirePropertyChanged("IsValid");
                }
            }
        }
        public string Username
        {
            get { return username; }
            set
            {
                if (username != value)
                {
                    username = value;
                    FirePropertyChanged("Username");
                    FirePropertyChanged("IsValid");
                }
            }
        }
        public AuthenticationProtocol AuthenticationProtocol
        {
            get { return authenticationProtocol; }
            set
            {
                if (authenticationProtocol != value)
                {
                    authenticationProtocol = value;
                    FirePropertyChanged("AuthenticationProtocol");
                    FirePropertyChanged("IsAuthenticationProtocolSet");
                    FirePropertyChanged("IsAuthPasswordRequired");
                    FirePropertyChanged("IsAuthenticationPasswordValid");
                    FirePropertyChanged("InvalidAuthPasswordMessage");

                    // Runs only on an actual change to None; privacy is cleared through its own
                    // setter, so its notifications fire before IsValid below.
                    if(value == AuthenticationProtocol.None)
                    {
                        PrivacyProtocol = PrivacyProtocol.None;
                    }

                    FirePropertyChanged("IsValid");
                }
            }
        }
        public string AuthenticationPassword
        {
            get { return authenticationPassword; }
            set
            {
                if (authenticationPassword != value)
                {
                    authenticationPassword = value;
                    FirePropertyChanged("AuthenticationPassword");
                    FirePropertyChanged("IsAuthPasswordChanged");
                    FirePropertyChanged("IsAuthenticationPasswordValid");
                    FirePropertyChanged("InvalidAuthPasswordMessage");
                    FirePropertyChanged("IsValid");
                }
            }
        }
        public PrivacyProtocol PrivacyProtocol
        {
            get { return privacyProtocol; }
            set
            {
                if (privacyProtocol != value)
                {
                    privacyProtocol = value;
                    FirePropertyChanged("PrivacyProtocol");
                    FirePropertyChanged("IsPrivacyPasswordRequired");
                    FirePropertyChanged("IsPrivacyPasswordValid");
                    FirePropertyChanged("InvalidPrivacyPasswordMessage");
                    FirePropertyChanged("IsValid");
                }
            }
        }
        public string PrivacyPassword
        {
            get { return privacyPassword; }
            set
            {
                if (privacyPassword != value)
                {
                    privacyPassword = value;
                    FirePropertyChanged("PrivacyPassword");
                    FirePropertyChanged("IsPrivacyPasswordChanged");
                    FirePropertyChanged("IsPrivacyPasswordValid");
                    FirePropertyChanged("InvalidPrivacyPasswordMessage");
                    FirePropertyChanged("IsValid");
                }
            }
        }
        public string ContextName
        {
            get { return contextName; }
            set
            {
                if (contextName != value)
                {
                    contextName = value;
                    // Context name is optional: it feeds no derived property and no validation.
                    FirePropertyChanged("ContextName");
                }
            }
        }


        /// <summary>
        /// True after any assignment, even an empty string; a stored original password alone does
        /// not count.
        /// </summary>
        public bool IsAuthPasswordChanged
        {
            get { return authenticationPassword != null; }
        }
        public bool IsPrivacyPasswordChanged 
        { 
            get { return privacyPassword != null; } 
        }

        public bool IsAuthenticationProtocolSet
        {
            get { return authenticationProtocol != AuthenticationProtocol.None; }
        }
        /// <summary>
        /// Same test as IsAuthenticationProtocolSet; the protocol setter raises both together.
        /// </summary>
        public bool IsAuthPasswordRequired
        {
            get { return authenticationProtocol != AuthenticationProtocol.None; }
        }
        public bool IsPrivacyPasswordRequired
        {
            get { return privacyProtocol != PrivacyProtocol.None; }
        }

        public bool IsAuthenticationPasswordValid
        {
            get
            {
                // Checks the effective password, which is the entered value first and the stored
                // original as fallback; if both are null the lifted comparison is false. For
                // example, with a protocol set, nothing entered and a stored password of seven
                // characters, the result is false.
                return !IsAuthPasswordRequired || EffectiveAuthPassword?.Length >= 8;
            }
        }
        public bool IsPrivacyPasswordValid 
        { 
            get 
            {
                // Same rule for privacy, checked against the entered or stored privacy password.
                return !IsPrivacyPasswordRequired || EffectivePrivPassword?.Length >= 8;
            }
        }
        public bool IsValid
        {
            get
            {
                // Context name and the protocols themselves are not checked; only name, user and
                // the two password rules decide.
                return 
                    !string.IsNullOrWhiteSpace(configurationName) &&
                    !string.IsNullOrWhiteSpace(username) &&
                    IsAuthenticationPasswordValid &&
                    IsPrivacyPasswordValid;
            }
        }
        public string InvalidAuthPasswordMessage
        {
           get 
           {
                var message = string.Empty;
                if (!IsAuthenticationPasswordValid)
                {
                    // Runs only when invalid: an effective password that is null or empty gets the
                    // required text, and one of 1 to 7 characters gets the length text; a valid
                    // password gives an empty string.
                    if (String.IsNullOrEmpty(EffectiveAuthPassword))
                    {
                        message = Resources.UIAuthPasswordRequiredText;
                    }
                    else if (EffectiveAuthPassword?.Length < 8)
                    {
                        message = Resources.UIMin8PasswordLengthText;
                    }
                }
               return message; 
           }
        }
        public string InvalidPrivacyPasswordMessage
        {
            get 
            {
                var message = string.Empty;
                // Mirrors the authentication message, keyed on the privacy protocol and password.
                if (!IsPrivacyPasswordValid)
                {
                    if (String.IsNullOrEmpty(EffectivePrivPassword))
                    {
                        message = Resources.UIPrivacyPasswordRequiredText;
                    }
                    else if (EffectivePrivPassword?.Length < 8)
                    {
                        message = Resources.UIMin8PasswordLengthText;
                    }
                }
               return message; 
            }
        }

        /// <summary>
        /// Null for profiles made with the parameterless constructor, otherwise the configuration's
        /// guid.
        /// </summary>
        public string ConfigurationId { get; private set; }
        /// <summary>
        /// Only null falls back, so an empty string entered by the user hides the stored password
        /// and counts as missing.
        /// </summary>
        internal string EffectiveAuthPassword => authenticationPassword ?? originalAuthenticationPassword;
        internal string EffectivePrivPassword => privacyPassword ?? originalPrivacyPassword;

        /// <summary>
        /// No object-level error; every message comes from the per-property indexer.
        /// </summary>
        string IDataErrorInfo.Error => null;
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Name and user fall through to null when filled, ContextName and unknown columns
                // give null, and the password columns give their message, which is empty when
                // valid.
                if (columnName == nameof(ConfigurationName) && string.IsNullOrWhiteSpace(ConfigurationName))
                {
                    return Resources.UITitleRequiredText;
                }
                else if (columnName == nameof(Username) && string.IsNullOrWhiteSpace(Username))
                {
                    return Resources.UIUsernameRequiredText;
                }
                else if (columnName == nameof(AuthenticationPassword))
                {
                    return InvalidAuthPasswordMessage;
                }
                else if (columnName == nameof(PrivacyPassword))
                {
                    return InvalidPrivacyPasswordMessage;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
