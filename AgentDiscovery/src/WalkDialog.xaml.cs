using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.Networking;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for WalkDialog.xaml
    /// </summary>
    public partial class WalkDialog : CustomWindow
    {
        /// <summary>
        /// A single save dialog is created with the window and reused on every browse, so the same
        /// instance's settings carry over between uses.
        /// </summary>
        private SaveFileDialog dialog;
        private string snmpAssetIPPattern = @"^(?<ip>(?:(?:[0-9]{0,3})\.){3}(?:[0-9]{0,3}))$";
        private string snmpAssetHostnamePattern = @"^(?<hostname>(?:[a-zA-z0-9\-]*\.?)+)";

        public WalkDialog() : base()
        {
            InitializeComponent();
            dialog = new SaveFileDialog();
        }

        /// <summary>
        /// DependencyProperty for the file to save the walk report to
        /// </summary>
        public static readonly DependencyProperty FileNameProperty = DependencyProperty.Register("FileName", typeof(String), typeof(WalkDialog), new FrameworkPropertyMetadata());

        /// <summary>
        /// DependencyProperty for the network address of the device to walk
        /// </summary>
        public static readonly DependencyProperty NetworkAddressProperty = DependencyProperty.Register("NetworkAddress", typeof(String), typeof(WalkDialog), new FrameworkPropertyMetadata());

        /// <summary>
        /// DependencyProperty for the snmp port number
        /// </summary>
        public static readonly DependencyProperty SnmpPortProperty = DependencyProperty.Register("SnmpPort", typeof(Int32), typeof(WalkDialog), new FrameworkPropertyMetadata());

        /// <summary>
        /// DependencyProperty for the http port number
        /// </summary>
        public static readonly DependencyProperty WebPortProperty = DependencyProperty.Register("WebPort", typeof(Int32), typeof(WalkDialog), new FrameworkPropertyMetadata());

        /// <summary>
        /// DependencyProperty for the SNMP community name
        /// </summary>
        public static readonly DependencyProperty CommunityProperty = DependencyProperty.Register("Community", typeof(String), typeof(WalkDialog), new FrameworkPropertyMetadata());

        /// <summary>
        /// The directory where the "Save As..." dialog should start.
        /// </summary>
        public String InitialDirectory { get; set; }

        /// <summary>
        /// Checks the address first and the report file second, stopping at the first failure. On
        /// success errorMessage stays empty.
        /// </summary>
        private bool ValidateInput(out string errorMessage)
        {
            bool isValid = true;
            errorMessage = "";

            IPAddress ipAddr;
            // A literal IP is tried before any name lookup, so an input that already parses as an
            // address never goes to the resolver.
            if (String.IsNullOrEmpty(NetworkAddress) || !(TryParseIPAddress(NetworkAddress, out ipAddr) || TryParseHostname(NetworkAddress, out ipAddr)))
            {
                errorMessage = Properties.Resources.UIInvalidAddressText;
                return false;
            }

            // IPAddress is set as soon as the address passes, even if the file check below then
            // fails.
            IPAddress = ipAddr;
            
            if (!Utilities.VerifyScanResultFilename(FileName, out errorMessage))
            {
                isValid = false;
                // The newline and the verifier's own message are passed as format arguments 0 and
                // 1.
                errorMessage = String.Format(System.Globalization.CultureInfo.CurrentUICulture, Properties.Resources.UIResultWriteErrorText, Environment.NewLine, errorMessage);
                return false;
            }

            return isValid;
        }
        
        private bool TryParseIPAddress(string asset, out IPAddress addr)
        {
            Match ipmatch = Regex.Match(asset, snmpAssetIPPattern, RegexOptions.IgnoreCase);
            if (ipmatch == null || !ipmatch.Success)
            {
                addr = IPAddress.None;
                return false;
            }

            return IPAddress.TryParse(ipmatch.Groups["ip"].Value, out addr);
        }

        private bool TryParseHostname(string asset, out IPAddress addr)
        {
            bool resolved = false;
            // addr stays IPAddress.None when the pattern does not match.
            addr = IPAddress.None;

            Match hostnamematch = Regex.Match(asset, snmpAssetHostnamePattern, RegexOptions.IgnoreCase);
            if (hostnamematch != null && hostnamematch.Success)
            {
                resolved = NetworkHelper.TryResolveHostnameToIPAddress(hostnamematch.Groups["hostname"].Value, out addr);
            }

            // Returns the resolver's result unchanged.
            return resolved;
        }

        /// <summary>
        /// Get or set the file to write the data to
        /// </summary>
        public String FileName
        {
            get { return (String)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }

        /// <summary>
        /// Get or set the address of the device to walk
        /// </summary>
        public String NetworkAddress
        {
            get { return (String)GetValue(NetworkAddressProperty); }
            set { SetValue(NetworkAddressProperty, value); }
        }

        /// <summary>
        /// Get or set the SNMP community name
        /// </summary>
        public String Community
        {
            get { return (String)GetValue(CommunityProperty); }
            set { SetValue(CommunityProperty, value); }
        }

        /// <summary>
        /// Get or set the SNMP port number
        /// </summary>
        public Int32 SnmpPort
        {
            get { return (Int32)GetValue(SnmpPortProperty); }
            set { SetValue(SnmpPortProperty, value); }
        }

        /// <summary>
        /// Get or set the web port number
        /// </summary>
        public Int32 WebPort
        {
            get { return (Int32)GetValue(WebPortProperty); }
            set { SetValue(WebPortProperty, value); }
        }

        /// <summary>
        /// Returns the IP address of the device to walk
        /// </summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// Display an error dialog
        /// </summary>
        public void ShowErrorMessage(string message)
        {
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #region Event Handlers
        /// <summary>
        /// Open a file dialog to get a filename for the scan results.
        /// </summary>
        public void ShowFileDialog(object sender, RoutedEventArgs e)
        {
            string newFile;
            // A bare file name or an empty FileName gives no directory, so browsing falls back to
            // InitialDirectory.
            string directory = System.IO.Path.GetDirectoryName(FileName);
            if (string.IsNullOrEmpty(directory))
                directory = InitialDirectory;

            // FileName changes only when the user confirms a file in the dialog.
            if (Utilities.GetSaveFilename(dialog, System.IO.Path.GetFileName(FileName), directory, "zip", "Device Walk files (*.zip)|*.zip", out newFile, true, true, false))
                FileName = newFile;
        }

        /// <summary>
        /// Try to populate the device and log file data from the UI fields.
        /// </summary>
        public void Start_Clicked(object sender, RoutedEventArgs e)
        {
            string errorMessage;
            if (ValidateInput(out errorMessage))
            {
                // Setting DialogResult closes the modal dialog. On failure it stays open so the
                // user can correct the input.
                DialogResult = true;
            }
            else
            {
                ShowErrorMessage(errorMessage);
            }
        }
        #endregion Event Handlers

        /// <summary>
        /// This runs on every activation, not just the first, so returning to the window always
        /// puts focus and the caret at the end of the file name.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            FileNameTextBox.Focus();
            FileNameTextBox.CaretIndex = FileNameTextBox.Text.Length;
            // Scrolling keeps the end of a long path, where the file name is, in view.
            FileNameTextBox.ScrollToEnd();
        }
    }
}
