/*
 * Builds, for the Mac daemon's tests on Linux, a fresh install folder and a private CUPS
 * scheduler, and removes both again. The constructor first empties the install folder and refills
 * it with the driver files from Data. It then assembles a CUPS server tree whose program folders
 * mostly link into the system's /usr/lib/cups, writes the two configuration files, starts cupsd
 * and points CUPS_SERVER at its socket. Run, Lpstat and AddQueue drive the command-line tools
 * against whatever scheduler CUPS_SERVER names, so they reach this host's scheduler only after the
 * constructor has run. Dispose stops cupsd and deletes what was created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent;
using Mono.Unix.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpoolerServiceMac.Tests
{
    /// <summary>
    /// The Mac host on this Linux machine: the daemon's install folder (KeyValueStorage.BaseInstallPath,
    /// with the installer's driver files from Data/), and a CUPS scheduler of the test's own on a free
    /// port and socket (never 631), which lpadmin/lpstat/lp reach through CUPS_SERVER.
    /// </summary>
    public sealed class MacHost : IDisposable
    {
        /// <summary>
        /// Resolved next to the test assembly, so the fixtures are found wherever the tests are run
        /// from.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetDirectoryName(typeof(MacHost).Assembly.Location), "Data");
        /// <summary>
        /// Eight hex digits of a new GUID make the folder unique per instance, so two hosts never
        /// share a spool or log.
        /// </summary>
        public readonly string CupsFolder = Path.Combine(Path.GetTempPath(), "spp2-cups-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string CupsSocket;
        /// <summary>
        /// Field initializers run before the constructor body creates any folder, so this records
        /// whether /Library was missing beforehand; Dispose removes /Library as a whole only in
        /// that case, otherwise just the install folder.
        /// </summary>
        private readonly bool createdLibrary = !Directory.Exists("/Library");
        private readonly Process cupsd;

        public MacHost()
        {
            // The Mac stores have no base-path override: the folder is emptied first (as other Mac tests do).
            if (Directory.Exists(KeyValueStorage.BaseInstallPath)) Directory.Delete(KeyValueStorage.BaseInstallPath, true);
            var drivers = Path.Combine(KeyValueStorage.BaseInstallPath, "GarnoDor", "PrinterDrivers");
            // CreateDirectory also makes any missing parents, so the whole tree below the base
            // path appears here.
            Directory.CreateDirectory(Path.Combine(KeyValueStorage.BaseInstallPath, "GarnoDor", "AppData"));
            Directory.CreateDirectory(drivers);
            File.Copy(Path.Combine(Data, "install_driver.sh"), Path.Combine(drivers, "install_driver.sh"), true);
            File.Copy(Path.Combine(Data, "EvritroSecurePrinter.ppd"), Path.Combine(drivers, "EvritroSecurePrinter.ppd"), true);

            var bin = Path.Combine(this.CupsFolder, "bin");
            // ServerBin points at this folder. The filter, daemon and other folders are links to
            // the system's CUPS programs, but backend is a real folder, so it holds only the ipp
            // and paagent backends.
            Directory.CreateDirectory(Path.Combine(bin, "backend"));
            foreach (var dir in new[] { "filter", "daemon", "cgi-bin", "driver", "monitor", "notifier" })
            {
                Syscall.symlink("/usr/lib/cups/" + dir, Path.Combine(bin, dir));
            }
            Syscall.symlink("/usr/lib/cups/backend/ipp", Path.Combine(bin, "backend", "ipp"));
            File.Copy(Path.Combine(Data, "paagent"), Path.Combine(bin, "backend", "paagent"));
            // Mode 0755: the owner may read, write and execute, while group and others may read
            // and execute, so cupsd can run the copied backend.
            Syscall.chmod(Path.Combine(bin, "backend", "paagent"), FilePermissions.S_IRWXU | FilePermissions.S_IRGRP | FilePermissions.S_IXGRP | FilePermissions.S_IROTH | FilePermissions.S_IXOTH);
            // cups-files.conf below names these as the state, cache, spool and log folders, so
            // they must exist before cupsd starts.
            foreach (var dir in new[] { "spool", "cache", "state", "log" })
            {
                Directory.CreateDirectory(Path.Combine(this.CupsFolder, dir));
            }

            this.CupsSocket = Path.Combine(this.CupsFolder, "cups.sock");
            // cupsd listens both on loopback TCP at a free port and on the Unix socket. The
            // Location and Policy blocks carry no Deny lines, and with DefaultAuthType None no
            // request needs authentication.
            File.WriteAllText(Path.Combine(this.CupsFolder, "cupsd.conf"),
                $"Listen 127.0.0.1:{FreePort()}\nListen {this.CupsSocket}\nLogLevel warn\nDefaultAuthType None\n" +
                "<Location />\n  Order allow,deny\n  Allow all\n</Location>\n<Policy default>\n  <Limit All>\n    Order deny,allow\n  </Limit>\n</Policy>\n");
            File.WriteAllText(Path.Combine(this.CupsFolder, "cups-files.conf"),
                $"ServerRoot {this.CupsFolder}\nServerBin {bin}\nStateDir {this.CupsFolder}/state\nCacheDir {this.CupsFolder}/cache\n" +
                $"RequestRoot {this.CupsFolder}/spool\nTempDir {this.CupsFolder}/spool\nAccessLog {this.CupsFolder}/log/access_log\n" +
                $"ErrorLog {this.CupsFolder}/log/error_log\nPageLog {this.CupsFolder}/log/page_log\n");
            // -f keeps cupsd in the foreground as this process's child, so Dispose can kill it; -c
            // and -s point it at the two files just written.
            this.cupsd = Process.Start(new ProcessStartInfo("/usr/sbin/cupsd", $"-f -c {this.CupsFolder}/cupsd.conf -s {this.CupsFolder}/cups-files.conf") { UseShellExecute = false });
            // The variable is set for the whole test process, so every later lpstat, lpadmin or lp
            // started by Run inherits it and goes to this scheduler.
            Environment.SetEnvironmentVariable("CUPS_SERVER", this.CupsSocket);
            // Polls lpstat -r up to 100 times, 100 ms apart (about 10 s), until it reports the
            // scheduler running; if that never happens, the constructor still returns without
            // error.
            for (var i = 0; i < 100 && !Run("/usr/bin/lpstat", "-r").Contains("is running"); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port; the port is read back and the
        /// listener is released so that cupsd can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs a program to its end (at most 60 s) and gives its standard output.
        /// </summary>
        public static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(psi))
            {
                // Standard error is drained on its own task while standard output is read, so a
                // child that writes much to either pipe cannot stall on a full buffer; the error
                // text is discarded.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit(60000);
                return stdout;
            }
        }

        /// <summary>
        /// Lists every queue with its device URI.
        /// </summary>
        public static string Lpstat() => Run("/usr/bin/lpstat", "-v");

        /// <summary>
        /// -E enables the queue and lets it accept jobs, -v sets its device URI, and -P gives it
        /// the installer's PPD from Data, quoted in case the path holds spaces.
        /// </summary>
        public static void AddQueue(string name, string uri) =>
            Run("/usr/sbin/lpadmin", $"-p {name} -E -v {uri} -P \"{Path.Combine(Data, "EvritroSecurePrinter.ppd")}\"");

        public void Dispose()
        {
            // Each step has its own try, so a failure in one never skips the others; cupsd is
            // stopped first and given up to 10 s to exit before its folder is deleted.
            try { this.cupsd.Kill(); this.cupsd.WaitForExit(10000); } catch { }
            try { Directory.Delete(this.CupsFolder, true); } catch { }
            try { Directory.Delete(this.createdLibrary ? "/Library" : KeyValueStorage.BaseInstallPath, true); } catch { }
        }
    }
}
