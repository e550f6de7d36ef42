/*
 * Shows updater progress to the user and holds the updater's entry point. Program.Main runs its
 * checks, sets up a notification server and starts the updater on a background task, then either
 * runs UpdateProgressForm in this process or launches this executable with /RunProgressUI in a
 * user session. The form starts a NotificationClient on load and receives progress, message-box
 * and close calls through its INotificationHandler methods, marshalling them to the UI thread. A
 * one-second timer closes the form after 35 idle seconds, with a countdown from 30. In balloon
 * mode the form stays hidden behind a tray icon until the user clicks it.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Notification;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Properties;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Shared;
using ElteLix.ManagedPrintServices.Client.Agent.Updater.Utilities;
using Strings = ElteLix.ManagedPrintServices.Client.Agent.Updater.Properties.Strings;
using System.Threading.Tasks;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    public class UpdateProgressForm : Form, INotificationHandler
    {
        /// <summary>
        /// Created on Load, then disposed and cleared on FormClosing; Dispose covers the case where
        /// it is still set.
        /// </summary>
        private NotificationClient notificationClient;
        /// <summary>
        /// Idle seconds before the countdown appears and before the form closes, so the countdown
        /// runs for 5 seconds.
        /// </summary>
        private const int secondsToWarning = 30;
        private const int secondsToAutoClose = 35;
        /// <summary>
        /// True while the form is hidden behind the tray icon; cleared for good once the user
        /// clicks the icon or balloon.
        /// </summary>
        private bool shouldShowBalloon;
        /// <summary>
        /// The question currently waiting for an answer; OnShowMessageBox sets it on the caller's
        /// thread, and HandleMessageBox and the timer read it on the UI thread.
        /// </summary>
        private MessageBoxEntry messageBoxEntry;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Panel panelProgress;
        private System.Windows.Forms.Label labelSeparator;
        private System.Windows.Forms.PictureBox pictureBoxIcon;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.ListBox listBoxDetails;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Timer shutdownTimer;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Label labelCloseWarning;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Cleared on FormClosing so notifications arriving during and after shutdown are dropped.
        /// </summary>
        private bool canProcessNotification = true;
        /// <summary>
        /// TickCount in milliseconds at the last user or notification activity; the timer measures
        /// idleness from it.
        /// </summary>
        private int lastActivity = Environment.TickCount;
        private System.ComponentModel.IContainer components = new System.ComponentModel.Container();

        public UpdateProgressForm()
        {
            InitializeComponent();
            labelCloseWarning.Text = "";
            progressBar.Visible = false;

            // Started on Load, once the window handle exists, so Invoke from other threads can
            // reach the form.
            Load += (sender, args) =>
            {
                notificationClient = new NotificationClient(this);
                notificationClient.Start();
                shutdownTimer.Start();
            };

            // Order matters: new notifications are blocked first, then DoEvents runs already
            // queued UI messages before the client is disposed, and the tray icon is hidden last.
            FormClosing += (sender, args) =>
            {
                Logger.Log("[UpdateProgressForm] Form closing");
                CanProcessNotification = false;
                Application.DoEvents();
                notificationClient.Dispose();
                notificationClient = null;
                notifyIcon.Visible = false;
            };
        }

        /// <summary>
        /// With showBalloon the form loads fully transparent and hides itself once shown, so only
        /// the tray icon and its balloon are visible while the message loop and timer keep running.
        /// </summary>
        public UpdateProgressForm(string title, string description, bool showBalloon)
            : this()
        {
            Text = title;
            labelDescription.Text = description;
            shouldShowBalloon = showBalloon;

            if (shouldShowBalloon)
            {
                notifyIcon.Text = title;
                notifyIcon.Visible = true;
                ShowInBalloon(Strings.UpdateInProgress);
                Opacity = 0d;
                Shown += (sender, args) =>
                {
                    Visible = false;
                };
            }
        }

        /// <summary>
        /// Handles both icon and balloon clicks. The first click reveals the form and leaves
        /// balloon mode, and any pending question is then shown as a real dialog; DoEvents lets the
        /// form paint before that modal call.
        /// </summary>
        private void notifyIcon_Clicked(object sender, EventArgs e)
        {
            if (shouldShowBalloon)
            {
                shouldShowBalloon = false;
                notifyIcon.Visible = false;
                Opacity = 1d;
                Visible = true;
                Application.DoEvents();
                HandleMessageBox();
            }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Logger.Log("[UpdateProgressForm] User closed the form.");
            Close();
        }

        private void listBoxDetails_Click(object sender, EventArgs e)
        {
            ResetInactivityTimeout();
        }

        /// <summary>
        /// Runs every 1000 ms. Example: 32 idle seconds shows "Auto closing in 3 seconds..."; at 35
        /// the timer stops and the form closes. Integer division counts a second only once it has
        /// fully elapsed.
        /// </summary>
        private void shutdownTimer_Tick(object sender, EventArgs e)
        {
            // A pending message box keeps the form alive
            if (messageBoxEntry != null)
            {
                ResetInactivityTimeout();
            }

            int secondsIdle = (Environment.TickCount - lastActivity) / 1000;

            if (secondsIdle >= secondsToWarning)
            {
                int secondsLeft = secondsToAutoClose - secondsIdle;
                string warning = string.Format("Auto closing in {0} {1}...", secondsLeft, secondsLeft > 1 ? "seconds" : "second");
                labelCloseWarning.Text = warning;
            }

            if (secondsIdle >= secondsToAutoClose)
            {
                shutdownTimer.Stop();
                Close();
            }
        }

        private void ResetInactivityTimeout()
        {
            lastActivity = Environment.TickCount;
            labelCloseWarning.Text = "";
        }

        /// <summary>
        /// Selecting the new item scrolls the list to it, and clearing the selection afterwards
        /// leaves no row highlighted; Activate brings the form forward on each detail.
        /// </summary>
        private void AddProgressDetail(string detail)
        {
            progressBar.Visible = true;
            listBoxDetails.SelectedIndex = listBoxDetails.Items.Add(detail);
            listBoxDetails.SelectedIndex = -1;
            Activate();
        }

        private void ShowInBalloon(string detail, int style = 0)
        {
            // The bits are tested in the order 0x40, 0x30, 0x10. 0x30 needs both of its bits set,
            // so 0x10 alone shows Error and 0x20 alone shows no icon.
            ToolTipIcon icon = (style & 0x40) != 0 ? ToolTipIcon.Info
                : (style & 0x30) == 0x30 ? ToolTipIcon.Warning
                : (style & 0x10) != 0 ? ToolTipIcon.Error
                : ToolTipIcon.None;
            notifyIcon.ShowBalloonTip(10000, Text, detail, icon);
        }

        /// <summary>
        /// Runs on the UI thread. In balloon mode it only shows the text as a balloon and sets no
        /// result, so the caller's wait runs out unless the icon is clicked in time, which calls
        /// this again for a real dialog. Otherwise the dialog's result is turned into a string and
        /// handed to the waiting caller.
        /// </summary>
        private void HandleMessageBox()
        {
            MessageBoxEntry entry = messageBoxEntry;

            if (entry != null)
            {
                if (shouldShowBalloon)
                {
                    ShowInBalloon(entry.Message, entry.MessageBoxStyle);
                    return;
                }

                string result = Utility.MessageBoxTimeout(this, entry.Message, Text, entry.MessageBoxStyle, 20000).ToString();
                entry.SetResult(result);
            }
        }

        /// <summary>
        /// False before the handle exists, after FormClosing has run, or while disposing, so the
        /// handler methods drop calls rather than invoke into a form that cannot take them.
        /// </summary>
        private bool CanProcessNotification
        {
            get { return canProcessNotification && IsHandleCreated && !Disposing && !IsDisposed; }
            set { canProcessNotification = value; }
        }

        /// <summary>
        /// Reached through INotificationHandler, possibly off the UI thread, in which case it
        /// re-enters itself through Invoke. Example with the default Maximum of 100: current 3 of
        /// total 4 gives 75; 4 of 4 gives 100, capped to 99, so the bar fills only in
        /// OnCloseMessage. total must be non-zero.
        /// </summary>
        public void OnNotifyProgress(string description, int current, int total)
        {
            if (!CanProcessNotification)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action<string, int, int>(OnNotifyProgress), description, current, total);
                return;
            }

            ResetInactivityTimeout();
            int value = Math.Abs(progressBar.Maximum * current / total);
            progressBar.Value = Math.Min(progressBar.Maximum - 1, value);
            AddProgressDetail(description);
        }

        /// <summary>
        /// Blocks the calling thread for the answer for up to 20000 ms and returns null on timeout
        /// or when notifications are off. Invoke runs HandleMessageBox synchronously, so in dialog
        /// mode the result is already set and WaitOne returns at once; in balloon mode the wait
        /// gives the user time to click the icon. The finally block disposes the entry, so a late
        /// SetResult is ignored, and clears the field so the timer stops keeping the form open.
        /// </summary>
        public string OnShowMessageBox(string question, int messageBoxStyle)
        {
            if (!CanProcessNotification)
            {
                return null;
            }

            Invoke(new Action(ResetInactivityTimeout));
            var entry = new MessageBoxEntry(question, messageBoxStyle);

            try
            {
                messageBoxEntry = entry;
                Invoke(new Action(HandleMessageBox));

                if (entry.ResultReady.WaitOne(20000))
                {
                    return entry.Result;
                }

                return null;
            }
            finally
            {
                entry.Dispose();
                messageBoxEntry = null;
            }
        }

        /// <summary>
        /// Fills the bar and adds the final text as a detail; in balloon mode the text also appears
        /// as a balloon.
        /// </summary>
        public void OnCloseMessage(string extraInformation)
        {
            if (!CanProcessNotification)
            {
                return;
            }

            if (InvokeRequired)
            {
                Invoke(new Action<string>(OnCloseMessage), extraInformation);
                return;
            }

            ResetInactivityTimeout();
            progressBar.Value = progressBar.Maximum;
            AddProgressDetail(extraInformation);

            if (shouldShowBalloon)
            {
                ShowInBalloon(extraInformation);
            }

            // Jump straight to the auto close warning
            lastActivity = Environment.TickCount - secondsToWarning * 1000;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            if (notificationClient != null)
            {
                notificationClient.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateProgressForm));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panelProgress = new System.Windows.Forms.Panel();
            this.labelDescription = new System.Windows.Forms.Label();
            this.pictureBoxIcon = new System.Windows.Forms.PictureBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.listBoxDetails = new System.Windows.Forms.ListBox();
            this.labelSeparator = new System.Windows.Forms.Label();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.buttonClose = new System.Windows.Forms.Button();
            this.labelCloseWarning = new System.Windows.Forms.Label();
            this.shutdownTimer = new System.Windows.Forms.Timer(this.components);
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.tableLayoutPanel1.SuspendLayout();
            this.panelProgress.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).BeginInit();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();
            //
            // tableLayoutPanel1
            //
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.panelProgress, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.labelSeparator, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 1, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 2F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(404, 232);
            this.tableLayoutPanel1.TabIndex = 0;
            //
            // panelProgress
            //
            this.panelProgress.BackColor = System.Drawing.SystemColors.Control;
            this.panelProgress.Controls.Add(this.labelDescription);
            this.panelProgress.Controls.Add(this.pictureBoxIcon);
            this.panelProgress.Controls.Add(this.progressBar);
            this.panelProgress.Controls.Add(this.listBoxDetails);
            this.panelProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelProgress.Location = new System.Drawing.Point(23, 3);
            this.panelProgress.Name = "panelProgress";
            this.panelProgress.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
            this.panelProgress.Size = new System.Drawing.Size(358, 184);
            this.panelProgress.TabIndex = 1;
            //
            // labelDescription
            //
            this.labelDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDescription.AutoEllipsis = true;
            this.labelDescription.AutoSize = true;
            this.labelDescription.BackColor = System.Drawing.Color.Transparent;
            this.labelDescription.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelDescription.Location = new System.Drawing.Point(67, 17);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(232, 19);
            this.labelDescription.TabIndex = 3;
            this.labelDescription.Text = "Update to version 10.0.2456 ...";
            //
            // pictureBoxIcon
            //
            this.pictureBoxIcon.BackColor = System.Drawing.Color.Transparent;
            this.pictureBoxIcon.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxIcon.Image")));
            this.pictureBoxIcon.Location = new System.Drawing.Point(17, 11);
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.Size = new System.Drawing.Size(32, 32);
            this.pictureBoxIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBoxIcon.TabIndex = 2;
            this.pictureBoxIcon.TabStop = false;
            //
            // progressBar
            //
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.BackColor = System.Drawing.SystemColors.Control;
            this.progressBar.Location = new System.Drawing.Point(0, 57);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(358, 23);
            this.progressBar.TabIndex = 1;
            //
            // listBoxDetails
            //
            this.listBoxDetails.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.listBoxDetails.FormattingEnabled = true;
            this.listBoxDetails.Location = new System.Drawing.Point(0, 85);
            this.listBoxDetails.Name = "listBoxDetails";
            this.listBoxDetails.Size = new System.Drawing.Size(358, 95);
            this.listBoxDetails.TabIndex = 0;
            this.listBoxDetails.Click += new System.EventHandler(this.listBoxDetails_Click);
            //
            // labelSeparator
            //
            this.labelSeparator.BackColor = System.Drawing.SystemColors.Control;
            this.labelSeparator.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tableLayoutPanel1.SetColumnSpan(this.labelSeparator, 3);
            this.labelSeparator.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.labelSeparator.Location = new System.Drawing.Point(13, 190);
            this.labelSeparator.Margin = new System.Windows.Forms.Padding(13, 0, 13, 0);
            this.labelSeparator.Name = "labelSeparator";
            this.labelSeparator.Size = new System.Drawing.Size(378, 2);
            this.labelSeparator.TabIndex = 2;
            //
            // tableLayoutPanel2
            //
            this.tableLayoutPanel2.ColumnCount = 2;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 103F));
            this.tableLayoutPanel2.Controls.Add(this.buttonClose, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.labelCloseWarning, 0, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(23, 195);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(358, 34);
            this.tableLayoutPanel2.TabIndex = 3;
            //
            // buttonClose
            //
            this.buttonClose.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.buttonClose.Location = new System.Drawing.Point(275, 5);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(80, 23);
            this.buttonClose.TabIndex = 0;
            this.buttonClose.Text = "&Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            //
            // labelCloseWarning
            //
            this.labelCloseWarning.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.labelCloseWarning.AutoSize = true;
            this.labelCloseWarning.ForeColor = System.Drawing.SystemColors.GrayText;
            this.labelCloseWarning.Location = new System.Drawing.Point(78, 10);
            this.labelCloseWarning.Name = "labelCloseWarning";
            this.labelCloseWarning.Size = new System.Drawing.Size(174, 13);
            this.labelCloseWarning.TabIndex = 1;
            this.labelCloseWarning.Text = "[place holder] Closing in seconds ...";
            //
            // shutdownTimer
            //
            this.shutdownTimer.Interval = 1000;
            this.shutdownTimer.Tick += new System.EventHandler(this.shutdownTimer_Tick);
            //
            // notifyIcon
            //
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.notifyIcon.Text = "notifyIcon";
            this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.notifyIcon_Clicked);
            this.notifyIcon.Click += new System.EventHandler(this.notifyIcon_Clicked);
            //
            // UpdateProgressForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(404, 232);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateProgressForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Agent Updater";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panelProgress.ResumeLayout(false);
            this.panelProgress.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).EndInit();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Hand-off between the thread asking a question and the UI thread answering it. SetResult
        /// and Dispose take the same lock and Dispose nulls the event, so a result that arrives
        /// after the asker gave up is dropped instead of being set on a disposed event.
        /// </summary>
        private class MessageBoxEntry : IDisposable
        {
            public MessageBoxEntry(string message, int messageBoxStyle)
            {
                Message = message;
                MessageBoxStyle = messageBoxStyle;
                ResultReady = new AutoResetEvent(false);
            }

            public void Dispose()
            {
                lock (this)
                {
                    if (ResultReady != null)
                    {
                        ResultReady.Dispose();
                        ResultReady = null;
                    }
                }
            }

            public void SetResult(string result)
            {
                lock (this)
                {
                    if (ResultReady != null)
                    {
                        Result = result;
                        ResultReady.Set();
                    }
                }
            }

            public string Message { get; private set; }

            public int MessageBoxStyle { get; private set; }

            public AutoResetEvent ResultReady { get; private set; }

            public string Result { get; private set; }
        }
    }

    internal class Program
    {
        /// <summary>
        /// Returns -1 when a check fails, -2 when the updater task does not finish within 60
        /// minutes, and 0 otherwise. The UI is shown or spawned whether or not a task was started;
        /// when it is shown here, Application.Run blocks until the form closes, and only then does
        /// the wait on the task begin.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Seed single instance 
            using (var instanceEnforcer = new ApplicationInstanceEnforcer("AgentUpdater", Strings.ApplicationTitle, false))
            {
                var usage = new Usage(args);
                Helper.InitializeLogging(usage);
                Task updateTask = null;

                // Spin up the updater if executing normally
                if (usage.IsExecutionMode)
                {
                    // Other instances are refused only here, in execution mode; outside it the
                    // enforcer's result is not checked.
                    if (!instanceEnforcer.IsOnlyInstance)
                    {
                        Helper.ShowErrorWhenInteractive(Strings.AnotherInstanceIsAlreadyRunning, Helper.BrandedApplicationTitle);
                        return -1;
                    }

                    if (!Helper.IsSupportedOs())
                    {
                        Helper.ShowErrorWhenInteractive(Strings.UnsupportedOs);
                        return -1;
                    }

                    if (!Helper.IsSupportedOsSp())
                    {
                        Helper.ShowErrorWhenInteractive(Strings.UnsupportedOsSp);
                        return -1;
                    }

                    if (!Helper.IsAdminUser && !Helper.IsSystemAccount)
                    {
                        Helper.ShowErrorWhenInteractive(Strings.ErrorUserMustBeAdmin);
                        return -1;
                    }

                    // Started before the UI, so the notification server already exists when a
                    // client connects.
                    updateTask = StartUpdater(usage);
                }

                // The UI runs in this process when the argument asks for it, or when an
                // interactive non-system user started it without an initiator session; otherwise
                // it is sent to another session.
                if (usage.RunProgressUI || (Helper.IsInteractive && usage.InitiatorSessionId < 0 && !Helper.IsSystemAccount))
                {
                    // Invoked to show UI or no other UI is present -- show UI immediately 
                    ShowProgressUI(usage);
                }
                else
                {
                    SpawnProgressUI(usage);
                }

                const int progressUITimeout = 60; // in minutes
                var exitCode = 0;

                Helper.Log("[Program] (Main) Waiting for updater task...");

                if (updateTask != null)
                {
                    // Updater exceptions are caught inside the task, so this wait reports
                    // completion or timeout for them.
                    exitCode = (updateTask.Wait(TimeSpan.FromMinutes(progressUITimeout)) ? 0 : -2);
                }

                Helper.Log("[Program] (Main) Exits with code:{0}", exitCode);
                return exitCode;
            }
        }

        private static void ShowProgressUI(Usage usage)
        {
            Helper.Log("[Program] (ShowProgressUI) Showing UI...");

            string title = Helper.BrandedApplicationTitle;
            // Reads as the execution type, then " to" when RunUpdate is set, then the updater
            // version.
            string description = $"{usage.ExecutionType}{(usage.RunUpdate ? " to" : "")} {UpdaterShared.UpdaterVersion}";

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateProgressForm(title, description, usage.ShowBalloon));
        }

        private static void SpawnProgressUI(Usage usage)
        {
            Helper.Log("[Program] (SpawnProgressUI) Spawning UI...");

            // Determine target session
            var targetSessionId = usage.InitiatorSessionId;

            // A negative id means no initiator session was given; the active user session is then
            // looked up, and a result that is still negative means none was found.
            if (targetSessionId < 0)
            {
                targetSessionId = NativeMethods.FindActiveUserSession();
                Helper.Log("[Main](SpawnProgressUI) NotifyToSession not specified. Try the only active session: {0}", targetSessionId);
            }

            if (targetSessionId >= 0)
            {
                try
                {
                    Helper.Log("[Main](SpawnProgressUI) Starting '{0}' to session {1}", Assembly.GetExecutingAssembly().Location, targetSessionId);
                    // Example: with no initiator session the child gets "/RunProgressUI
                    // /ShowBalloon"; with an initiator session and no balloon request it gets only
                    // "/RunProgressUI" and shows the full window.
                    var commandLine = $"{"/RunProgressUI"} {(usage.InitiatorSessionId < 0 || usage.ShowBalloon ? "/ShowBalloon" : "")}";
                    NativeMethods.StartUserProgram(Assembly.GetExecutingAssembly().Location, commandLine, targetSessionId);
                }
                catch (Exception e)
                {
                    // A failed launch is only logged; the update goes on without UI.
                    Helper.LogException(e, "Failed to run ProgressUI into session {0}", targetSessionId);
                }
            }
            else
            {
                Helper.Log("[Main](SpawnProgressUI) No suitable target session found.");
            }
        }

        private static Task StartUpdater(Usage usage)
        {
            // Set up before the task starts, so a UI client can connect while the task waits for
            // it.
            Helper.InitializeNotificationServer();

            // Create the updater task
            return Task.Factory.StartNew(() =>
            {
                bool success = false;

                try
                {
                    // Waits up to 2000 ms for a UI client, then runs the update anyway, logging
                    // when none appeared.
                    if (!Helper.NotificationServer.WaitForClientReady(2000))
                    {
                        Helper.Log("[Main](StartUpdater) No active ProgressUI client detected in 2 seconds");
                    }
                    Task.Delay(200).Wait(); // Let the client sniff small bit to be aware of the first notification
                    new Updater(usage).Run();
                    success = true;
                }
                catch (Exception e)
                {
                    // The failure is logged, added as a progress line, and sent as an error
                    // combining the run-failure text with the exception message.
                    var title = Helper.BrandedApplicationTitle;
                    Helper.LogException(e, string.Format(System.Globalization.CultureInfo.CurrentUICulture, Strings.UpdaterFailedWithExceptionMessage, title, Helper.GetExceptionMessage(e)));
                    Helper.NotifyProgress(Helper.GetExceptionMessage(e));
                    Helper.NotifyError(string.Format(Strings.Culture, Strings.RunFailureMessage, Helper.BrandedApplicationTitle, usage.ExecutionType) + "\r\n\r\n" + Helper.GetExceptionMessage(e));
                }

                Task.Delay(200).Wait(); // Let some UI delay so that the last progress update is visible
                // Sent after both success and failure, so a connected UI gets a final line either
                // way.
                Helper.NotifyClose($"{usage.ExecutionType} {(success ? "succeeded" : "failed")}");
            });
        }
    }
}
