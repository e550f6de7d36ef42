/*
 * Dialog for editing an SNMPv3 profile, either blank or built from an existing
 * SnmpV3Configuration. The profile is set as DataContext before the XAML loads. Each password text
 * box starts empty when its protocol is None and holds fixed placeholder text otherwise. The first
 * key press or right click in a password box clears that text and the profile's password. Until
 * the profile reports the password changed, every focus selects the whole box. Typed text is
 * copied into the profile only once it reports the change.
 */
using System.Windows;
using System.Windows.Controls;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for SnmpV3Editor.xaml
    /// </summary>
    public partial class SnmpV3Editor : CustomWindow
    {
        public SnmpV3Editor()
        {
            Profile = new SnmpV3Profile();
            // DataContext is assigned before InitializeComponent so bindings created while the
            // XAML loads already resolve against Profile.
            DataContext = Profile;
            InitializeComponent();

            InitializePasswordTextChangedEvent();
            titleTextBox.Focus();
        }

        public SnmpV3Editor(SnmpV3Configuration config)
        {
            Profile = new SnmpV3Profile(config);
            DataContext = Profile;
            InitializeComponent();

            InitializePasswordTextChangedEvent();
            titleTextBox.Focus();
        }

        public SnmpV3Profile Profile { get; }

        private void InitializePasswordTextChangedEvent()
        {
            // Detaching first means setting the placeholder does not fire
            // AuthenticationPassword_Changed; the handler is attached again only after both
            // placeholders are set.
            authPassTextBox.TextChanged -= AuthenticationPassword_Changed;
            // The placeholder stands in for an existing password; the stored password itself is
            // never written into the box.
            authPassTextBox.Text = Profile.AuthenticationProtocol == AuthenticationProtocol.None ? "" : "fakepassword";
            // The clear and select-all handlers attached here each detach themselves later, so
            // they act only until the user starts editing.
            authPasswordBox.PreviewKeyDown += OnAuthPasswordKeyDown;
            authPasswordBox.PreviewMouseRightButtonDown += OnAuthPasswordKeyDown; //So that the Cut or Paste context menu will worked
            authPasswordBox.GotKeyboardFocus += OnAuthPasswordFocused;
            authPasswordBox.GotMouseCapture += OnAuthPasswordFocused;

            privPassTextBox.TextChanged -= PrivacyPassword_Changed;
            privPassTextBox.Text = Profile.PrivacyProtocol == PrivacyProtocol.None ? "" : "fakepassword";
            privPasswordBox.PreviewKeyDown += OnPrivacyPasswordKeyDown;
            privPasswordBox.PreviewMouseRightButtonDown += OnPrivacyPasswordKeyDown; //So that the Cut or Paste context menu will worked
            privPasswordBox.GotKeyboardFocus += OnPrivacyPasswordFocused;
            privPasswordBox.GotMouseCapture += OnPrivacyPasswordFocused;

            // Reattached last, so only edits made after construction reach the text-changed
            // handlers.
            authPassTextBox.TextChanged += AuthenticationPassword_Changed;
            privPassTextBox.TextChanged += PrivacyPassword_Changed;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        //To make textboxed in the WPF get select all text when first time get focused
        //https://stackoverflow.com/questions/2369986/wpf-select-all-in-textbox-on-focused-event
        private void OnAuthPasswordFocused(object sender, RoutedEventArgs e)
        {
            // Until the profile reports a changed password, each focus selects all text so typing
            // replaces it. Once it is changed, both focus handlers detach and later clicks keep
            // the caret.
            if (Profile.IsAuthPasswordChanged)
            {
                authPasswordBox.GotKeyboardFocus -= OnAuthPasswordFocused;
                authPasswordBox.GotMouseCapture -= OnAuthPasswordFocused;
            }
            else
            {
                authPasswordBox.SelectAll();
            }
        }

        private void OnPrivacyPasswordFocused(object sender, RoutedEventArgs e)
        {
            // Same rule as the authentication box, driven by IsPrivacyPasswordChanged.
            if (Profile.IsPrivacyPasswordChanged)
            {
                privPasswordBox.GotKeyboardFocus -= OnPrivacyPasswordFocused;
                privPasswordBox.GotMouseCapture -= OnPrivacyPasswordFocused;
            }
            else
            {
                privPasswordBox.SelectAll();
            }
        }

        private void OnAuthPasswordKeyDown(object sender, RoutedEventArgs e)
        {
            // Shared by key and right-button events. The first event wipes the placeholder and the
            // profile's password, then detaches so later input is not wiped again.
            authPassTextBox.Text = string.Empty;
            Profile.AuthenticationPassword = string.Empty;
            authPasswordBox.PreviewKeyDown -= OnAuthPasswordKeyDown;
            authPasswordBox.PreviewMouseRightButtonDown -= OnAuthPasswordKeyDown;
        }

        private void OnPrivacyPasswordKeyDown(object sender, RoutedEventArgs e)
        {
            privPassTextBox.Text = string.Empty;
            Profile.PrivacyPassword = string.Empty;
            privPasswordBox.PreviewKeyDown -= OnPrivacyPasswordKeyDown;
            privPasswordBox.PreviewMouseRightButtonDown -= OnPrivacyPasswordKeyDown;
        }

        private void AuthenticationPassword_Changed(object sender, RoutedEventArgs e)
        {
            // Box text is ignored until the profile reports the password changed; after that,
            // every edit is copied into Profile.AuthenticationPassword.
            if (Profile.IsAuthPasswordChanged)
            {
                Profile.AuthenticationPassword = authPassTextBox.Text;
            }
        }

        private void PrivacyPassword_Changed(object sender, RoutedEventArgs e)
        {
            if (Profile.IsPrivacyPasswordChanged)
            {
                Profile.PrivacyPassword = privPassTextBox.Text;
            }
        }
    }
}
