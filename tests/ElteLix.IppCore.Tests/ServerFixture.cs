/*
 * Runs an IppServer on the loopback interface for IppCore tests and writes the jobs it releases as
 * files into a new temp folder. The constructor picks a free port, builds the server on that port,
 * attaches the file-dump releaser and then starts the server. Dispose shuts the server down before
 * it deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ElteLix.IppCore;
using ElteLix.IppCore.Server;

namespace ElteLix.IppCore.Tests
{
    /// <summary>
    /// Starts the project's own IppServer on a free 127.0.0.1 port, with jobs dumped to a temp folder.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped again so
            // that IppServer can bind the same number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            DumpFolder = Path.Combine(Path.GetTempPath(), "IppCoreTests-" + Guid.NewGuid().ToString("N"));
            Server = new IppServer("Test Printer", $"ipp://127.0.0.1:{Port}/ipp/print/", null);
            // The releaser is set before Start, so every job the server releases goes into
            // DumpFolder.
            Server.Printer.JobReleaser = new FileDumpJobReleaser(DumpFolder);
            Server.Start();
        }

        public int Port { get; }
        public string DumpFolder { get; }
        public IppServer Server { get; }
        public string HttpUri => $"http://127.0.0.1:{Port}/ipp/print/TestPrinter";
        public string IppUri => $"ipp://127.0.0.1:{Port}/ipp/print/TestPrinter";

        public void Dispose()
        {
            Server.Dispose();
            // Errors while deleting the folder are swallowed, so a leftover folder does not make
            // disposal fail.
            try { Directory.Delete(DumpFolder, true); } catch { }
        }
    }
}
