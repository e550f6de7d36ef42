/*
 * Checks single-instance enforcement by name. The first enforcer holds the name, a second one with
 * the same name is refused while the first lives, and after the first is disposed a new one is the
 * only instance. A second test checks that signalling the shutdown event by name closes a running
 * Windows Forms message loop. The GUID-based name keeps test runs from colliding with each other.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Tests
{
    [Collection("agent")]
    public class SingleInstanceAndShutdownTests
    {
        [Fact]
        public void OnlyTheFirstInstanceRunsUntilItIsDisposed()
        {
            string name = "Test" + Guid.NewGuid().ToString("N");
            using (var first = new ApplicationInstanceEnforcer(name, "Title", false))
            {
                Assert.True(first.EnforceSingleInstance());
                // The refusal is checked on a separate thread while the first enforcer is still
                // alive in the enclosing using block.
                var thread = new Thread(() =>
                {
                    using (var second = new ApplicationInstanceEnforcer(name, "Title", false))
                    {
                        Assert.False(second.EnforceSingleInstance());
                    }
                });
                thread.Start();
                Assert.True(thread.Join(10000));
            }

            // The first enforcer is disposed by now, so the name is free again.
            using (var third = new ApplicationInstanceEnforcer(name, "Title", false))
            {
                Assert.True(third.IsOnlyInstance);
            }
        }

        [Fact]
        public void ShutdownEventClosesTheRunningApplication()
        {
            bool closed = false;
            // Windows Forms needs an STA thread with its own message loop, so the form runs off
            // the test thread.
            var thread = new Thread(() =>
            {
                using (new ShutdownEventHandler())
                using (var form = new Form())
                {
                    // Once the form is shown, the shutdown event is signalled by its name. The
                    // handler created just above must end Application.Run for the next line to be
                    // reached.
                    form.Shown += (sender, e) => ShutdownEventHandler.SignalShutdown(ShutdownEventHandler.ShutdownEventName);
                    Application.Run(form);
                    closed = true;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            Assert.True(thread.Join(20000));
            // closed is written on the UI thread and read only after Join, so it shows whether
            // Application.Run returned.
            Assert.True(closed);
        }
    }
}
