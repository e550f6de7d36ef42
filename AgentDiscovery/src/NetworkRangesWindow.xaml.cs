/*
 * Lets the user edit discovery settings in a WPF dialog: IP ranges and host addresses to scan or
 * exclude, SNMP community strings and SNMP v3 configurations. The constructor builds a new
 * DiscoverySettings from the one passed in and binds the window to it, exposing it through
 * Settings. Button states are recomputed by handlers that fire on text and selection changes.
 * Range entry goes through OnAddOrExcludeRange, which validates with CheckIpRange and then either
 * replaces the range being edited or appends a new one. Uploading on OK and loading from the
 * service run on background tasks that raise IsBusy and send UI work back through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Controls;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models;
using DiscoverySettings = ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models.DiscoverySettings;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    public partial class NetworkRangesWindow : CustomWindow
    {
        /// <summary>
        /// Set true while the upload on OK or the refresh from the service runs, and reset in their
        /// finally blocks; bool defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(NetworkRangesWindow), new FrameworkPropertyMetadata());

        /// <summary>
        /// Message shown while busy; it is assigned before IsBusy is raised.
        /// </summary>
        public static readonly DependencyProperty BusyTextProperty = DependencyProperty.Register("BusyText", typeof(string), typeof(NetworkRangesWindow), new FrameworkPropertyMetadata());

        /// <summary>
        /// Range whose text is loaded into the from/to boxes for editing, or null when new entries
        /// are being added; change it only through EditingAddressRange so the IsEditting flags stay
        /// consistent.
        /// </summary>
        private AddressRange editingAddressRange;

        /// <summary>
        /// Throws outside design mode, so runtime code must supply settings.
        /// </summary>
        public NetworkRangesWindow() //for designer only
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                throw new Exception("Default constructor is for designer only");
            }
            InitializeComponent();
        }

        public NetworkRangesWindow(DiscoverySettings settings)
        {
            this.InitializeComponent();
            this.Title = BrandingHelper.GetBrandedName(Properties.Resources.Caption_MainWindow);
            // The window works on this new object rather than on the argument.
            this.Settings = new DiscoverySettings(settings);
            this.DataContext = this.Settings;
            // Without the local service, auto-upload is turned off and loading from the service is
            // disabled.
            if (!this.Settings.CheckIsLocalServiceRunning())
            {
                this.Settings.AutoUploadOptions = false;
                this.Settings.AutoUploadScanResults = false;
                this.buttonLoadFromService.IsEnabled = false;
            }
            // These handlers keep button states and the editing range in step with user input.
            this.IPType.SelectionChanged += new SelectionChangedEventHandler(this.IPType_SelectionChanged);
            this.fromTextBox.TextChanged += new TextChangedEventHandler(this.EnableDisableRangeButtons);
            this.textBoxCommunity.TextChanged += new TextChangedEventHandler(this.EnableDisableCommunityButtons);
            this.rangeListBox.SelectionChanged += new SelectionChangedEventHandler(this.ListBoxRange_SelectionChanged);
            this.v3ConfigListBox.SelectionChanged += new SelectionChangedEventHandler(this.EnableDisableSnmpV3Buttons);
            this.listBoxCommunities.SelectionChanged += new SelectionChangedEventHandler(this.ListBoxCommunity_SelectionChanged);
            // Clearing on close also clears the IsEditting flag on any range left in edit mode.
            this.Closed += (c, d) => this.EditingAddressRange = null;
            // Initial button states are computed once here, because no change event has fired yet.
            this.EnableDisableRangeButtons(this, EventArgs.Empty);
            this.EnableDisableCommunityButtons(this, EventArgs.Empty);
            this.EnableDisableSnmpV3Buttons(this, EventArgs.Empty);
        }

        public DiscoverySettings Settings { get; private set; }

        /// <summary>
        /// Keeps at most one range flagged IsEditting. Setting the same value does nothing;
        /// otherwise the old range's flag is cleared before the new range's flag is set, and null
        /// just clears it.
        /// </summary>
        private AddressRange EditingAddressRange
        {
            get
            {
                return this.editingAddressRange;
            }
            set
            {
                if (this.editingAddressRange == value)
                    return;
                if (this.editingAddressRange != null)
                    this.editingAddressRange.IsEditting = false;
                this.editingAddressRange = value;
                if (this.editingAddressRange == null)
                    return;
                this.editingAddressRange.IsEditting = true;
            }
        }

        /// <summary>
        /// Reads the text of the newly chosen ComboBoxItem. In each branch the mode's own input is
        /// reset last, so focus ends in that mode's box. Switching to host entry also ends any
        /// range edit.
        /// </summary>
        private void IPType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((e.AddedItems[0] as ComboBoxItem).Content as string == "IPv4 Range")
            {
                this.setIPv4RangesControls(Visibility.Visible);
                this.setHostAddressControls(Visibility.Hidden);
                this.ResetHostAddressInput();
                this.ResetIpv4RangeInput();
            }
            else
            {
                this.EditingAddressRange = null;
                this.setIPv4RangesControls(Visibility.Hidden);
                this.setHostAddressControls(Visibility.Visible);
                this.ResetIpv4RangeInput();
                this.ResetHostAddressInput();
            }
        }

        /// <summary>
        /// Adding a host is enabled only when the box holds non-blank text.
        /// </summary>
        private void HostAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.buttonAddHostAddress.IsEnabled = !string.IsNullOrEmpty(this.hostAddressTextBox.Text.Trim());
        }

        /// <summary>
        /// Enter adds the host when the text is non-blank. The key is marked handled even for blank
        /// text, so it is not processed further.
        /// </summary>
        private void HostAddressTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            if (!string.IsNullOrEmpty(this.hostAddressTextBox.Text.Trim()))
                this.AddHostAddress();
            e.Handled = true;
        }

        private void AddHost_Click(object sender, RoutedEventArgs e) => this.AddHostAddress();

        /// <summary>
        /// Shows or hides every IPv4 range control with one shared value.
        /// </summary>
        private void setIPv4RangesControls(Visibility visible)
        {
            this.buttonAddRange.Visibility = this.buttonExcludeRange.Visibility = this.fromTextBox.Visibility = this.toTextBox.Visibility = this.rangeLabel.Visibility = visible;
        }

        private void setHostAddressControls(Visibility visible)
        {
            this.hostAddressTextBox.Visibility = this.buttonAddHostAddress.Visibility = visible;
        }

        /// <summary>
        /// The host text is wrapped in an AddressRange as typed. The input is cleared only on
        /// success, so rejected text stays available for correction.
        /// </summary>
        private void AddHostAddress()
        {
            if (!this.OnAddOrExcludeRange(false, new AddressRange(this.hostAddressTextBox.Text, true)))
                return;
            this.ResetHostAddressInput();
        }

        private void ResetIpv4RangeInput()
        {
            this.fromTextBox.Clear();
            this.toTextBox.Clear();
            this.fromTextBox.Focus();
        }

        private void ResetHostAddressInput()
        {
            this.hostAddressTextBox.Clear();
            this.hostAddressTextBox.Focus();
        }

        /// <summary>
        /// An empty community list gets "public" before closing. Upload happens only when
        /// auto-upload is on and something changed after load. On success DialogResult is set on
        /// the UI thread; on failure the error is shown and the window stays open.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (this.Settings.SnmpCommunities.Count == 0)
                this.Settings.SnmpCommunities.Add("public");
            if (this.Settings.AutoUploadOptions && this.Settings.SomethingChanged)
            {
                this.BusyText = Properties.Resources.UIServiceSettingsUploading;
                this.IsBusy = true;
                Task.Factory.StartNew((Action)(() =>
                {
                    try
                    {
                        this.Settings.UploadSettingsToServer();
                        this.Dispatcher.Invoke((Action)(() => this.DialogResult = true));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "[NetworkRangesWindow] Failed to uplaod settings to the server.");
                        this.ShowErrorMessage(Properties.Resources.UIErrorFailedToUploadSettingsToCloud + Environment.NewLine + ex.Message);
                    }
                    finally
                    {
                        this.Dispatcher.Invoke((Action)(() => this.IsBusy = false));
                    }
                }));
            }
            else
                this.DialogResult = true;
        }

        /// <summary>
        /// Input is cleared only when the range was accepted.
        /// </summary>
        private void AddRange_Click(object sender, RoutedEventArgs e)
        {
            if (!this.OnAddOrExcludeRange())
                return;
            this.ResetIpv4RangeInput();
        }

        /// <summary>
        /// The Add button is enabled only for non-blank, non-duplicate text, so this adds without
        /// checking again. Clearing the box fires TextChanged, which disables the button.
        /// </summary>
        private void AddCommunity_Click(object sender, RoutedEventArgs e)
        {
            string community = this.textBoxCommunity.Text.Trim();
            this.Settings.SnmpCommunities.Add(community);
            this.textBoxCommunity.Text = string.Empty;
        }

        /// <summary>
        /// At most 10 v3 configurations are allowed; with 10 already listed a warning is shown. If
        /// Settings or its list is null, count is null, the comparison is false and the editor
        /// opens.
        /// </summary>
        private void AddSnmpV3_Click(object sender, RoutedEventArgs e)
        {
            int? count = this.Settings?.SnmpV3Configurations?.Count;
            if (count >= 10)
            {
                string messageBoxText = Properties.Resources.UIWarningMaxConfigurations;
                MessageBox.Show(this, messageBoxText, this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                SnmpV3Editor snmpV3Editor = new SnmpV3Editor();
                snmpV3Editor.Owner = this;
                if (snmpV3Editor.ShowDialog() != true)
                    return;
                SnmpV3Configuration snmpV3Configuration = this.MapToConfiguration(snmpV3Editor.Profile);
                this.Settings.SnmpV3Configurations.Add(snmpV3Configuration);
            }
        }

        /// <summary>
        /// Works on a single selection and writes the edited result back at the same index, so list
        /// order is kept.
        /// </summary>
        private void EditSnmpV3_Click(object sender, RoutedEventArgs e)
        {
            if (this.v3ConfigListBox.SelectedItems.Count > 1)
                return;
            int selectedIndex = this.v3ConfigListBox.SelectedIndex;
            SnmpV3Configuration savedConfiguration = this.Settings.SnmpV3Configurations[selectedIndex];
            SnmpV3Editor snmpV3Editor = new SnmpV3Editor(savedConfiguration);
            snmpV3Editor.Owner = this;
            if (snmpV3Editor.ShowDialog() != true)
                return;
            savedConfiguration = this.MapToConfiguration(snmpV3Editor.Profile);
            this.Settings.SnmpV3Configurations[selectedIndex] = savedConfiguration;
        }

        /// <summary>
        /// Keeps an existing ConfigurationId so an edit replaces the same configuration; new
        /// profiles get a fresh GUID. Names are trimmed, a null context name becomes empty, and
        /// each password is kept only when its protocol requires it, otherwise null.
        /// </summary>
        private SnmpV3Configuration MapToConfiguration(SnmpV3Profile profile)
        {
            return new SnmpV3Configuration()
            {
                ConfigurationGuid = profile.ConfigurationId ?? Guid.NewGuid().ToString(),
                ConfigurationName = profile.ConfigurationName.Trim(),
                Username = profile.Username.Trim(),
                ContextName = (profile.ContextName ?? "").Trim(),
                AuthenticationProtocol = profile.AuthenticationProtocol.ToString(),
                PrivacyProtocol = profile.PrivacyProtocol.ToString(),
                AuthenticationPassword = profile.IsAuthPasswordRequired ? profile.EffectiveAuthPassword : null,
                PrivacyPassword = profile.IsPrivacyPasswordRequired ? profile.EffectivePrivPassword : null
            };
        }

        /// <summary>
        /// Selected items are copied to a list first, because removing them from the bound
        /// collection changes SelectedItems during enumeration. Afterwards the item before the old
        /// index is selected: deleting at index 3 selects 2; deleting at 0 selects the new first
        /// item.
        /// </summary>
        private void DeleteSnmpV3_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = this.v3ConfigListBox.SelectedIndex;
            foreach (SnmpV3Configuration configuration in Enumerable.ToList<SnmpV3Configuration>(Enumerable.OfType<SnmpV3Configuration>(this.v3ConfigListBox.SelectedItems)))
                this.Settings.SnmpV3Configurations.Remove(configuration);
            if (selectedIndex >= 0)
                this.v3ConfigListBox.SelectedIndex = Math.Max(selectedIndex - 1, 0);
        }

        private void MoveSnmpV3Up_Click(object sender, RoutedEventArgs e) => this.MoveV3Config(true);

        private void MoveSnmpV3Down_Click(object sender, RoutedEventArgs e) => this.MoveV3Config(false);

        /// <summary>
        /// Relies on the Up/Down buttons being enabled only when the target index exists. Selection
        /// follows the moved item: up from index 2 swaps 2 and 1, then selects 1.
        /// </summary>
        private void MoveV3Config(bool up)
        {
            int selectedIndex = this.v3ConfigListBox.SelectedIndex;
            int targetIndex = selectedIndex + (up ? -1 : 1);
            this.Settings.SwapSnmpV3Configurations(selectedIndex, targetIndex);
            this.v3ConfigListBox.SelectedIndex = targetIndex;
        }

        /// <summary>
        /// Same path as adding, but the range is flagged as excluded; input is cleared only on
        /// success.
        /// </summary>
        private void ExcludeRange_Click(object sender, RoutedEventArgs e)
        {
            if (!this.OnAddOrExcludeRange(true))
                return;
            this.ResetIpv4RangeInput();
        }

        private bool OnAddOrExcludeRange(bool exclude = false, AddressRange range = null)
        {
            try
            {
                if (range == null)
                    range = AddressRange.CreateFrom(this.fromTextBox.Text, this.toTextBox.Text, exclude);
                string message = this.CheckIpRange(range, this.EditingAddressRange);
                if (string.IsNullOrEmpty(message))
                {
                    long addressCount = (long)range.End - (long)range.Start + 1L;
                    if (addressCount > 65535L && !exclude)
                    {
                        string text = string.Format((IFormatProvider)CultureInfo.CurrentUICulture, Properties.Resources.LargeRangeConfirmation, new object[1]
                        {
                            addressCount
                        });
                        if (MessageBox.Show(this, text, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                            return false;
                    }
                    // When nothing is being edited, or the edited range is no longer listed,
                    // IndexOf gives -1 and the range is appended; otherwise it replaces the edited
                    // entry in place.
                    int editedIndex = this.Settings.DiscoveryRanges.IndexOf(this.EditingAddressRange);
                    if (editedIndex >= 0)
                        this.Settings.DiscoveryRanges[editedIndex] = range;
                    else
                        this.Settings.DiscoveryRanges.Add(range);
                    // Selecting the new range fires ListBoxRange_SelectionChanged, which ends edit
                    // mode after a replacement.
                    this.rangeListBox.SelectedItem = range;
                    this.rangeListBox.ScrollIntoView(range);
                    return true;
                }
                this.ShowErrorMessage(message);
                return false;
            }
            catch
            {
                this.ShowErrorMessage(Properties.Resources.UIInvalidAddressText);
                return false;
            }
        }

        private void ListBoxRangeItem_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            ListBoxItem source = sender as ListBoxItem;
            AddressRange addressRange = source == null ? null : source.Content as AddressRange;
            if (addressRange == null || !addressRange.Verified)
                return;
            // Switching to IPv4 mode first, because that handler clears the boxes; the text is
            // filled in after it.
            this.IPType.SelectedIndex = 0;
            string[] rangeParts = addressRange.ToString().Trim('(', ')').Split('-');
            if (rangeParts.Length == 0)
                return;
            this.fromTextBox.Text = rangeParts[0];
            this.toTextBox.Text = rangeParts.Length > 1 ? rangeParts[1] : "";
            this.EditingAddressRange = addressRange;
            // Focus and selection are deferred through the Dispatcher so they apply after the
            // current mouse input finishes.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.fromTextBox.Focus();
                this.fromTextBox.SelectAll();
            }));
        }

        private void ListBoxSnmpV3Item_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            this.EditSnmpV3_Click(sender, e);
        }

        /// <summary>
        /// Any selection change ends edit mode, so a later Add appends instead of replacing the
        /// previously double-clicked range.
        /// </summary>
        private void ListBoxRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.EditingAddressRange = null;
            this.EnableDisableRangeButtons(this, EventArgs.Empty);
        }

        private void ListBoxCommunity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.EnableDisableCommunityButtons(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same snapshot-then-remove pattern as v3 deletion, and the previous item is selected
        /// afterwards.
        /// </summary>
        private void DeleteRange_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = this.rangeListBox.SelectedIndex;
            foreach (AddressRange range in Enumerable.ToList<AddressRange>(Enumerable.OfType<AddressRange>(this.rangeListBox.SelectedItems)))
                this.Settings.DiscoveryRanges.Remove(range);
            if (selectedIndex >= 0)
                this.rangeListBox.SelectedIndex = Math.Max(selectedIndex - 1, 0);
        }

        /// <summary>
        /// Removes every selected community, then selects the item before the old index, or index
        /// 0.
        /// </summary>
        private void DeleteCommunity_Click(object sender, RoutedEventArgs e)
        {
            int selectedIndex = this.listBoxCommunities.SelectedIndex;
            foreach (string snmpCommunity in Enumerable.ToList<string>(Enumerable.OfType<string>(this.listBoxCommunities.SelectedItems)))
                this.Settings.SnmpCommunities.Remove(snmpCommunity);
            if (selectedIndex >= 0)
                this.listBoxCommunities.SelectedIndex = Math.Max(selectedIndex - 1, 0);
        }

        private void MoveCommunityUp_Click(object sender, RoutedEventArgs e) => this.MoveCommunity(true);

        private void MoveCommunityDown_Click(object sender, RoutedEventArgs e) => this.MoveCommunity(false);

        /// <summary>
        /// Button enabling guarantees the neighbour exists; selection follows the moved community.
        /// </summary>
        private void MoveCommunity(bool up)
        {
            int selectedIndex = this.listBoxCommunities.SelectedIndex;
            int targetIndex = selectedIndex + (up ? -1 : 1);
            this.Settings.SwapSnmpCommunities(selectedIndex, targetIndex);
            this.listBoxCommunities.SelectedIndex = targetIndex;
        }

        /// <summary>
        /// The refresh runs on a worker thread; reading the refreshed settings and changing
        /// bindings happen on the UI thread. A null result disables this button and shows an error.
        /// Otherwise the window's current v3 configurations are passed into the loaded settings,
        /// and Settings and DataContext are replaced together. Handlers read this.Settings on each
        /// call, so they follow the new object.
        /// </summary>
        public void LoadFromService_Click(object sender, RoutedEventArgs e)
        {
            this.BusyText = Properties.Resources.UIServiceSettingsRefreshing;
            this.IsBusy = true;
            Task.Factory.StartNew((Action)(() =>
            {
                try
                {
                    DiscoverySettings.RefreshServiceDiscoveryConfiguration();
                    this.Dispatcher.Invoke((Action)(() =>
                    {
                        DiscoverySettings serviceDiscoverySettings = DiscoverySettings.GetServiceDiscoverySettings();
                        if (serviceDiscoverySettings == null)
                        {
                            this.buttonLoadFromService.IsEnabled = false;
                            this.ShowErrorMessage(Properties.Resources.UIErrorFailedToLoadFromService);
                        }
                        else
                        {
                            IEnumerable<SnmpV3Configuration> configurations;
                            if (this.Settings == null)
                            {
                                configurations = Enumerable.Empty<SnmpV3Configuration>();
                            }
                            else
                            {
                                configurations = this.Settings.SnmpV3Configurations ?? Enumerable.Empty<SnmpV3Configuration>();
                            }
                            serviceDiscoverySettings.RepopulateSnmpV3Configs(configurations);
                            // Edit mode is ended before the swap, since the edited range belongs
                            // to the old range list.
                            this.EditingAddressRange = null;
                            this.Settings = new DiscoverySettings(serviceDiscoverySettings);
                            this.DataContext = this.Settings;
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[NetworkRangesWindow] Failed to load settings from the server.");
                    this.ShowErrorMessage(Properties.Resources.UIErrorFailedToRefreshFromCloud);
                }
                finally
                {
                    this.Dispatcher.Invoke((Action)(() => this.IsBusy = false));
                }
            }));
        }

        /// <summary>
        /// Hands the ranges from local network adapters to RepopulateDiscoveryRange.
        /// </summary>
        private void LoadFromNetwork_Click(object sender, RoutedEventArgs e)
        {
            this.Settings.RepopulateDiscoveryRange(AddressRange.GetIpRangesFromLocalAdaptors());
        }

        /// <summary>
        /// Each trimmed, non-blank line becomes one AddressRange. The query is lazy, so parse
        /// errors surface inside RepopulateDiscoveryRange; they and file read errors are shown as
        /// messages.
        /// </summary>
        private void LoadFromFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Filter = "Network Address Ranges (.txt)|*.txt";
            if (openFileDialog.ShowDialog(this) != true)
                return;
            try
            {
                IEnumerable<AddressRange> ranges = Enumerable.Select<string, AddressRange>(Enumerable.Where<string>(Enumerable.Select<string, string>(File.ReadAllLines(openFileDialog.FileName), (Func<string, string>)(line => line.Trim())), (Func<string, bool>)(line => !string.IsNullOrEmpty(line))), (Func<string, AddressRange>)(line => new AddressRange(line, false)));
                this.Settings.RepopulateDiscoveryRange(ranges);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the range is acceptable, otherwise the message to show. Ad hoc entries
        /// skip all checks. A reversed range is reported before the zero and all-ones checks, so a
        /// range from 0 to a lower value never reaches them. A Start of 0 gives the all-zero
        /// message.
        /// </summary>
        private string CheckIpRange(AddressRange range, AddressRange exemption)
        {
            if (range.AdhocEntry)
                return null;
            if (range.Start > range.End)
                return Properties.Resources.UIReversedRangeText;
            if (range.Start == 0U || range.End == 0U)
                return Properties.Resources.UIInvalidAllZeroText;
            if (range.Start == uint.MaxValue || range.End == uint.MaxValue)
                return Properties.Resources.UIInvalidAllFFText;
            return null;
        }

        /// <summary>
        /// Add needs text in the from box. Exclude is not offered when that text contains a colon.
        /// Delete needs a selected range.
        /// </summary>
        private void EnableDisableRangeButtons(object sender, EventArgs e)
        {
            this.buttonAddRange.IsEnabled = !string.IsNullOrEmpty(this.fromTextBox.Text);
            this.buttonExcludeRange.IsEnabled = !string.IsNullOrEmpty(this.fromTextBox.Text) && !this.fromTextBox.Text.Contains(":");
            this.buttonDeleteRange.IsEnabled = this.rangeListBox.SelectedItem != null;
        }

        /// <summary>
        /// Add needs non-blank text not already listed. Move Up/Down need exactly one selected
        /// community with a neighbour in that direction: with 3 communities and index 2 selected,
        /// Down is disabled.
        /// </summary>
        private void EnableDisableCommunityButtons(object sender, EventArgs e)
        {
            int selectedIndex = this.listBoxCommunities.SelectedIndex;
            int count = this.listBoxCommunities.SelectedItems.Count;
            string community = this.textBoxCommunity.Text.Trim();
            this.buttonAddCommunity.IsEnabled = !string.IsNullOrWhiteSpace(community) && !this.Settings.SnmpCommunities.Contains(community);
            this.buttonDeleteCommunity.IsEnabled = selectedIndex >= 0;
            this.buttonMoveCommunityUp.IsEnabled = count == 1 && selectedIndex > 0;
            this.buttonMoveCommunityDown.IsEnabled = count == 1 && selectedIndex >= 0 && selectedIndex < this.Settings.SnmpCommunities.Count - 1;
        }

        /// <summary>
        /// Edit and moving need exactly one selected configuration; Delete needs any selection.
        /// Down is disabled on the last index.
        /// </summary>
        private void EnableDisableSnmpV3Buttons(object sender, EventArgs e)
        {
            int count = this.v3ConfigListBox.SelectedItems.Count;
            int selectedIndex = this.v3ConfigListBox.SelectedIndex;
            this.buttonEditV3Config.IsEnabled = count == 1;
            this.buttonDeleteV3Config.IsEnabled = selectedIndex > -1;
            this.buttonMoveV3ConfigUp.IsEnabled = count == 1 && selectedIndex > 0;
            this.buttonMoveV3ConfigDown.IsEnabled = count == 1 && selectedIndex >= 0 && selectedIndex < this.Settings.SnmpV3Configurations.Count - 1;
        }

        /// <summary>
        /// Callable from worker threads. Off the UI thread it calls itself again through the
        /// Dispatcher and waits, so the message box is always shown on the UI thread.
        /// </summary>
        private void ShowErrorMessage(string message)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke((Delegate) new Action<string>(this.ShowErrorMessage), (object) message);
            }
            else
            {
                MessageBox.Show(this, message, this.Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CloseButtonMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Clears the change flag once the window has loaded, so changes made during construction,
        /// such as turning off auto-upload, do not trigger an upload on OK.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Settings.SomethingChanged = false;
        }

        /// <summary>
        /// Wrapper over IsBusyProperty; set it on the UI thread, as the background tasks do through
        /// the Dispatcher.
        /// </summary>
        public bool IsBusy
        {
            get => (bool) this.GetValue(NetworkRangesWindow.IsBusyProperty);
            set => this.SetValue(NetworkRangesWindow.IsBusyProperty, value);
        }

        /// <summary>
        /// Wrapper over BusyTextProperty; it is assigned before IsBusy is raised.
        /// </summary>
        public string BusyText
        {
            get => (string) this.GetValue(NetworkRangesWindow.BusyTextProperty);
            set => this.SetValue(NetworkRangesWindow.BusyTextProperty, value);
        }
    }
}
