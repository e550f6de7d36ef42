/*
 * Runs the updater progress form on its own STA thread and posts notifications through a
 * NotificationServer. Each posted text must appear as an entry in the form's list, and the close
 * message must fill the progress bar. Private controls are read by reflection through Field, and
 * every read goes through form.Invoke so it runs on the UI thread. WaitForItems polls because the
 * form raises no event when an entry is added.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElteLix.PrintAgent.Updater.Notification;
using Xunit;

namespace ElteLix.PrintAgent.Updater.Tests
{
    public class UpdateProgressFormTests
    {
        /// <summary>
        /// Reads a non-public instance field of UpdateProgressForm by name. An unknown name makes
        /// GetField return null, and the GetValue call then throws.
        /// </summary>
        private static T Field<T>(Form form, string name)
        {
            return (T)typeof(UpdateProgressForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, about 10 seconds, and stops once count
        /// entries exist. It returns the last snapshot even if it is short, so callers assert on
        /// the contents.
        /// </summary>
        private static string[] WaitForItems(Form form, int count)
        {
            string[] items = new string[0];
            for (int i = 0; i < 100 && items.Length < count; i++)
            {
                Thread.Sleep(100);
                // Invoke runs the copy on the UI thread that owns the ListBox and blocks until it
                // is done.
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
        /// The updater side posts steps through the notification server; the form's client shows
        /// each one in the list and fills the bar on the close message.
        /// </summary>
        [Fact]
        public void FormShowsTheStepsTheUpdaterPosts()
        {
            UpdateProgressForm form = null;
            Exception uiError = null;
            var shown = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                try
                {
                    form = new UpdateProgressForm("Updater", "Update to 1.0.0.0", false);
                    form.Shown += (s, e) => shown.Set();
                    Application.Run(form);
                }
                catch (Exception e)
                {
                    // Kept so the assertion on the Shown event can report why the form never
                    // appeared.
                    uiError = e;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            // The server is created after the UI thread starts. WaitForClientReady then waits for
            // the form's client to connect before anything is posted.
            using (var server = new NotificationServer())
            {
                Assert.True(shown.WaitOne(60000), "form not shown: " + uiError);
                Assert.True(server.WaitForClientReady(10000));
                server.NotifyProgress("Copy file Agent.config", 5, 20);
                // One message at a time: the channel holds the latest notification only.
                WaitForItems(form, 1);
                server.PostCloseMessage("Update succeeded");
                string[] items = WaitForItems(form, 2);
                // maximum starts at -1 so that, if the read on the UI thread never ran, it cannot
                // equal value.
                int value = 0, maximum = -1;
                form.Invoke(new Action(() => { value = Field<ProgressBar>(form, "progressBar").Value; maximum = Field<ProgressBar>(form, "progressBar").Maximum; }));

                Assert.Equal(new[] { "Copy file Agent.config", "Update succeeded" }, items);
                // Value equal to Maximum means the close message filled the bar.
                Assert.Equal(maximum, value);
            }

            // Closing on the UI thread ends Application.Run, which lets the thread finish so Join
            // succeeds.
            form.Invoke(new Action(form.Close));
            Assert.True(ui.Join(30000));
        }
    }
}
