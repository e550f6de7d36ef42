/*
 * Sets up Caliburn.Micro on a MEF composition container built from every assembly in
 * AssemblySource.Instance, and resolves views, view models and services through it. On startup it
 * shows the IShell root window and reads the CloseToMinimize setting. It then attaches a tray icon
 * to that window: minimizing hides the taskbar entry and shows the icon, and restoring reverses
 * this. The tray menu can restore the window, restart the service through the shell, start the
 * configuration UI or exit. When CloseToMinimize is true, closing the window only minimizes it
 * unless Exit_Click set actualClosing first; once the window has closed, the icon is disposed and
 * the application shuts down.
 */
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Caliburn.Micro;
using Default = ElteLix.ManagedPrintServices.Client.Agent.Monitor.Resources.Strings;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor
{
    sealed class MEFBootstrapper : BootstrapperBase, IDisposable
    {
        public MEFBootstrapper()
        {
            // Initialize makes Caliburn.Micro run its setup sequence, which calls Configure below
            // and later OnStartup when the WPF application starts.
            Initialize();
        }

        /// <summary>
        /// Read from app settings in OnStartup; when true, MainWindow_Closing turns an ordinary
        /// close into a minimize.
        /// </summary>
        private bool closeToMinimize;
        private CompositionContainer container;
        private Window mainWindow;
        /// <summary>
        /// One-shot flag set by Exit_Click so the next Closing event is let through;
        /// MainWindow_Closing clears it again.
        /// </summary>
        private bool actualClosing;
        private AggregateCatalog catalog;
        private NotifyIcon notifyIcon;
        private IShell shell;

        protected override void Configure()
        {
            // One AssemblyCatalog per assembly Caliburn.Micro scans; OfType gives the
            // ComposablePartCatalog sequence the AggregateCatalog constructor expects.
            catalog = new AggregateCatalog(AssemblySource.Instance.Select(x => new AssemblyCatalog(x)).OfType<ComposablePartCatalog>());
            container = new CompositionContainer(catalog);

            // Each value added to the batch is a single instance, so every import of
            // IWindowManager, IEventAggregator or IMessageBox receives that same object.
            var batch = new CompositionBatch();
            batch.AddExportedValue<IWindowManager>(new WindowManager());
            batch.AddExportedValue<IEventAggregator>(new EventAggregator());
            batch.AddExportedValue<IMessageBox>(new StandardMessageBox());
            // The container and catalog export themselves so parts can import them and compose
            // further at run time.
            batch.AddExportedValue(container);
            batch.AddExportedValue(catalog);
            container.Compose(batch);
        }

        protected override object GetInstance(Type serviceType, string key)
        {
            // With no key, the contract is the name MEF derives from the type, so a request for
            // IShell looks up the contract for IShell.
            string contract = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(serviceType) : key;
            var exports = container.GetExportedValues<object>(contract);

            // If several parts export the contract, only the first is returned; if none do, the
            // exception below is thrown.
            if (exports.Count() > 0)
                {
                return exports.First();
            }

            throw new Exception(string.Format("Could not locate any instances of contract {0}.", contract));
        }

        protected override IEnumerable<object> GetAllInstances(Type serviceType)
        {
            // Unlike GetInstance, no exception is thrown here; a contract with no exports yields
            // an empty sequence.
            return container.GetExportedValues<object>(AttributedModelServices.GetContractName(serviceType));
        }

        protected override void BuildUp(object instance)
        {
            // Fills the imports of an object the container did not create, such as a view built by
            // Caliburn.Micro.
            AttributedModelServices.SatisfyImportsOnce(container, instance);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            // DisplayRootViewFor must run before ConfigMainWindow, because the first window a WPF
            // application creates becomes Application.MainWindow, which ConfigMainWindow reads.
            base.OnStartup(sender, e);
            DisplayRootViewFor<IShell>();
            Default.Culture = CultureInfo.CurrentCulture;
            // bool.Parse throws if the setting is missing or is not "true" or "false"
            // (case-insensitive), which ends startup.
            closeToMinimize = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["CloseToMinimize"]);
            shell = IoC.Get<IShell>();
            // Keeps the enabled state of the restart item (menu index 1) in step with the shell's
            // CanRestartMPSService.
            shell.PropertyChanged += OnShellPropertyChanged;
            ConfigMainWindow();
        }

        private void ConfigMainWindow()
        {
            mainWindow = Application.MainWindow;
            var imgUri = new Uri(@"pack://application:,,,/Images/monitor.ico", UriKind.RelativeOrAbsolute);

            mainWindow.Closed += MainWindow_Closed;
            mainWindow.Closing += MainWindow_Closing;
            mainWindow.StateChanged += MainWindow_StateChanged;

            notifyIcon = new NotifyIcon();

            using (Stream iconStream = System.Windows.Application.GetResourceStream(imgUri).Stream)
            {
                notifyIcon.Icon = new Icon(iconStream);
            }

            notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            // Insertion order fixes the indexes used later: 0 show, 1 restart, 2 configuration UI,
            // 3 separator, 4 exit.
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripMenuItem(Default.UIMenuItemShowText, null, Show_Click));
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripMenuItem(string.Format(CultureInfo.CurrentUICulture, Default.UIMenuItemRestartMPSText, BrandingHelper.ProductShortName), null, RestartMPS_Click));
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripMenuItem(string.Format(CultureInfo.CurrentUICulture, Default.UIMenuItemStartConfigUIText, BrandingHelper.ProductShortName), null, StartConfigUI_Click));
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripMenuItem(Default.UIMenuItemExitText, null, Exit_Click));
            Utils.SetUACShield((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[1]);
            Utils.SetUACShield((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[2]);

            // Set once here from Utils.CanRunConfigurationUI; unlike the restart item, nothing
            // updates it later.
            notifyIcon.ContextMenuStrip.Items[2].Enabled = Utils.CanRunConfigurationUI;

            notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
        }

        private void OnShellPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Matched by the literal property name, so renaming the shell property would stop the
            // menu from tracking it.
            if (e.PropertyName.Equals("CanRestartMPSService"))
            {
                ((ToolStripMenuItem)notifyIcon.ContextMenuStrip.Items[1]).Enabled = shell.CanRestartMPSService;
            }
        }

        private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Setting Normal raises StateChanged, whose handler hides the tray icon and shows the
            // taskbar entry again.
            mainWindow.WindowState = WindowState.Normal;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Only Minimized and Normal are handled; a Maximized window leaves taskbar and tray
            // visibility as they were.
            if (mainWindow.WindowState == WindowState.Minimized)
            {
                mainWindow.ShowInTaskbar = false;
                notifyIcon.BalloonTipTitle = Default.UINotifyIconBalloonTipTiltle;
                notifyIcon.BalloonTipText = Default.UINotifyIconBalloonTipText;
                notifyIcon.Visible = true;
            }
            else if (mainWindow.WindowState == WindowState.Normal)
            {
                notifyIcon.Visible = false;
                mainWindow.ShowInTaskbar = true;
            }
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            // The flag matters only in close-to-minimize mode; without it MainWindow_Closing would
            // cancel this close and minimize the window instead.
            if (closeToMinimize)
            {
                actualClosing = true;
            }
            mainWindow.Close();
        }

        private void Show_Click(object sender, EventArgs e)
        {
            mainWindow.WindowState = WindowState.Normal;
        }

        private void RestartMPS_Click(object sender, EventArgs e)
        {
            mainWindow.WindowState = WindowState.Normal;
            shell.RestartMPSService();
        }

        private void StartConfigUI_Click(object sender, EventArgs e)
        {
            Utils.StartConfigurationUI();
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Hiding and disposing the icon removes it from the tray before the application shuts
            // down.
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }
            System.Windows.Application.Current.Shutdown();
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (closeToMinimize)
            {
                if (!actualClosing)
                {
                    // Cancelling the close and minimizing routes through MainWindow_StateChanged,
                    // so the window moves to the tray.
                    e.Cancel = true;
                    mainWindow.WindowState = WindowState.Minimized;
                }
                else
                {
                    // Reset after letting this close proceed, so the flag never carries over to a
                    // later close.
                    actualClosing = false;
                }
            }
        }

        public void Dispose()
        {
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }

            // Container is disposed before the catalog it was built on; both fields are nulled so
            // a second Dispose call skips them.
            if (container != null)
            {
                container.Dispose();
                container = null;
            }
            if (catalog != null)
            {
                catalog.Dispose();
                catalog = null;
            }
        }

    }
}
