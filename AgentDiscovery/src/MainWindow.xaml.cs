/*
 * Hosts the discovery window that scans the network for devices, shows results in a side grid and
 * exports them to a file or to the server. On load, settings are fetched on a background task and
 * applied on the UI thread, after which an optional initial range file is read and an automatic
 * scan may start. The scan agent reports progress, discovered devices, state changes and errors
 * through events, and each handler marshals onto the dispatcher before touching controls or the
 * shared collectedDevices list. A one-second timer refreshes elapsed time and counts while a scan
 * runs. Window width switches between a narrow form and a wide form with the result grid, driven
 * by storyboards and a native message hook.
 */
using Microsoft.Win32;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.WebCrawl;
using ElteLix.AssetManagement.Library.Simulator;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.TaskActions.Configuration;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Converters;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Events;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models;
using DiscoverySettings = ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models.DiscoverySettings;
using ProxyType = ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration.ProxyType;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Registered with default metadata, so IsBusy reads false and BusyText reads null until
        /// set; XAML binds the busy overlay to these through the DataContext set in the
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(MainWindow), new FrameworkPropertyMetadata());
        public static readonly DependencyProperty BusyTextProperty = DependencyProperty.Register("BusyText", typeof(string), typeof(MainWindow), new FrameworkPropertyMetadata());

        /// <summary>
        /// Raises progress, discovery, state and error events from its own threads; the handlers
        /// wired in the constructor marshal each one onto the dispatcher.
        /// </summary>
        private ISnmpAgent snmpAgent = SnmpAgentFactory.CreateSnmpAgent();
        /// <summary>
        /// Stays null unless LoadRegistration finds a registration and builds the channel without
        /// an exception.
        /// </summary>
        private ChannelManager<IMetersAndAlertsService> channelManager = null;
        private AgentRegistration registration = new AgentRegistration();
        private bool disposed = false;
        /// <summary>
        /// Static so it can be set before the window exists; read once in StartAutoScanWhenSet
        /// after settings load.
        /// </summary>
        public static bool AutoScan { get; set; }
        /// <summary>
        /// Null until SetDiscoverySettings runs at the end of data initialization; scanning, the
        /// timer tick and device walks all dereference it, so they must not run earlier.
        /// </summary>
        private DiscoverySettings discoverySettings = null;
        /// <summary>
        /// Every discovered device, filtered or not, is kept here; it is cleared when a new scan is
        /// checked on and only touched on the UI thread.
        /// </summary>
        private List<Device> collectedDevices = new List<Device>();
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Last Current value from a progress event, shown against the total address count by the
        /// timer tick.
        /// </summary>
        private int scanProgressCount = 0;
        private DateTime startTime = DateTime.Now;
        /// <summary>
        /// Replaced on each device walk; CancelButton_Click cancels whichever walk was started
        /// last.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;
        private WindowSettings settings;
        private const string MaxWindowButtonText = "1";
        private const string RestoreWindowButtonText = "2";
        /// <summary>
        /// Binds the grid width to the ActualWidth of the element named mainWindow, with the
        /// parameter expression subtracting 385; for example a window 1400 wide gives a grid 1015
        /// wide. Applied only after the slide-out storyboard completes.
        /// </summary>
        private Binding gridWidthBinding = new Binding("Values")
        {
            ElementName = "mainWindow",
            Path = new PropertyPath(nameof(MainWindow.ActualWidth)),
            Converter = new NonNegativeArithmeticConverter(),
            ConverterParameter = $"Int32.Parse(values[0])-385"
        };
        /// <summary>
        /// Captured in InitializeWindowSource; both the message hook and ResizeWindowFromTopLeft
        /// depend on it.
        /// </summary>
        private HwndSource hwndSource;
        /// <summary>
        /// Large enough to act as no width limit when the window is maximized or shows the result
        /// grid.
        /// </summary>
        private const int MaxWindowWidth = 999999;
        public MainWindow()
        {
            // Set before InitializeComponent so bindings in the XAML to IsBusy, BusyText and
            // LogoHorizontalAlignment resolve against this window as soon as they are created.
            this.DataContext = this;
            InitializeComponent();
            this.Title = BrandingHelper.GetBrandedName(Properties.Resources.Caption_MainWindow);
            this.customerNameLabel.Content = BrandingHelper.ProductBrand == "Evritro" ? Properties.Resources.Label_Account : Properties.Resources.Label_Customer;
            ApplyBrandingLogo();
            LoadRegistration();

            // The native handle exists only after SourceInitialized, so the message hook cannot be
            // added here in the constructor.
            this.SourceInitialized += InitializeWindowSource;

            // Keeps the maximize button text and tooltip in step with the window state, including
            // changes made by the system rather than by the button.
            this.StateChanged += delegate (object c, EventArgs d)
            {
                if (this.WindowState == WindowState.Normal)
                {
                    this.btnMax.Text = MaxWindowButtonText;
                    this.btnMax.ToolTip = Properties.Resources.ButtonMaximizeTooltip;
                }
                else
                {
                    this.btnMax.Text = RestoreWindowButtonText;
                    this.btnMax.ToolTip = Properties.Resources.ButtonRestoreTooltip;
                }
            };

            // Restores the saved size and position of the window and grid before the window is
            // shown.
            settings = new WindowSettings(this, gridWindow);
            settings.LoadWindowState();


            this.Closed += delegate (object c, EventArgs d)
            {
                // Stops any running scan when the window closes so the agent does not keep raising
                // events against a closed window.
                this.snmpAgent.CancelSnmpScan();
            };

            // Grid events are wired and data loading started only after the window is loaded,
            // because StartDataInitialization may continue on the UI synchronization context.
            this.Loaded += (object c, RoutedEventArgs d) =>
            {
                gridWindow.DeviceWalkRequested += OnDeviceWalkRequested;
                gridWindow.ExportDevicesRequested += OnExportDevices;

                StartDataInitialization();
            };

            this.snmpAgent.OperationProgress += snmpMock_OperationProgress;
            this.snmpAgent.SnmpDeviceDiscovered += snmpMock_SnmpDeviceDiscovered;
            this.snmpAgent.OperationStateChanged += snmpMock_OperationStateChanged;
            this.snmpAgent.OperationError += snmpMock_OperationError;
            // One-second tick updates elapsed time and progress text; the timer is started by
            // scanButton_Click and stopped when a scan reaches a final state.
            this.dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            this.dispatcherTimer.Tick += dispatcherTimer_Tick;

            // Registers Enter as an access key for the scan button, so pressing Enter acts on that
            // button.
            AccessKeyManager.Register("\r", this.scanButton);
        }

        /// <summary>
        /// Shows busy indicator with the specified message.
        /// </summary>
        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set { SetValue(IsBusyProperty, value); }
        }

        /// <summary>
        /// Busy indicator message.
        /// </summary>
        public string BusyText
        {
            get => (string)GetValue(BusyTextProperty);
            set { SetValue(BusyTextProperty, value); }
        }

        /// <summary>
        /// Horizontal alignment of the branding logo.
        /// </summary>
        public HorizontalAlignment LogoHorizontalAlignment => BrandingHelper.ProductBrand == "Evritro" ? HorizontalAlignment.Left : HorizontalAlignment.Center;

        /// <summary>
        /// Shows modal informational message to a user.
        /// </summary>
        /// <param name="message">A message to show.</param>
        public void ShowMessage(string message)
        {
            // Invoke runs the box on the UI thread and blocks the calling thread until the user
            // dismisses it, so background tasks can call this directly. The grid and window are
            // disabled while the box is open and re-enabled afterwards.
            this.Dispatcher.Invoke(() => 
            {
                this.gridWindow.IsEnabled = false;
                this.gridWindow.Focusable = false;
                this.IsEnabled = false;
                MessageBox.Show(this, message, this.Title);
                this.gridWindow.IsEnabled = true;
                this.gridWindow.Focusable = true;
                this.IsEnabled = true;
            });
        }

        /// <summary>
        /// Shows modal error message to a user.
        /// </summary>
        /// <param name="message">A message to show.</param>
        public void ShowErrorMessage(string message)
        {
            // Same flow as ShowMessage but with an OK button and error icon; also safe to call
            // from background threads because of the dispatcher Invoke.
            this.Dispatcher.Invoke(() =>
            {
                this.gridWindow.IsEnabled = false;
                this.gridWindow.Focusable = false;
                this.IsEnabled = false;
                MessageBox.Show(this, message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                this.gridWindow.IsEnabled = true;
                this.gridWindow.Focusable = true;
                this.IsEnabled = true;
            });
        }

        private void ApplyBrandingLogo()
        {
            // Loads logo.png by relative URI; a zero-sized image is not applied and any load
            // failure is swallowed, leaving whatever logo the XAML defines.
            try
            {
                var image = new BitmapImage(new Uri("logo.png", UriKind.Relative));
                if (image.Width != 0 && image.Height != 0)
                {
                    this.logo.Source = image;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets a collection of valid devices that were filtered by device type.
        /// </summary>
        private IEnumerable<Device> ValidDevices => collectedDevices.Where(device => !device.FilteredReason.HasValue);

        #region Control Events

        private void InitializeWindowSource(object sender, EventArgs e)
        {
            // Unsubscribes itself so the hook is added only once even if the event fires again.
            this.SourceInitialized -= InitializeWindowSource;
            hwndSource = PresentationSource.FromVisual((Visual)sender) as HwndSource;
            // The hook routes native window messages to WindowProc; if no HwndSource is found, no
            // hook is added.
            hwndSource?.AddHook(new HwndSourceHook(WindowProc));
        }

        /// <summary>
        /// Runs the server refresh and settings load on a thread-pool task, then applies the result
        /// on the UI thread through startMainWindow.
        /// </summary>
        private void StartDataInitialization()
        {
            // Captured by the task and read by startMainWindow, which only runs after the task has
            // finished, so it is fully assigned by then.
            DiscoverySettings serviceSettings = null;
            var task = Task.Run(() =>
            {
                try
                {
                    // A refresh failure is logged and reported but does not stop loading, because
                    // local settings are still read below.
                    DiscoverySettings.RefreshServiceDiscoveryConfiguration();
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[MainWindow] Failed to load discovery settings from the server.");
                    ShowErrorMessage(Properties.Resources.UIErrorFailedToRefreshFromCloud);
                }

                // Try to load service settings always even if we could not refresh from the server
                serviceSettings = DiscoverySettings.GetServiceDiscoverySettings() ?? new DiscoverySettings();

                try
                {
                    // SNMPv3 load failures are only logged; scanning continues with whatever
                    // SNMPv3 entries the settings already hold.
                    var snmpV3Configurations = DiscoverySettings.GetSnmpV3Configurations();
                    serviceSettings.RepopulateSnmpV3Configs(snmpV3Configurations);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "[MainWindow] Failed to load SNMPv3 settings from the server.");
                }
            });

            // wait for 2 seconds to see if task will complete
            Action<Task> startMainWindow = (completedTask) =>
            {
                // when completed, switch to the UI thread refresh values
                BusyText = "";
                IsBusy = false;

                // Order matters: settings must be set before the range file can repopulate them,
                // the file is deleted only after loading, and an automatic scan starts last so it
                // uses the final ranges.
                SetDiscoverySettings(serviceSettings);
                LoadInitialScanRangeFileIfAny();
                DeleteInitialScanRangeFileIfAny();
                StartAutoScanWhenSet();
            };

            // Blocks the UI thread for at most two seconds; if the task is done by then,
            // startMainWindow runs inline and no busy overlay appears.
            if (task.Wait(2_000))
            {
                startMainWindow.Invoke(task);
                return;
            }

            // if not completed in 2 seconds, show busy indicator
            IsBusy = true;
            // Shown only on the slow path; startMainWindow clears it when the task finishes.
            BusyText = "Loading...";

            // wait for task to complete and continue
            task.ContinueWith(startMainWindow, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }

        private void snmpMock_SnmpDeviceDiscovered(object sender, SnmpDeviceDiscoveredEventArgs e)
        {
            // Invoke rather than BeginInvoke holds the agent's thread until the device is in both
            // the list and the grid, so devices are added in the order they were reported.
            this.Dispatcher.Invoke(
                new System.Action(
                    () =>
                    {
                        this.collectedDevices.Add(e.Device);
                        this.gridWindow?.AddDiscoveredDevice(e.Device);
                    }));
        }

        private void snmpMock_OperationProgress(object sender, OperationProgressEventArgs e)
        {
            this.Dispatcher.BeginInvoke(
                new System.Action(() =>
                {
                    this.scanProgressCount = e.Current;
                    // Keeps the bar from going backwards and never below 5. For example with
                    // Current 30 and Total 120 the ratio is 25; if the bar already shows 40 it
                    // stays at 40, and a ratio of 2 shows 5.
                    this.discoveryProgessBar.Value = Math.Max(Math.Max(this.discoveryProgessBar.Value, Math.Min((e.Current * 100.0) / e.Total, 100.0)), 5);
                }));
        }

        private void snmpMock_OperationStateChanged(object sender, OperationStateChangeEventArgs e)
        {
            // Each state maps to one UI update posted asynchronously with BeginInvoke, so the
            // agent's thread is not held while the UI changes.
            switch (e.State)
            {
                case OperationState.Started:
                    this.Dispatcher.BeginInvoke(
                        new System.Action(() =>
                        {
                            this.ScanButtonText = Properties.Resources.Button_Scan_Started;
                            this.scanButton.IsEnabled = false;
                            this.statusPanel.Visibility = Visibility.Visible;
                            // Indeterminate until the Running state arrives, which switches the
                            // bar to measured progress.
                            this.discoveryProgessBar.IsIndeterminate = true;
                            this.discoveryProgessBar.Value = 5;
                            this.discoveryProgessBar.Visibility = Visibility.Visible;
                        }));
                    break;

                case OperationState.Running:
                    this.Dispatcher.BeginInvoke(
                        new System.Action(() =>
                        {
                            this.ScanButtonText = Properties.Resources.Button_Scan_Stop;
                            this.searchIcon.Visibility = Visibility.Collapsed;
                            this.scanImage.Visibility = Visibility.Visible;
                            this.scanButton.IsEnabled = true;
                            this.discoveryProgessBar.IsIndeterminate = false;
                        }));
                    break;

                // The button is disabled while cancelling so a second click cannot be issued
                // before the scan reaches a final state.
                case OperationState.Cancelling:
                    this.Dispatcher.BeginInvoke(
                        new System.Action(() =>
                        {
                            this.ScanButtonText = Properties.Resources.Button_Scan_Stopped;
                            this.scanButton.IsEnabled = false;
                        }));
                    break;

                // All three final states share one reset: button and icons return to the start
                // look, the agent finishes the scan, the timer stops and the grid is told the
                // outcome.
                case OperationState.Cancelled:
                case OperationState.Faulted:
                case OperationState.RanToCompletion:
                    this.Dispatcher.BeginInvoke(
                        new System.Action(() =>
                        {
                            this.ScanButtonText = Properties.Resources.Button_Scan_Start;
                            this.scanButton.IsEnabled = true;
                            this.scanImage.Visibility = Visibility.Collapsed;
                            this.searchIcon.Visibility = Visibility.Visible;
                            this.discoveryProgessBar.Value = 100;
                            this.discoveryProgessBar.Visibility = Visibility.Hidden;
                            this.scanButton.IsChecked = false;
                            this.snmpAgent.FinishSnmpScan();
                            this.dispatcherTimer.Stop();
                            // Called once directly after stopping the timer so the elapsed time
                            // and counts show their final values.
                            dispatcherTimer_Tick(this, null);
                            this.gridWindow.IsScanCompleted = true;
                            this.gridWindow.ScanSuccess = this.collectedDevices.Count > 0;
                            this.gridWindow.HasInvalidDevice = this.collectedDevices.Any(device => device.FilteredReason.HasValue);
                            this.gridWindow.HasValidDevice = this.collectedDevices.Any(device => !device.FilteredReason.HasValue);

                            // Automatic upload happens only when the scan ran to completion, the
                            // grid allows upload and the settings request it; cancelled or faulted
                            // scans are never uploaded.
                            if (e.State == OperationState.RanToCompletion && this.gridWindow.UploadToServerAvailable && this.discoverySettings.AutoUploadScanResults)
                            {
                                this.gridWindow.OnExportDevicesRequested(DeviceExportType.ToMPS);
                            }
                        }));
                    break;
            }
        }

        private void snmpMock_OperationError(object sender, OperationErrorEventArgs e)
        {
            // Prefers the first inner exception of an AggregateException, since that carries the
            // underlying cause; otherwise uses the exception's own message, or an empty string if
            // there is none.
            string moreErrorInfo = (e.Exception as AggregateException)?.InnerException?.Message ?? e.Exception?.Message;
            string errorMessage = string.Format(
                Properties.Resources.UIScanErrorMessage,
                Environment.NewLine,
                moreErrorInfo ?? string.Empty);

            ShowErrorMessage(errorMessage);
        }

        #endregion Control Events

        #region Utilities

        /// <summary>
        /// Write-only shortcut for the text inside the toggle button.
        /// </summary>
        private string ScanButtonText
        {
            set
            {
                this.scanButtonTextBlock.Text = value;
            }
        }

        private void LoadRegistration()
        {
            // If no registration is found, the channel manager stays null and the grid is not
            // marked as registered.
            registration.TryLoadRegistration();

            if (registration.IsRegistered)
            {
                customerNameContentLabel.Text = registration.CustomerName;

                try
                {
                    var serverAgentsUrl = AgentConfiguration.Instance.Communication.ServerAgentsUrl;
                    var enforceCertificateValidation = AgentConfiguration.Instance.Communication.EnforceCertificateValidation;
                    var proxyConfiguration = AgentConfiguration.Instance.Communication.Proxy;
                    var useWebProxy = proxyConfiguration.ProxyType != ProxyType.None;

                    // Credentials come from the loaded registration; useWebProxy is true for any
                    // proxy type other than None.
                    channelManager = new ChannelManager<IMetersAndAlertsService>(
                        serverAgentsUrl,
                        enforceCertificateValidation,
                        registration.Username,
                        registration.Password,
                        useWebProxy);

                    // Only the custom proxy type needs extra setup beyond the flag passed to the
                    // channel manager.
                    if (proxyConfiguration.ProxyType == ProxyType.CustomWebProxy)
                    {
                        AgentConfiguration.Instance.Communication.Proxy.ConfigureCustomWebProxy();
                    }

                    // Set only after the channel is built without an exception, so a failure
                    // leaves the grid unregistered.
                    this.gridWindow.IsAgentRegistered = true;


                }
                catch (Exception ex)
                {
                    Logger.LogError("[MainWindow.LoadRegistration] Failed to initialized channel manager with error: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes every collected device, filtered ones included; an empty or null filename does
        /// nothing.
        /// </summary>
        private void ExportDevicesToFile(string filename)
        {
            var devices = this.collectedDevices;

            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    // Success and failure are both reported to the user; a failure message
                    // includes the target file and the exception text.
                    SaveCollectedData(filename, devices);
                    ShowMessage(string.Format(Properties.Resources.UISaveScanResultCompleteMessage, Environment.NewLine, filename));
                }
                catch (Exception exception)
                {
                    string fail = string.Format(Properties.Resources.UISaveResultFailureMessage, filename, exception.Message);
                    ShowErrorMessage(fail);
                }
            }
        }

        /// <summary>
        /// Disables scan and close while posting and swaps the time label for an export message,
        /// restoring all of it when the background post ends.
        /// </summary>
        private void StartExportDevicesToMPSServer()
        {
            this.scanButton.IsEnabled = false;
            this.btnClose.IsEnabled = false;
            this.discoveryProgessBar.IsIndeterminate = true;
            this.discoveryProgessBar.Visibility = Visibility.Visible;
            // Saved so the elapsed-time text shown before the upload comes back afterwards.
            var tempText = this.timeLabel.Text;
            this.timeLabel.Text = Properties.Resources.UIExportToServerText;
            this.gridWindow.IsPostingServer = true;

            // Snapshot taken on the UI thread, so the background post works on a fixed list even
            // if collectedDevices changes later.
            var devices = ValidDevices.ToList();

            // The restore step runs inside the task after ExportDevicesToMPSServer returns; that
            // method reports its own result, so the UI is re-enabled only after the user closes
            // the message.
            Task.Factory.StartNew(() =>
            {
                ExportDevicesToMPSServer(devices);

                this.Dispatcher.Invoke(() =>
                {
                    this.scanButton.IsEnabled = true;
                    this.gridWindow.IsPostingServer = false;
                    this.btnClose.IsEnabled = true;
                    this.discoveryProgessBar.Visibility = Visibility.Hidden;
                    this.timeLabel.Text = tempText;
                });
            });
        }

        /// <summary>
        /// Posts devices in batches through the channel manager and collects error strings; an
        /// exception from the poster is added as one more error.
        /// </summary>
        private void ExportDevicesToMPSServer(List<Device> devices)
        {
            List<string> errors = new List<String>();
            try
            {
                var deviceBatchPoster = new DeviceBatchPoster(Properties.Resources.LoggingSourceName, registration.AgentGuid, channelManager);
                // The out parameter replaces the list created above with the poster's own error
                // list.
                deviceBatchPoster.PostDevices(devices, out errors);
            }
            catch (Exception e)
            {
                errors.Add(e.Message);
            }

            if (errors.Count > 0)
            {
                // Shows at most the first three errors joined by spaces, along with the server
                // base URI or an empty string when there is no channel manager.
                this.ShowErrorMessage(string.Format(Properties.Resources.UIPostDeviceErrorMessageText, this.channelManager?.BaseUri.ToString() ?? string.Empty, string.Join(" ", errors.Take(3).ToArray())));
            }
            else
            {
                this.ShowMessage(Properties.Resources.UIPostToServerSuccessText);
            }
        }

        private void SaveCollectedData(string filename, List<Device> devices)
        {
            // FileMode.Create overwrites any existing file; the list is written as JSON using its
            // runtime type, which is List<Device>.
            using (var fileStream = File.Open(filename, FileMode.Create))
            {
                var serializer = new DataContractJsonSerializer(devices.GetType());
                serializer.WriteObject(fileStream, devices);
            }
        }

        private void DragableGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts from the caption or from anything that is not a TextBlock, so clicks
            // on other text do not move the window.
            if (e.LeftButton == MouseButtonState.Pressed
                && ((e.Source == this.captionTextBlock) || !(e.Source is TextBlock)))
            {
                DragMove();
            }
        }

        private void CloseButtonMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void MinimizeButtonMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButtonMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                // When the result grid is collapsed, restoring caps the width again to the narrow
                // form width that FormSlideIn_Completed sets.
                if(this.layoutGrid.Visibility == Visibility.Collapsed)
                {
                    this.MaxWidth = 390;
                }

                this.WindowState = WindowState.Normal;
            }
            else
            {
                // Lifts the width cap first so maximizing is not limited by the narrow MaxWidth.
                this.MaxWidth = MaxWindowWidth;
                this.WindowState = WindowState.Maximized;
            }
        }

        private void InfoButtonMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Modal, owned by this window, and given the customer name already shown in the label.
            InfoWindow infoWindow = new InfoWindow { Owner = this };
            infoWindow.SetCustomerName(this.customerNameContentLabel.Text);
            infoWindow.ShowDialog();
        }

        private void ShowScanResult_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Checked: widens the window by the grid width plus 390 and slides the grid out.
            // Unchecked: fixes the grid width and slides it back in.
            if (this.showResultButton.IsChecked == true)
            {
                UpdateMainWindowCornerRadius(true);

                this.MaxWidth = MaxWindowWidth;
                this.statusPanel.Visibility = Visibility.Visible;
                this.Width = this.gridWindow.Width + 390;
                SlideOutGridWindow();
            }
            else
            {
                // The width binding is removed and the current width pinned, so the grid no longer
                // follows the window width while it slides in.
                BindingOperations.ClearBinding(this.gridWindow, FrameworkElement.WidthProperty);
                this.gridWindow.Width = this.gridWindow.ActualWidth;
                SlideInGridWindow();
                UpdateMainWindowCornerRadius(false);
                // The status panel stays visible while a scan is still checked on.
                if (this.scanButton.IsChecked == false)
                {
                    this.statusPanel.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// With the grid out, the main form's right corners are square so it joins the grid edge;
        /// otherwise all corners use radius 2.
        /// </summary>
        private void UpdateMainWindowCornerRadius(bool isGridOut)
        {
            var normalRadius = new CornerRadius(2);
            var gridOutRadius = new CornerRadius(2, 0, 0, 2);

            this.bkBorder.CornerRadius = isGridOut ? gridOutRadius : normalRadius;
            this.edgeBorder.CornerRadius = isGridOut ? gridOutRadius : normalRadius;
        }

        /// <summary>
        /// Runs after settings and the range file are applied. Setting IsChecked first means any
        /// Click handler sees a checked button, so it behaves like a user starting a scan.
        /// </summary>
        private void StartAutoScanWhenSet()
        {
            if (AutoScan)
            {
                this.scanButton.IsChecked = true;
                this.scanButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, this.scanButton));
            }
        }

        /// <summary>
        /// Checking on clears previous results and resets the grid before the scan starts, and
        /// opens the result pane; configuration is locked while checked.
        /// </summary>
        private void scanButton_CheckChanged(object sender, RoutedEventArgs e)
        {
            bool isScanning = (bool)this.scanButton.IsChecked;
            this.scanButtonTextBlock.Text = isScanning ? Properties.Resources.Button_Scan_Stop : Properties.Resources.Button_Scan_Start;
            this.configurationButton.IsEnabled = !isScanning;

            if (isScanning)
            {
                collectedDevices.Clear();
                this.gridWindow.Reset();
                // Reads discoverySettings, so this handler relies on SetDiscoverySettings having
                // already run.
                this.gridWindow.IncludeHostname = this.discoverySettings.PerformHostnameLookup;
                this.showResultButton.Visibility = Visibility.Visible;
                this.showResultButton.IsChecked = true;
            }
        }

        /// <summary>
        /// Checked starts a scan with the current settings and starts the timer; unchecked asks the
        /// agent to cancel, and the state handler resets the UI when the scan ends.
        /// </summary>
        private void scanButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.scanButton.IsChecked == true)
            {
                scanProgressCount = 0;
                this.scanProgressLabel.Text = string.Empty;
                this.discoveryProgessBar.Value = 0;
                this.discoveryProgessBar.IsIndeterminate = true;
                this.snmpAgent.StartSnmpScan(discoverySettings);
                // Timing starts after the scan is requested, and the timer refreshes the elapsed
                // value each second from this value.
                startTime = DateTime.Now;
                dispatcherTimer.Start();
            }
            else
            {
                this.snmpAgent.CancelSnmpScan();
            }
        }

        private void configurationButton_Click(object sender, RoutedEventArgs e)
        {
            NetworkRangesWindow networkRangeWindow = new NetworkRangesWindow(this.discoverySettings)
            {
                Owner = this
            };

            // Settings change only if the dialog is accepted; otherwise the current settings stay
            // as they are.
            if (networkRangeWindow.ShowDialog() == true)
            {
                SetDiscoverySettings(networkRangeWindow.Settings);
                this.networkRangeListBox.ItemsSource = this.discoverySettings.DiscoveryRanges;
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Shows elapsed time and device count, then progress as current over total addresses
            // with thousands separators, such as 1,024 / 65,536.
            timeLabel.Text = string.Format(
                "{0} {1} {2} {3}",
                Properties.Resources.UILabelElapsedText,
                FormatTimeSpan(DateTime.Now.Subtract(startTime)),
                Properties.Resources.UILabelDevicesText,
                this.collectedDevices.Count);
            this.scanProgressLabel.Text = string.Format("{0:n0} / {1:n0}", this.scanProgressCount, this.discoverySettings.GetAddressCount());
        }

        private void LoadInitialScanRangeFileIfAny()
        {
            var file = this.GetInitialScanRangeFile();
            if (File.Exists(file))
            {
                // Each non-blank line becomes one AddressRange; blank and whitespace-only lines
                // are skipped.
                var ranges = File.ReadAllLines(file).Where(line => !string.IsNullOrWhiteSpace(line)).Select(line => new AddressRange(line, false)).ToList();
                // An empty file leaves the existing ranges unchanged rather than clearing them.
                if(ranges.Count > 0)
                {
                    this.discoverySettings.RepopulateDiscoveryRange(ranges);
                    Logger.Log("[AgentUI](MainWindow) Loaded {0} ranges from InitialScanRange.txt.", ranges.Count);
                }
            }
            else
            {
                Logger.Log("[AgentUI](MainWindow) InitialScanRange.txt not detected.");
            }
        }

        /// <summary>
        /// Runs after loading so the ranges are applied only on this start. File.Delete does not
        /// throw when the file is absent; other failures are only logged.
        /// </summary>
        private void DeleteInitialScanRangeFileIfAny()
        {
            var file = this.GetInitialScanRangeFile();
            try
            {
                File.Delete(file);
                Logger.Log("[AgentUI](MainWindow) InitialScanRange.txt deleted.");
            }
            catch(Exception e)
            {
                Logger.Log("[AgentUI](MainWindow) Cannot delete the file '{0}': {1}", file, e.Message);
            }
        }

        private string GetInitialScanRangeFile()
        {
            return Path.Combine(AgentConfiguration.Instance.Product.ConfigurationPath, "InitialScanRange.txt");
        }

        /// <summary>
        /// Uses total minutes so the value does not wrap at an hour: 1 hour 15 minutes 5 seconds
        /// gives 75:05.
        /// </summary>
        private string FormatTimeSpan(TimeSpan span)
        {
            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.Append(Math.Floor(span.TotalMinutes).ToString("00") + ":");

            stringBuilder.Append(span.Seconds.ToString("00"));

            return stringBuilder.ToString();
        }

        private static string ChooseWalkFileName(Device device)
        {
            var defaultName = "DeviceWalk.zip";

            if (device != null)
            {
                defaultName = string.Format(
                    "{0}_{1}_{2}.zip",
                    !string.IsNullOrEmpty(device.Make) ? device.Make : "UNKNOWN",
                    !string.IsNullOrEmpty(device.Model) ? device.Model : "Unknown",
                    device.IPAddress);

                defaultName = Path.GetInvalidFileNameChars().Aggregate(defaultName, (current, c) => current.Replace(c.ToString(), string.Empty));
            }

            return defaultName;
        }

        /// <summary>
        /// Prefills the walk dialog from the selected device and starts the walk only when the
        /// dialog is accepted, using the values the user confirmed.
        /// </summary>
        private void OnDeviceWalkRequested(object sender, DeviceWalkEventArgs args)
        {
            Device device = args.Device;

            // Determine IP/ports/community to use for device walk.
            IPAddress ipAddr = null;
            // Defaults apply when no device is selected or its address does not parse.
            int snmpPort = 161;
            string community = "public";
            int httpPort = 80;
            string ipAddrString = string.Empty;

            // Grab the selected device's IP and SNMP parameters (if available), or use default.
            if ((device != null) && IPAddress.TryParse(device.IPAddress, out ipAddr))
            {
                ipAddrString = device.IPAddress;
                snmpPort = device.SnmpSettings.Port;
                community = device.SnmpSettings.Community;
            }

            WebCrawlConfig webCrawlConfig = new WebCrawlConfig() { AppDataPath = Utilities.DataDirectory };

            string deviceWalkFileName = ChooseWalkFileName(device);

            WalkDialog walkDialog = new WalkDialog()
            {
                Owner = this,
                InitialDirectory = Utilities.DataDirectory,
                NetworkAddress = ipAddrString,
                FileName = Utilities.GetFullFilename(deviceWalkFileName),
                SnmpPort = snmpPort,
                WebPort = httpPort,
                Community = community
            };

            var dialogResult = walkDialog.ShowDialog();

            if (dialogResult == true)
            {
                deviceWalkFileName = walkDialog.FileName;
                // The dialog's values replace the defaults, so the walk can target a different
                // address than the selected device.
                ipAddr = walkDialog.IPAddress;
                snmpPort = walkDialog.SnmpPort;
                community = walkDialog.Community;
                httpPort = walkDialog.WebPort;

                this.StartDeviceWalk(deviceWalkFileName, ipAddr, snmpPort, community, httpPort, webCrawlConfig);
            }

        }

        /// <summary>
        /// Shows the busy overlay, then walks the device on a background task that writes to the
        /// chosen file; cancellation comes from CancelButton_Click through the token source.
        /// </summary>
        private void StartDeviceWalk(string fileName, IPAddress ipAddr, int snmpPort, string community, int webPort, WebCrawlConfig webCrawlConfig)
        {
            // Show "Busy" message and Cancel button

            this.BusyText = Properties.Resources.UIDeviceWalkBusyMessageText;
            this.IsBusy = true;
            // Start the walk on a background task.

            Logger.Log("[AgentUI](MainWindow) DeviceWalk start collecting data file {0} on device {1}, snmp port:{2}, community:{3}, web port:{4}", fileName, ipAddr.ToString(), snmpPort.ToString(), "***", webPort.ToString());
            // A new source is created for each walk, so cancelling affects only the latest one.
            cancellationTokenSource = new CancellationTokenSource();
            Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        // Write walk results to the selected file.
                        using (Stream walkStream = System.IO.File.Create(fileName))
                        {
                            // Uses the scan timeout from discoverySettings and the shared token
                            // source, so a cancel during the walk stops it.
                            Utils.DeviceWalk(walkStream, ipAddr, snmpPort, webPort, community, this.discoverySettings.TimeoutInMilliseconds, webCrawlConfig, cancellationTokenSource);
                        }

                        this.ShowMessage(string.Format(Properties.Resources.UIWalkCompleteMessageText, Environment.NewLine, fileName));
                        Logger.Log("[AgentUI](MainWindow) DeviceWalk finished collecting data file {0} on device {1}, snmp port:{2}, community:{3}, web port:{4}", fileName, ipAddr.ToString(), snmpPort.ToString(), "***", webPort.ToString());
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex, "DeviceWalk has exception when collecting data file {0} on device {1}, snmp port:{2}, community:{3}, web port:{4}", fileName, ipAddr.ToString(), snmpPort.ToString(), "***", webPort.ToString());
                        this.ShowErrorMessage(Properties.Resources.UIWalkErrorMessageText);
                    }
                    finally
                    {
                        // Dismiss "Busy" message

                        this.Dispatcher.Invoke(new Action(() => { this.IsBusy = false; }));
                    }
                }, cancellationTokenSource.Token);
        }

        private void SlideOutGridWindow()
        {
            // The grid is made visible before the slide-out storyboard so the animation has
            // something to show.
            this.layoutGrid.Visibility = Visibility.Visible;
            Storyboard storyboard = this.Resources["FormSlideOut"] as Storyboard;
            storyboard.Begin();
        }
        
        private void SlideInGridWindow()
        {
            // The grid is collapsed only in FormSlideIn_Completed, after the animation ends.
            Storyboard storyboard = this.Resources["FormSlideIn"] as Storyboard;
            storyboard.Begin();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            cancellationTokenSource?.Cancel();
        }

        private void FormSlideOut_Completed(object sender, EventArgs e)
        {
            // After sliding out, the window gets a wider minimum and the grid starts following the
            // window width through gridWidthBinding.
            this.MinWidth = 1020;
            this.gridWindow.SetBinding(FrameworkElement.WidthProperty, this.gridWidthBinding);
        }

        private void FormSlideIn_Completed(object sender, EventArgs e)
        {
            this.layoutGrid.Visibility = Visibility.Collapsed;
            // Pins maximum, minimum and current width to the narrow form size, so the collapsed
            // window cannot be resized wider.
            this.MaxWidth = MinWidth = Width = 390;
        }

        protected void ResizeIfPressed(object sender, MouseEventArgs e)
        {
            // Resizing from the handle is allowed only in the normal state, not while maximized or
            // minimized.
            if (e.LeftButton == MouseButtonState.Pressed && this.WindowState == WindowState.Normal)
            {
                ResizeWindowFromTopLeft();
            }
        }

        protected void ResetHandleCursor(object sender, MouseEventArgs e)
        {
            this.Cursor = Cursors.Arrow;
        }

        protected void ChangeHandleCursor(object sender, MouseEventArgs e)
        {
            if (this.WindowState == WindowState.Normal)
            {
                this.Cursor = Cursors.SizeNWSE;
            }
        }

        private void ResizeWindowFromTopLeft()
        {
            // Depends on hwndSource, which is captured when the window source is initialized.
            Utility.ResizeWindow(this.hwndSource.Handle, Utility.ResizeDirection.TopLeft);
        }

        private void OnExportDevices(object sender, ExportDevicesEventArgs args)
        {
            var exportType = args.ExportType;
            String fileName;
            // Server export runs in the background; local export asks for a file first and writes
            // only if the dialog returns true.
            switch (exportType)
            {
                case DeviceExportType.ToMPS:
                    this.StartExportDevicesToMPSServer();
                    break;
                case DeviceExportType.ToLocalFile:
                    string directory;
                    fileName = "DeviceScanResults.txt";
                    directory = Utilities.DataDirectory;
                    if (Utilities.GetSaveFilename(new SaveFileDialog(), fileName, directory, "txt", "Text files (*.txt)|*.txt", out fileName, true, true, false))
                    {
                        this.ExportDevicesToFile(fileName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Also rebinds the scan time display and range list, so the UI always shows the settings
        /// object in use.
        /// </summary>
        private void SetDiscoverySettings(DiscoverySettings discoverySettings)
        {
            this.discoverySettings = discoverySettings;
            this.scanTimeTextBlock.DataContext = this.discoverySettings;
            this.networkRangeListBox.ItemsSource = this.discoverySettings.DiscoveryRanges;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless; the channel manager and token source
        /// are released only when called from Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    this.channelManager?.Dispose();
                    this.channelManager = null;
                    this.cancellationTokenSource?.Dispose();
                    this.cancellationTokenSource = null;
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Returns zero without setting handled, so every message still reaches default processing
        /// after these adjustments.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                //The WM_GETMINMAXINFO message is sent to a window when the size or 
                //position of the window is about to change. An application can use 
                //this message to override the window's default maximized size and 
                //position, or its default minimum or maximum tracking size  
                case Utility.WM_GETMINMAXINFO:
                    {
                        // Lets the helper set the size limits used for the maximized window.
                        Utility.WmGetMinMaxInfo(hwnd, lParam);
                        break;
                    }

                // Mirrors the maximize button for system commands such as title-bar double clicks:
                // maximizing lifts the width cap, and restoring caps it at 390 again while the
                // grid is collapsed.
                case Utility.WM_SYSCOMMAND:
                    {
                        switch ((int)wParam)
                        {
                            case Utility.SC_MAXIMIZE:
                                this.MaxWidth = MaxWindowWidth;
                                break;
                            case Utility.SC_RESTORE:
                                if(this.layoutGrid.Visibility == Visibility.Collapsed)
                                {
                                    this.MaxWidth = 390;
                                }
                                break;
                        }
                        break;
                    }
            }

            return IntPtr.Zero;
        }

        #endregion Utilities
    }
}
