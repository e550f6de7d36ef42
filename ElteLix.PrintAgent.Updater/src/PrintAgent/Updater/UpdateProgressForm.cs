/*
 * Shows update progress in a small dialog that notification callbacks drive from another thread,
 * and closes the dialog after a spell of inactivity. On load it starts a NotificationClient, with
 * the form as its handler, and a one-second shutdown timer. The OnNotify and OnClose handlers
 * switch onto the UI thread, add lines to the detail list, move the progress bar and reset the
 * inactivity clock. OnShowMessageBox blocks its calling thread on a MessageBoxEntry while the UI
 * thread shows the question, or, in balloon mode, until the tray icon is clicked. The shared
 * fields lastActivity and messageBoxEntry tie these handlers to the timer.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ElteLix.PrintAgent.Updater.Properties;
using System.Linq;
using ElteLix.PrintAgent.Updater.Utilities;

namespace ElteLix.PrintAgent.Updater
{
    public partial class UpdateProgressForm : Form, Notification.INotificationHandler
    {
        /// <summary>
        /// Created in Load and disposed in FormClosing, so it exists only while the form has a
        /// handle; Dispose releases it too if it is still set.
        /// </summary>
        private Notification.NotificationClient notificationClient = null;
        /// <summary>
        /// After 30 idle seconds a countdown appears, and at 35 the form closes, which leaves a
        /// five-second warning.
        /// </summary>
        private const int secondsToWarning = 30;
        private const int secondsToAutoClose = 35;
        /// <summary>
        /// True while the form stays hidden behind the tray icon; it is cleared once the user
        /// clicks the icon or its balloon.
        /// </summary>
        private bool shouldShowBalloon = false;
        /// <summary>
        /// The question OnShowMessageBox is waiting on; it is set only during that wait, and while
        /// it is set the timer keeps the form open.
        /// </summary>
        private MessageBoxEntry messageBoxEntry = null;

        public UpdateProgressForm()
        {
            InitializeComponent();
            labelCloseWarning.Text = "";
            progressBar.Visible = false;

            // Starting the client in Load means the window handle already exists by the time
            // callbacks try to Invoke onto it.
            Load += (e, p) => {
                notificationClient = new Notification.NotificationClient(this);
                notificationClient.Start();
                shutdownTimer.Start();
            };

            // The flag is cleared first so that callbacks arriving during shutdown return early.
            // DoEvents lets Invoke calls already queued run before the client is disposed, and the
            // tray icon is then removed.
            FormClosing += (e, p) =>{
                Logger.Log("[UpdateProgressForm] Form closing");
                CanProcessNotification = false;
                Application.DoEvents();
                notificationClient.Dispose();
                notificationClient = null;
                notifyIcon.Visible = false;
            };
        }

        /// <summary>
        /// In balloon mode the form is created fully transparent and hidden as soon as it is shown,
        /// so only the tray icon and its balloon are seen until the user clicks them.
        /// </summary>
        public UpdateProgressForm(string title, string description, bool showBalloon)
            : this()
        {
            this.Text = title;
            this.labelDescription.Text = description;

            shouldShowBalloon = showBalloon;
            if (shouldShowBalloon)
            {
                notifyIcon.Text = title;
                notifyIcon.Visible = true;
                ShowInBalloon(Strings.UpdateInProgress);
                this.Opacity = 0.0;
                Shown += (e,p) => this.Visible = false;
            }
        }

        /// <summary>
        /// Leaves balloon mode once: it shows the form, pumps messages so the form paints, then
        /// shows any question OnShowMessageBox is still waiting on as a real message box.
        /// </summary>
        private void notifyIcon_Clicked(object sender, System.EventArgs e)
        {
            if (shouldShowBalloon)
            {
                shouldShowBalloon = false;
                notifyIcon.Visible = false;
                this.Opacity = 1.0;
                this.Visible = true;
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
            // any list box activity will reset the timer
            ResetInactivityTimeout();
        }

        private void shutdownTimer_Tick(object sender, EventArgs e)
        {
            // While we have a message box open, need to keep the window from auto-closing
            if (messageBoxEntry != null)
                ResetInactivityTimeout();

            // calculate elapsed time
            int seconds = (Environment.TickCount - lastActivity) / 1000;

            // if beyond warning threshold, update the warning text
            if (seconds >= secondsToWarning)
            {
                // At 32 idle seconds secondsLeft is 3 and the label reads "Auto closing in 3
                // seconds..."; at 34 it reads "1 second".
                int secondsLeft = secondsToAutoClose - seconds ;
                string closeWarning = string.Format("Auto closing in {0} {1}...", secondsLeft,
                    (secondsLeft > 1 ? "seconds" : "second"));
                labelCloseWarning.Text = closeWarning;
            }

            // if beyond auto close threshold, close down
            if (seconds >= secondsToAutoClose)
            {
                shutdownTimer.Stop();
                Close();
            }
        }

        /// <summary>
        /// Environment.TickCount, in milliseconds, at the last user or notification activity; the
        /// timer measures idle time from it, and OnCloseMessage backdates it.
        /// </summary>
        private int lastActivity = Environment.TickCount;
        /// <summary>
        /// Resets the inactivity timeout.
        /// </summary>
        private void ResetInactivityTimeout()
        {
            lastActivity = Environment.TickCount;
            labelCloseWarning.Text = "";
        }

        /// <summary>
        /// Selecting the new item scrolls the list to it, and resetting the index to -1 removes the
        /// highlight; Activate brings the form to the front for each new line.
        /// </summary>
        private void AddProgressDetail(string detail)
        {
            progressBar.Visible = true;
            listBoxDetails.SelectedIndex = listBoxDetails.Items.Add(detail);
            listBoxDetails.SelectedIndex = -1;
            Activate();
        }

        /// <summary>
        /// Picks the balloon icon from bits 0x30 of a message box style: 0x10 gives Error, 0x20 or
        /// 0x30 give Warning, and no bits give Info. The balloon asks to stay for 10 seconds.
        /// </summary>
        private void ShowInBalloon(string detail, int style = 0)
        {
            var toolTipIcon = ((style & 0x00000030) == 0x00000010) ? ToolTipIcon.Error : ((style & 0x00000030) != 0) ? ToolTipIcon.Warning : ToolTipIcon.Info;
            notifyIcon.ShowBalloonTip(10000, Text, detail, toolTipIcon);
        }

        /// <summary>
        /// Runs on the UI thread. In balloon mode it only shows the question as a balloon and sets
        /// no result, so the waiting caller gets an answer only if the tray icon is clicked within
        /// its wait. Otherwise it shows a message box that gives up after 20 seconds and passes the
        /// DialogResult name, such as "Yes", to the entry.
        /// </summary>
        private void HandleMessageBox()
        {
            var entry = messageBoxEntry;
            if (entry != null)
            {
                if (shouldShowBalloon)
                    ShowInBalloon(entry.Message, entry.MessageBoxStyle);
                else
                {
                    var result = MessageBoxTimeout.Show(this, entry.Message, Text, entry.MessageBoxStyle, 20 * 1000).ToString();
                    entry.SetResult(result);
                }
            }
        }

        private bool canProcessNotification = true;

        /// <summary>
        /// Controls whether notifications will be handled or ignored.
        /// </summary>
        private bool CanProcessNotification
        {
            get
            {
                // Invoke needs a created handle, so callbacks are dropped before the handle
                // exists, once it is being disposed or is disposed, and after FormClosing clears
                // the flag.
                return canProcessNotification && this.IsHandleCreated && !this.Disposing && !this.IsDisposed;
            }
            set
            {
                canProcessNotification = value;
            }
        }

        #region INotificationHandler Members

        /// <summary>
        /// Called from the notification thread; it re-enters itself on the UI thread through Invoke
        /// and returns after that call has run.
        /// </summary>
        public void OnNotifyProgress(string description, int current, int total)
        {
            if (!CanProcessNotification)
                return;

            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, int, int>(OnNotifyProgress), description, current, total);
                return;
            }

            ResetInactivityTimeout();
            
            // With the default Maximum of 100, current 3 of total 4 gives 75. The value is capped
            // at Maximum - 1, so only OnCloseMessage fills the bar.
            int newProgress = System.Math.Abs((progressBar.Maximum * current / total));
            progressBar.Value = System.Math.Min(progressBar.Maximum - 1, newProgress);
            AddProgressDetail(description);
        }

        /// <summary>
        /// Runs on the calling thread and blocks it for up to 20 seconds. It returns the
        /// DialogResult name, or null when notifications are off or no answer arrives in time.
        /// </summary>
        public string OnShowMessageBox(string question, int messageBoxStyle)
        {
            if (!CanProcessNotification)
                return null;

            this.Invoke(new Action(ResetInactivityTimeout));

            var entry = new MessageBoxEntry(question, messageBoxStyle);
            try
            {
                // Publishing the entry lets timer ticks keep the form open and lets a later
                // tray-icon click show the question.
                messageBoxEntry = entry;
                this.Invoke(new Action(HandleMessageBox));

                if (entry.ResultReady.WaitOne(20 * 1000))
                    return entry.Result;
                else
                    return null; // wait timeout
            }
            finally
            {
                // Disposing under the entry's lock makes any late SetResult do nothing, and
                // clearing the field lets the inactivity clock run again.
                entry.Dispose();
                messageBoxEntry = null;
            }
        }

        /// <summary>
        /// Marks the update finished: it fills the bar, adds the final text to the list and, in
        /// balloon mode, repeats that text as a balloon.
        /// </summary>
        public void OnCloseMessage(string extraInformation)
        {
            if (!CanProcessNotification)
                return;

            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(OnCloseMessage), extraInformation);
                return;
            }

            ResetInactivityTimeout();
                
            progressBar.Value = progressBar.Maximum;             // Full progress
            AddProgressDetail(extraInformation);
            if (shouldShowBalloon)
                ShowInBalloon(extraInformation);

            // Backdating by 30 seconds puts the form at the warning threshold, so the next tick
            // shows "Auto closing in 5 seconds..." and the form closes about five seconds later.
            lastActivity = Environment.TickCount - secondsToWarning * 1000;       // Close soon
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // After a normal close, FormClosing has already disposed and cleared the client, so
            // here it is disposed only if that did not happen.
            if (notificationClient != null)
                notificationClient.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hands one answer from the UI thread to the thread blocked in OnShowMessageBox. The lock
        /// orders SetResult against Dispose, so a result set after disposal is dropped.
        /// </summary>
        class MessageBoxEntry: IDisposable
        {
            public MessageBoxEntry(string message, int messageBoxStyle)
            {
                this.Message = message;
                this.MessageBoxStyle = messageBoxStyle;
                this.ResultReady = new AutoResetEvent(false);
            }

            public void Dispose()
            {
                lock (this)
                {
                    if (ResultReady != null)
                    {
                        ResultReady.Close();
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
}
