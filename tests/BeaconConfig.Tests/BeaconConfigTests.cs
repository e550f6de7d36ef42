/*
 * Runs BeaconConfig.exe as a child Mono process and drives its main window controller in-process,
 * against a beacon server on a free loopback port. The static constructor first wipes the
 * program's state folder. It then starts the server, creates a customer, writes a deployment
 * folder and registers once; every test starts by checking that registration's result. The tests
 * change the same plist, key and region folders on disk, and the assembly turns off parallel runs.
 * Plist values are read with a plain string search rather than a plist parser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AppKit;
using ElteLix.PrintAgent;
using ElteLix.PrintAgent.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeaconConfig.Tests
{
    /// <summary>
    /// BeaconConfig run under Mono against the server stand-in on 127.0.0.1. The program keeps its state under
    /// /Library/Application Support/Evritro (the store has no base-path override), which is emptied first.
    /// </summary>
    public class BeaconConfigTests
    {
        const string Base = "/Library/Application Support/Evritro";
        const string AppData = Base + "/GarnoDor/AppData";
        static readonly BeaconServerStub Server;
        static readonly BeaconServerStub.Customer Customer;
        static readonly string Deployment = Path.Combine(Path.GetTempPath(), "beaconcfg-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The exit code and the combined output of the one registration run made in the static
        /// constructor.
        /// </summary>
        static readonly (int ExitCode, string Output) Registration;

        static BeaconConfigTests()
        {
            // Deleting the whole state folder means the registration below starts from nothing.
            if (Directory.Exists(Base)) Directory.Delete(Base, true);
            // Listening on port 0 makes the system pick a free port. The listener is stopped at
            // once so that the server can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Server = new BeaconServerStub("http://127.0.0.1:" + port + "/");
            Server.Start();
            Customer = Server.CreateCustomer("Acme");
            Directory.CreateDirectory(Deployment);
            // Setup.ini lines are CRLF-separated and name the Default mode and the test server's
            // address.
            File.WriteAllText(Path.Combine(Deployment, "Setup.ini"), "OperatingMode=Default\r\nServerUrl=" + Server.BaseUri + "\r\n");
            File.WriteAllText(Path.Combine(Deployment, "InstallConfig.ini"), Server.InstallConfig(Customer));
            // Every run passes -DontStartServices, so the program saves its configuration without
            // starting the services.
            Registration = Run("-configFolder:" + Deployment + " -DontStartServices");
        }

        static (int ExitCode, string Output) Run(string args)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(BeaconConfigTests).Assembly.Location), "BeaconConfig.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill up and stall the child process.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                // After 120 seconds the process is killed, and a TimeoutException carrying the
                // arguments is thrown.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException(args);
                }
                // The output is stdout followed by stderr, used as the failure message in
                // assertions.
                return (process.ExitCode, stdout + stderr.Result);
            }
        }

        static string Plist => File.ReadAllText(Base + "/GarnoDor.plist");

        static string Value(string key)
        {
            var plist = Plist;
            var at = plist.IndexOf("<key>" + key + "</key>", StringComparison.Ordinal);
            if (at < 0) return null;
            var start = plist.IndexOf("<string>", at, StringComparison.Ordinal) + 8;
            return plist.Substring(start, plist.IndexOf("</string>", start, StringComparison.Ordinal) - start);
        }

        [Fact]
        public void ConfigFolderSavesConfigurationAndRegisters()
        {
            Assert.True(Registration.ExitCode == 0, Registration.Output);
            Assert.Equal(Server.BaseUri.ToString(), Value("ServerUrl"));
            Assert.True(File.Exists(AppData + "/Registration/CustomerKey.bin"));
            // The single registration added exactly one agent to the customer on the server.
            Assert.Single(Customer.Agents);

            var blueprint = Path.Combine(Deployment, "bp");
            Directory.CreateDirectory(blueprint);
            // A second folder in Blueprint mode with a different address must overwrite both plist
            // values.
            File.WriteAllText(Path.Combine(blueprint, "Setup.ini"), "OperatingMode=Blueprint\r\nServerUrl=https://bp.example\r\n");
            Assert.Equal(0, Run("-configFolder:" + blueprint + " -DontStartServices").ExitCode);
            Assert.Equal("Blueprint", Value("OperatingMode"));
            Assert.Equal("https://bp.example", Value("ServerUrl"));

            // Running the first folder again puts the server address back.
            Assert.Equal(0, Run("-configFolder:" + Deployment + " -DontStartServices").ExitCode);
            Assert.Equal(Server.BaseUri.ToString(), Value("ServerUrl"));

            var help = Run("-Help");
            Assert.Equal(0, help.ExitCode);
            // The help text lists the stash option in its "-StashRegion:<name>" form.
            Assert.Contains("-StashRegion:<name>", help.Output);
        }

        [Fact]
        public void StashClearAndSwitchRegionMoveTheStores()
        {
            Assert.Equal(0, Registration.ExitCode);
            // Stashing copies the registration key and the plist under Regions/EU and records EU
            // as the registered region.
            Assert.Equal(0, Run("-StashRegion:EU -DontStartServices").ExitCode);
            Assert.True(File.Exists(AppData + "/Regions/EU/ProgramData/Registration/CustomerKey.bin"));
            Assert.True(File.Exists(AppData + "/Regions/EU/GarnoDor.plist"));
            Assert.Equal("EU", Value("RegisteredRegion"));

            // Clearing removes the key and blanks both ServerUrl and RegisteredRegion to empty
            // strings.
            Assert.Equal(0, Run("-ClearRegistration -DontStartServices").ExitCode);
            Assert.False(File.Exists(AppData + "/Registration/CustomerKey.bin"));
            Assert.Equal("", Value("ServerUrl"));
            Assert.Equal("", Value("RegisteredRegion"));

            // US has no stash, so switching to it exits with 1; switching to EU restores the
            // stashed key, address and region.
            Assert.Equal(1, Run("-SwitchRegion:US -DontStartServices").ExitCode);
            Assert.Equal(0, Run("-SwitchRegion:EU -DontStartServices").ExitCode);
            Assert.True(File.Exists(AppData + "/Registration/CustomerKey.bin"));
            Assert.Equal(Server.BaseUri.ToString(), Value("ServerUrl"));
            Assert.Equal("EU", Value("RegisteredRegion"));
        }

        /// <summary>
        /// Reads a non-public property of the controller, which is how its outlets are reached.
        /// </summary>
        static T Outlet<T>(object controller, string name) =>
            (T)controller.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);

        /// <summary>
        /// Calls a non-public action method with one null argument in place of the sender.
        /// </summary>
        static void Action(object controller, string name) =>
            controller.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, new object[] { null });

        /// <summary>
        /// Polls up to 400 times at 50 ms (about 20 seconds), then reports the condition once more.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void WindowSavesRevertsTestsServerAndChecksRegistration()
        {
            Assert.Equal(0, Registration.ExitCode);
            // NSApplication.Init has to come before any AppKit object is created.
            NSApplication.Init();
            // Sets the options and runs the private static Initialize, as the program's own
            // startup does, before the controller reads the configuration.
            MainClass.options = ElteLix.PrintAgent.PrintAgentConfiguration.Options.ParseArgs(new[] { "-DontStartServices" });
            typeof(MainClass).GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);

            var controller = new MainWindowController();
            Assert.NotNull(controller.Window);
            var serverName = Outlet<NSTextField>(controller, "ServerName");
            var save = Outlet<NSButton>(controller, "SaveButton");
            var testMessage = Outlet<NSTextField>(controller, "ServerTestMessage");
            var url = Server.BaseUri.ToString();
            Assert.Equal(url, serverName.StringValue);
            Assert.Equal("Registered to: 'Acme'", Outlet<NSTextField>(controller, "RegisteredTo").StringValue);
            // With no edits, Save starts disabled.
            Assert.False(save.Enabled);

            // An http address is refused with a message, and the live configuration keeps the old
            // URL.
            serverName.StringValue = "http://insecure.example";
            serverName.RaiseChanged();
            Assert.Equal("An HTTPS server address is required.", testMessage.StringValue);
            Assert.Equal(url, LocalConfig.Current.ServerUrl);

            serverName.StringValue = "beacon.example";
            serverName.RaiseChanged();
            Assert.Equal("https://beacon.example", LocalConfig.Current.ServerUrl);
            Assert.True(save.Enabled);
            // Revert restores the saved URL in both the configuration and the text field, and
            // disables Save again.
            Outlet<NSButton>(controller, "RevertButton").PerformClick(null);
            Assert.Equal(url, LocalConfig.Current.ServerUrl);
            Assert.Equal(url, serverName.StringValue);
            Assert.False(save.Enabled);

            // The test and registration checks run in the background, so their messages are polled
            // for.
            Action(controller, "BeginServerTest");
            Assert.True(WaitFor(() => testMessage.StringValue == "Test successful."), testMessage.StringValue);
            Action(controller, "RegistrationAction");
            var registrationMessage = Outlet<NSTextField>(controller, "RegistrationMessage");
            Assert.True(WaitFor(() => registrationMessage.StringValue == "Successfully confirmed registration with the server."), registrationMessage.StringValue);

            serverName.StringValue = "https://beacon.example";
            serverName.RaiseChanged();
            // Saving writes the edited address to the plist and disables the button.
            save.PerformClick(null);
            Assert.False(save.Enabled);
            Assert.Equal("https://beacon.example", Value("ServerUrl"));
            // Writes the original address back, so the plist does not keep the address entered
            // above.
            LocalConfig.Current.ServerUrl = url;
            LocalConfig.Current.SaveServerDetails();
        }
    }
}
