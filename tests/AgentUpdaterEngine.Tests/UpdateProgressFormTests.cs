/*
 * Drives the update progress form on its own STA UI thread while the test thread plays the engine.
 * The test thread sends notifications through Helper's notification server and reads the form's
 * private list box and progress bar by reflection. The order is: start the form's thread and the
 * server, wait for the form to show and for its client to be ready, then send one progress step.
 * After that step is listed, it sends the close message and checks both lines and a full bar.
 * Every read of a control goes through form.Invoke so that it runs on the UI thread.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Tests
{
    [Collection("Engine")] // the engine's notification server is process-wide: no updater steps in parallel
    public class UpdateProgressFormTests
    {
        /// <summary>
        /// Reads a private instance field of UpdateProgressForm by name. A misspelt name makes
        /// GetField return null, and the GetValue call then throws.
        /// </summary>
        private static T Field<T>(Form form, string name)
        {
            return (T)typeof(UpdateProgressForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 seconds), copying the list box items on
        /// the UI thread. It returns whatever is there even when there are fewer than count items,
        /// so a shortfall surfaces in the caller's assertions.
        /// </summary>
        private static string[] WaitForItems(Form form, int count)
        {
            string[] items = new string[0];
            for (int i = 0; i < 100 && items.Length < count; i++)
            {
                Thread.Sleep(100);
                form.Invoke(new Action(() =>
                {
                    var list = Field<ListBox>(form, "listBoxDetails");
                    items = new string[list.Items.Count];
                    list.Items.CopyTo(items, 0);
                }));
            }
            return items;
        }

        /// <summary>
        /// The engine reports through Helper's notification server (memory-mapped file, mutex and
        /// events); the progress form's client lists each step and fills the bar on close.
        /// </summary>
        [Fact]
        public void FormShowsTheStepsTheEngineNotifies()
        {
            UpdateProgressForm form = null;
            Exception uiError = null;
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                try
                {
                    form = new UpdateProgressForm("MPS Agent Update", "Update to 1.0.0.0", false);
                    form.Shown += (s, e) => shown.Set();
                    Application.Run(form);
                }
                catch (Exception e)
                {
                    uiError = e;
                }
            });
            // WinForms needs a single-threaded apartment on the thread that runs the message loop.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            Helper.InitializeNotificationServer();
            Assert.True(shown.WaitOne(60000), "form not shown: " + uiError);
            // Sending before the form's client is ready could lose the message, so the test waits
            // up to 10 seconds for it.
            Assert.True(Helper.NotificationServer.WaitForClientReady(10000));
            Helper.NotifyProgress("Copy file {0}", "AgentService.exe");
            // One message at a time: the channel holds the latest notification only.
            WaitForItems(form, 1);
            Helper.NotifyClose("Update succeeded");
            string[] items = WaitForItems(form, 2);
            // maximum starts at -1 and value at 0, so if the Invoke below never assigned them the
            // equality check would fail.
            int value = 0, maximum = -1;
            form.Invoke(new Action(() => { value = Field<ProgressBar>(form, "progressBar").Value; maximum = Field<ProgressBar>(form, "progressBar").Maximum; }));

            Assert.Equal(new[] { "Copy file AgentService.exe", "Update succeeded" }, items);
            Assert.Equal(maximum, value);
            // Closing on the UI thread ends Application.Run, which lets the thread finish within
            // the 30-second join.
            form.Invoke(new Action(form.Close));
            Assert.True(ui.Join(30000));
        }
    }
}
