/*
 * Starts a private OpenLDAP slapd on a free loopback port for a test class and stops it
 * afterwards. The constructor writes slapd.conf into a fresh temporary folder and loads the LDIF
 * directory with slapadd. It then starts slapd and polls the port until a TCP connection succeeds.
 * LdapPath builds the LDAP URLs the tests put into settings. Dispose kills the server through the
 * pid file slapd wrote and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElteLix.PrintAgent.Tests
{
    /// <summary>
    /// Debian's slapd on 127.0.0.1 with the small directory of ldap/directory.ldif
    /// (dc=corp,dc=example: OUs Users and Sales, three inetOrgPerson users).
    /// </summary>
    public sealed class SlapdFixture : IDisposable
    {
        public const string Suffix = "dc=corp,dc=example";
        /// <summary>
        /// A new folder per fixture instance keeps each instance's database, config and pid file
        /// apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));

        public SlapdFixture()
        {
            // The port is fixed before the config and command lines are built, since slapd listens
            // only on the URL passed with -h below.
            Port = FreePort();
            Directory.CreateDirectory(Path.Combine(dir, "db"));
            string conf = Path.Combine(dir, "slapd.conf");
            // The trailing empty string makes the file end in a newline. The mdb backend is loaded
            // as a module, the root DN sits under the suffix, and maxsize caps the database map at
            // 10485760 bytes (10 MiB).
            File.WriteAllText(conf, string.Join("\n",
                "include /etc/ldap/schema/core.schema", "include /etc/ldap/schema/cosine.schema",
                "include /etc/ldap/schema/inetorgperson.schema", "modulepath /usr/lib/ldap", "moduleload back_mdb",
                "pidfile " + Path.Combine(dir, "slapd.pid"), "database mdb", "suffix \"" + Suffix + "\"",
                "rootdn \"cn=admin," + Suffix + "\"", "rootpw secret", "directory " + Path.Combine(dir, "db"), "maxsize 10485760", ""));
            string ldif = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldap", "directory.ldif");
            // slapadd runs before slapd starts, writing the database offline from the same config
            // file.
            Run("/usr/sbin/slapadd", string.Format("-f {0} -l {1}", conf, ldif));
            // Run waits for this command to exit with code 0, so slapd has to detach into the
            // background; after that the pid file is the only handle on the server.
            Run("/usr/sbin/slapd", string.Format("-f {0} -h ldap://127.0.0.1:{1}/", conf, Port));
            // Up to 100 tries, 100 ms apart, give slapd about 10 seconds; the first successful
            // connect returns from the constructor.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) { return; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("slapd did not start");
        }

        public int Port { get; private set; }

        /// <summary>LDAP://127.0.0.1:port/ + dn (the suffix when dn is null).</summary>
        public string LdapPath(string dn = null)
        {
            return string.Format("LDAP://127.0.0.1:{0}/{1}", Port, dn ?? Suffix);
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port; the listener is stopped at once so slapd can bind
        /// to that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read before waiting so the tool cannot block on a full pipe,
                // and its text goes into the exception on failure.
                string err = p.StandardError.ReadToEnd();
                // Not exiting within 30 seconds counts as failure, and so does any non-zero exit
                // code.
                if (!p.WaitForExit(30000) || p.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " failed: " + err);
                }
            }
        }

        public void Dispose()
        {
            // Any exception, such as a missing pid file or a process that has already exited, is
            // swallowed; that also skips the folder deletion.
            try
            {
                int pid = int.Parse(File.ReadAllText(Path.Combine(dir, "slapd.pid")).Trim());
                using (var p = Process.GetProcessById(pid))
                {
                    p.Kill();
                    p.WaitForExit(10000);
                }
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
            }
        }
    }
}
