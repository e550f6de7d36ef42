/*
 * Shows discovered devices in a list. The list reads from a private ObservableCollection through
 * its default collection view, which a text search and a valid/invalid filter narrow together.
 * AddDiscoveredDevice adds devices and Reset clears them. A change to the data, or to either
 * filter in its handlers, refreshes the view so FilterDeviceItem runs again over every item. Row
 * actions open a modal detail dialog, open a browser to the device, copy its JSON, or raise
 * DeviceWalkRequested and ExportDevicesRequested for a host to handle, while dependency properties
 * carry scan and registration state.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Events;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for GridWindow.xaml
    /// </summary>
    public partial class GridWindow : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// DataContext is set to the control itself before InitializeComponent, so XAML bindings
        /// resolve against this control's own properties; every step after it needs the named
        /// elements that InitializeComponent creates.
        /// </summary>
        public GridWindow()
        {
            this.DataContext = this;
            InitializeComponent();

            AddSortBinding();

            // Wrapping SnmpDevices in its default view lets FilterDeviceItem hide items without
            // removing them; ResetDisplayFilterContextMenu then checks the first menu entry and
            // sets the type filter to All.
            devicesView = CollectionViewSource.GetDefaultView(SnmpDevices);
            devicesView.Filter = FilterDeviceItem;
            ResetDisplayFilterContextMenu();
            dataGrid.ItemsSource = devicesView;
        }

        /// <summary>
        /// A new value re-lays out the columns at once only while the control is visible; otherwise
        /// it is used the next time dataGrid_SizeChanged_1 runs. Assigning the current value does
        /// nothing.
        /// </summary>
        public bool IncludeHostname 
        {
            get => includeHostname; 
            set { 
                if (includeHostname != value)
                {
                    includeHostname = value;
                    if (this.Visibility == Visibility.Visible)
                    {
                        // The width handler reads neither argument, so a null SizeChangedEventArgs
                        // is accepted.
                        dataGrid_SizeChanged_1(dataGrid, null);
                    }
                }
            }
        }

        /// <summary>
        /// Refresh re-runs FilterDeviceItem over all items, so a device that fails the current
        /// search or type filter is stored but stays hidden.
        /// </summary>
        public void AddDiscoveredDevice(Device device)
        {
            SnmpDevices.Add(device);
            devicesView.Refresh();
        }

        private void ClearDeviceData()
        {
            SnmpDevices.Clear();
            devicesView.Refresh();
        }

        /// <summary>
        /// An item shows only when it passes both the search text, trimmed here so surrounding
        /// spaces are ignored, and the display type; an object that is not a Device is always
        /// hidden.
        /// </summary>
        private bool FilterDeviceItem(object obj)
        {
            Device device = obj as Device;
            if (device == null)
                return false;

            bool bySearch = filterDeviceBySearch(device, deviceSearchFilter.Trim());
            bool byDisplayType = filterByDisplayType(device, deviceTypeFilter);
                       
            return bySearch && byDisplayType;
        }

        /// <summary>
        /// An empty filter matches everything. Otherwise the lower-cased text is sought as a
        /// substring of SystemName, Model, Make, SerialNumber and Hostname, each lower-cased with
        /// null read as empty, and of IPAddress as stored; for example "hp" matches a Make of "HP".
        /// </summary>
        private bool filterDeviceBySearch(Device device, string filterStr)
        {
            if (string.IsNullOrEmpty(filterStr))
                return true;

            filterStr = filterStr.ToLower();
            if ((device.SystemName ?? "").ToLower().Contains(filterStr) ||
               (device.Model ?? "").ToLower().Contains(filterStr) ||
               (device.Make ?? "").ToLower().Contains(filterStr) ||
               (device.SerialNumber ?? "").ToLower().Contains(filterStr) ||
               (device.Hostname ?? "").ToLower().Contains(filterStr) ||
               (device.IPAddress ?? "").ToString().Contains(filterStr))
                return true;

            return false;
        }

        /// <summary>
        /// The local isValid is true when FilteredReason has a value. Valid keeps devices whose
        /// FilteredReason is null, Invalid keeps those whose FilteredReason is set, and All or any
        /// other value keeps every device.
        /// </summary>
        private bool filterByDisplayType(Device device, DeviceDisplayType type)
        {
            bool filter = true;
            bool isValid = device.FilteredReason.HasValue;
            switch (type)
            {
                case DeviceDisplayType.Valid:
                    if (isValid == false)
                        filter = true;
                    else
                        filter = false;
                    break;
                case DeviceDisplayType.Invalid:
                    if (isValid == false)
                        filter = false;
                    else
                        filter = true;
                    break;
                case DeviceDisplayType.All:
                default:
                    break;
            }
            return filter;
        }

        /// <summary>
        /// Removes all devices, clears three of the state flags (IsScanCompleted's setter also
        /// disables its context-menu entry) and returns the display filter to All with the first
        /// menu entry checked. The search text is left unchanged.
        /// </summary>
        public void Reset()
        {
            ClearDeviceData();
            this.IsScanCompleted = false;
            this.ScanSuccess = false;
            this.HasInvalidDevice = false;
            ResetDisplayFilterContextMenu();
        }
        
        /// <summary>
        /// Opens details for the first selected row only; with nothing selected, the double-click
        /// is consumed and nothing opens.
        /// </summary>
        private void Row_DoubleClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (dataGrid.SelectedItems.Count > 0)
            {
                Device selectedItem = (Device)dataGrid.SelectedItems[0];
                DisplayPrinterDetail(selectedItem);
            }
        }

        /// <summary>
        /// The device comes from the clicked hyperlink's DataContext, the row it sits in, not from
        /// the grid's selection.
        /// </summary>
        private void DG_PrinterItem_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Device dc = (Device)(e.OriginalSource as Hyperlink).DataContext;
            DisplayPrinterDetail(dc);
        }

        /// <summary>
        /// The dialog is owned by the window hosting this control and shown modally, so this call
        /// returns only after the user closes it.
        /// </summary>
        private void DisplayPrinterDetail(Device device)
        {
            var window = new PrinterDetail
            {
                Owner = Window.GetWindow(this),
                DataContext = device,
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Prefers Hostname and falls back to IPAddress, builds an http URL and opens it with the
        /// shell's default handler. A device with neither value, or a host that does not form an
        /// absolute URI, does nothing; a failure to start the process is reported in a message box.
        /// </summary>
        private void DG_PrinterWeb_Click(object sender, RoutedEventArgs e)
        {
            Device dc = (Device)(e.OriginalSource as Hyperlink).DataContext;

            string hostUri = (string.IsNullOrEmpty(dc.Hostname)) ? dc.IPAddress : dc.Hostname;
            Uri uri;
            if (!string.IsNullOrEmpty(hostUri) && Uri.TryCreate($"http://{ProxyConfiguration.GetUriSafeHost(hostUri)}", UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(Window.GetWindow(this), "Cannot open a web browser to the printer.");
                    }
                }
            }
            e.Handled = true;
        }

        private void DGItem_SNMPWalk_Click(object sender, RoutedEventArgs e)
        {
            Device device = (Device)dataGrid.SelectedItems[0];
            if (device != null)
                OnDeviceWalkRequested(device);
        }

        private void DGItem_Copy_Click(object sender, RoutedEventArgs e)
        {
            Device device = (Device)dataGrid.SelectedItems[0];
            if (device != null)
            {
                string json = device.ToJson();
                Clipboard.SetData(DataFormats.Text, Utilities.IndentJson(json));
            }
        }

        private void ExportDevicesToFile_Click(object sender, RoutedEventArgs e)
        {
            OnExportDevicesRequested(DeviceExportType.ToLocalFile);
        }

        private void ExportDevicesToServer_Click(object sender, RoutedEventArgs e)
        {
            OnExportDevicesRequested(DeviceExportType.ToMPS);
        }

        /// <summary>
        /// Raises the walk request with no device, which lets handlers tell this request apart from
        /// the per-row one.
        /// </summary>
        private void DG_SNMPWalk_Click(object sender, RoutedEventArgs e)
        {
            OnDeviceWalkRequested(null);
        }

        public event EventHandler<DeviceWalkEventArgs> DeviceWalkRequested;
        /// <summary>
        /// The delegate is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot leave a null delegate to invoke.
        /// </summary>
        private void OnDeviceWalkRequested(Device device)
        {
            EventHandler<DeviceWalkEventArgs> handler = DeviceWalkRequested;
            if (handler != null)
                handler(this, new DeviceWalkEventArgs(device));
        }
        

        public event EventHandler<ExportDevicesEventArgs> ExportDevicesRequested;
        public void OnExportDevicesRequested(DeviceExportType type)
        {
            EventHandler<ExportDevicesEventArgs> handler = ExportDevicesRequested;
            if (handler != null)
                handler(this, new ExportDevicesEventArgs(type));
        }
        
        /// <summary>
        /// Stores the raw text, with null turned into empty, and enables the clear button only when
        /// there is text. Trimming happens later in FilterDeviceItem, so text of only spaces
        /// enables the button but filters nothing.
        /// </summary>
        private void DeviceSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            deviceSearchFilter = deviceSearchTextBox.Text;
            if (deviceSearchFilter == null)
                deviceSearchFilter = string.Empty;

            clearSearchBtn.IsEnabled = !string.IsNullOrEmpty(deviceSearchFilter);
            devicesView.Refresh();
        }

        /// <summary>
        /// Clears both the text box and the stored filter, then refreshes so every device passes
        /// the search again.
        /// </summary>
        private void ClearSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            clearSearchBtn.IsEnabled = false;
            deviceSearchTextBox.Text = deviceSearchFilter = string.Empty;
            devicesView.Refresh();
        }

        /// <summary>
        /// devicesView is assigned only after InitializeComponent, so a selection change raised
        /// while the XAML loads finds it null and is ignored. The chosen item's text is matched
        /// against resource strings, and anything else means All. This handler and
        /// DisplayFilterMenuItem_Click both write deviceTypeFilter; whichever ran last decides.
        /// </summary>
        private void DeviceDisplayType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (devicesView != null)
            {
                var combo = sender as ComboBox;
                string selectedItem = ((ComboBoxItem)combo.SelectedItem).Content.ToString();
                if (selectedItem == Properties.Resources.ValidDeviceRadioButtonText)
                {
                    deviceTypeFilter = DeviceDisplayType.Valid;
                }
                else if (selectedItem == Properties.Resources.InvalidDeviceRadioButtonText)
                {
                    deviceTypeFilter = DeviceDisplayType.Invalid;
                }
                else
                {
                    deviceTypeFilter = DeviceDisplayType.All;
                }
                devicesView.Refresh();
            }
        }

        /// <summary>
        /// Opens the export menu from the control's resources just below the button; without that
        /// resource the click does nothing.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            
            var contextMenu = this.Resources["ButtonExportContextMenu"] as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = btnExport;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }            
        }

        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            var contextMenu = this.Resources["DisplayFilterContextMenu"] as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = btnFilter;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Makes the filter menu act as a radio group: the clicked entry is checked and the
        /// previous one cleared, while clicking the already-checked entry changes nothing else. The
        /// entry's Name, compared without case, selects the filter; any other name means All.
        /// LastDisplayFilterMenuItem must already be set by ResetDisplayFilterContextMenu.
        /// </summary>
        private void DisplayFilterMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            
            menuItem.IsChecked = true;
            if (LastDisplayFilterMenuItem != menuItem)
            {

                LastDisplayFilterMenuItem.IsChecked = false;

                LastDisplayFilterMenuItem = menuItem;

                string menuName = menuItem.Name;
                if (menuName.Equals("ValidDevices", StringComparison.OrdinalIgnoreCase))
                {
                    deviceTypeFilter = DeviceDisplayType.Valid;
                }
                else if (menuName.Equals("InvalidDevices", StringComparison.OrdinalIgnoreCase))
                {
                    deviceTypeFilter = DeviceDisplayType.Invalid;
                }
                else
                {
                    deviceTypeFilter = DeviceDisplayType.All;
                }

                devicesView.Refresh();
            }
        }

        /// <summary>
        /// Each column gets a sort binding whose path is its header text, so the cast requires
        /// every header to be a string; DeviceSorter is registered as the grid's custom sorter.
        /// </summary>
        private void AddSortBinding()
        {
            GridView customerGridView = (GridView)dataGrid.View;
            for (int i = 1; i <= customerGridView.Columns.Count; i++)
            {
                GridViewColumn column = customerGridView.Columns[i - 1];
                ListViewSorter.SetSortBindingMember(column, new Binding((string)column.Header));
            }
            ListViewSorter.SetCustomSorter(this.dataGrid, new DeviceSorter());
        }

        /// <summary>
        /// The first filter entry is the default: it is checked and remembered, every other entry
        /// is unchecked, and the filter becomes All whichever entry is first. Without the menu
        /// resource, only the filter is reset.
        /// </summary>
        private void ResetDisplayFilterContextMenu()
        {
            var contextMenu = this.Resources["DisplayFilterContextMenu"] as ContextMenu;
            if (contextMenu != null)
            {
                for (int i = 0; i < contextMenu.Items.Count; i++)
                {
                    MenuItem item = contextMenu.Items[i] as MenuItem;
                    if (i == 0)
                    {
                        item.IsChecked = true;
                        LastDisplayFilterMenuItem = item;
                    }
                    else
                        item.IsChecked = false;
                }

            }
            deviceTypeFilter = DeviceDisplayType.All;
        }

        public bool IsAgentRegistered
        {
            get { return (bool)GetValue(IsAgentRegisteredProperty); }
            set { SetValue(IsAgentRegisteredProperty, value); }
        }

        public static readonly DependencyProperty IsAgentRegisteredProperty = DependencyProperty.Register("IsAgentRegistered", typeof(bool),
        typeof(GridWindow), new FrameworkPropertyMetadata());

        /// <summary>
        /// The setter also enables or disables the third item of ItemContextMenu. Only assignments
        /// through this wrapper do that; a binding or a direct SetValue bypasses it.
        /// </summary>
        public bool IsScanCompleted
        {
            get { return (bool)GetValue(IsScanCompletedProperty); }
            set
            {
                SetValue(IsScanCompletedProperty, value);
                var item = (this.Resources["ItemContextMenu"] as ContextMenu).Items[2] as MenuItem;
                item.IsEnabled = value;
            }
        }

        public static readonly DependencyProperty IsScanCompletedProperty = DependencyProperty.Register("IsScanCompleted", typeof(bool),
         typeof(GridWindow), new FrameworkPropertyMetadata());

        public bool ScanSuccess   
        {
            get { return (bool)GetValue(ScanSuccessProperty); }
            set
            {
                SetValue(ScanSuccessProperty, value);
            }
        }

        public static readonly DependencyProperty ScanSuccessProperty = DependencyProperty.Register("ScanSuccess", typeof(bool),
         typeof(GridWindow), new FrameworkPropertyMetadata());

        public bool IsPostingServer
        {
            get { return (bool)GetValue(IsPostingServerProperty); }
            set { SetValue(IsPostingServerProperty, value); }
        }

        public static readonly DependencyProperty IsPostingServerProperty = DependencyProperty.Register("IsPostingServer", typeof(bool),
        typeof(GridWindow), new FrameworkPropertyMetadata());

        public bool HasInvalidDevice 
        {
            get { return (bool)GetValue(HasInvalidDeviceProperty); }
            set
            {
                SetValue(HasInvalidDeviceProperty, value);
            }
        }

        public static readonly DependencyProperty HasInvalidDeviceProperty = DependencyProperty.Register("HasInvalidDevice", typeof(bool),
        typeof(GridWindow), new FrameworkPropertyMetadata());

        public bool HasValidDevice { 
            get { return (bool)GetValue(HasValidDeviceProperty); }
            set { SetValue(HasValidDeviceProperty, value); }
        }

        public static readonly DependencyProperty HasValidDeviceProperty = DependencyProperty.Register("HasValidDevice", typeof(bool),
        typeof(GridWindow), new FrameworkPropertyMetadata());

        /// <summary>
        /// Computed on each read from three dependency properties; it raises no change notification
        /// of its own when any of them changes.
        /// </summary>
        public bool UploadToServerAvailable
        {
            get
            {
                return (this.IsAgentRegistered && this.HasValidDevice && !this.IsPostingServer);
            }
        }
        #region private data

        private ObservableCollection<Device> SnmpDevices = new ObservableCollection<Device>();
        private ICollectionView devicesView;
        private bool includeHostname = true;
        /// <summary>
        /// Both fields are read by FilterDeviceItem; changing either has no visible effect until
        /// devicesView.Refresh runs.
        /// </summary>
        private DeviceDisplayType deviceTypeFilter = DeviceDisplayType.All;
        private string deviceSearchFilter = string.Empty;
        /// <summary>
        /// The filter entry currently checked; DisplayFilterMenuItem_Click unchecks it when another
        /// entry is chosen.
        /// </summary>
        private MenuItem LastDisplayFilterMenuItem;

        /// <summary>
        /// Column indexes follow the XAML order: 0 SystemName, 1 Make, 2 Model, 3 SerialNumber, 4
        /// Hostname, 5 IPAddress. The shares sum to 100% in both cases, and Hostname gets 0 when
        /// hidden. For example, with ActualWidth 1017 and a scrollbar of 17, availableWidth = 1000,
        /// and with hostname the widths are 180, 140, 200, 200, 140 and 140.
        /// </summary>
        private void dataGrid_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            GridView gridView = dataGrid.View as GridView;

            // Uses the control's own ActualWidth, less one vertical scrollbar width whether or not
            // a scrollbar shows; Math.Max keeps widths at zero rather than negative when the
            // control is narrower than that.
            double availableWidth = Math.Max(0, ActualWidth - SystemParameters.VerticalScrollBarWidth);
            double columnWidth = includeHostname ? availableWidth * 0.18 : availableWidth * 0.22;
            // Floor keeps the total of the column widths at or below availableWidth, so the rounding
            // alone does not add a horizontal scrollbar.
            gridView.Columns[0].Width = Math.Floor(columnWidth);

            columnWidth = includeHostname ? availableWidth * 0.14 : availableWidth * 0.16;
            gridView.Columns[1].Width = Math.Floor(columnWidth);

            columnWidth = includeHostname ? availableWidth * 0.2 :  availableWidth * 0.23;
            gridView.Columns[2].Width = Math.Floor(columnWidth);

            columnWidth = includeHostname ? availableWidth * 0.2 : availableWidth * 0.23;
            gridView.Columns[3].Width = Math.Floor(columnWidth);

            columnWidth = includeHostname ? availableWidth * 0.14 : availableWidth * 0 ;
            gridView.Columns[4].Width = Math.Floor(columnWidth);

            columnWidth = includeHostname ? availableWidth * 0.14 : availableWidth * 0.16;
            gridView.Columns[5].Width = Math.Floor(columnWidth);
        }

        #endregion

    }
}
