/*
 * Runs the LPR and raw print clients against local listeners. LprListener records the commands and
 * files of a job send, of queue-state, print-waiting and remove requests, and the error codes for
 * a refused job and for removal by owner name. Another test binds the LPR client within a two-port
 * source range whose first port is taken. Two tests make a raw client send a stream, one of them
 * after a connect that times out against a full backlog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ElteLix.SecureRelease.Library.Lpr;
using ElteLix.SecureRelease.Library.PrintClient;
using ElteLix.SecureRelease.Library.Raw;
using Xunit;

namespace ElteLix.SecureRelease.Library.Tests
{
    public class PrintClientTests
    {
        [Fact]
        public void LprClient_SendsJobWithControlAndDataFile()
        {
            using (var server = new LprListener())
            using (var client = new LprClient("127.0.0.1", server.Port) { QueueName = "secure", UserName = "alice", HostName = "ws1", ReceiveTimeout = 10000 })
            {
                byte[] data = Encoding.ASCII.GetBytes("%!PS job data");

                int jobNumber = client.SendPrintJob("report.ps", new MemoryStream(data), PrintJobDataFormat.Raw);

                // File names follow a fixed pattern: with job number 7 the data file is dfA007ws1
                // and the control file cfA007ws1, the number padded to three digits.
                string dataFile = string.Format("dfA{0:d3}ws1", jobNumber);
                string control = Encoding.ASCII.GetString(server.Files[string.Format("cfA{0:d3}ws1", jobNumber)]);
                // Only the one receive-job command for queue secure was sent; the listener shows
                // its code byte 2 as the digit.
                Assert.Equal("2secure", server.Commands.Single());
                Assert.Equal(data, server.Files[dataFile]);
                // The control file lines, in order, give the host, the user, the data file to
                // print raw (l), its source name (N) and the file to unlink afterwards (U).
                Assert.Equal("Hws1\nPalice\nl" + dataFile + "\nNreport.ps\nU" + dataFile + "\n", control);
            }
        }

        [Fact]
        public void LprClient_QueueStatePrintWaitingAndRemove()
        {
            using (var server = new LprListener { QueueState = "secure is ready\n1 alice 12 report.ps" })
            using (var client = new LprClient("127.0.0.1", server.Port) { QueueName = "secure", UserName = "alice", ReceiveTimeout = 10000 })
            {
                // The long format with one job number and one user goes out as code 4 followed by
                // the queue, the number and the user, as the first recorded command shows.
                string state = client.GetQueueState(GetQueueStateOption.LongFormat, new List<int> { 12 }, new List<string> { "alice" });
                client.PrintWaitingJobs();
                // Removing by job numbers sends the user first and then the numbers, giving
                // "5secure alice 12 13".
                client.RemoveJobs(new List<int> { 12, 13 });
                // Removing by owner names fails with MustBeRootToRemoveJobsByName, and the
                // listener records no command for it, so only three commands are expected.
                var byName = Assert.Throws<LprException>(() => client.RemoveJobs(new List<string> { "bob" }));

                // The queue state comes back as the listener's text, unchanged.
                Assert.Equal(server.QueueState, state);
                Assert.Equal(new[] { "4secure 12 alice", "1secure", "5secure alice 12 13" }, server.Commands);
                Assert.Equal(ErrorCode.MustBeRootToRemoveJobsByName, byName.ErrorCode);
            }
        }

        [Fact]
        public void LprClient_RefusedEmptyQueueIsReported()
        {
            // With a nonzero acknowledgement and an empty queue name, the error reported is
            // EmptyQueueName.
            using (var server = new LprListener { JobAcknowledgement = 1 })
            using (var client = new LprClient("127.0.0.1", server.Port) { QueueName = "", ReceiveTimeout = 10000 })
            {
                var error = Assert.Throws<LprException>(() => client.SendPrintJob("a", new MemoryStream(new byte[1]), PrintJobDataFormat.Formatted));

                Assert.Equal(ErrorCode.EmptyQueueName, error.ErrorCode);
            }
        }

        /// <summary>An LPR client whose source-port range is two free ports instead of 721-731.</summary>
        private class RangeLprClient : LprClient
        {
            /// <summary>
            /// UseRfc1179SourcePorts makes the client bind its local end to a port from the
            /// configured range, here firstSourcePort and firstSourcePort + 1.
            /// </summary>
            public RangeLprClient(int port, int firstSourcePort) : base("127.0.0.1", port)
            {
                MinAlternativeSourcePort = firstSourcePort;
                MaxAlternativeSourcePort = firstSourcePort + 1;
                UseRfc1179SourcePorts = true;
            }
        }

        [Fact]
        public void LprClient_MovesToTheNextSourcePortWhenOneIsInUse()
        {
            // A listener holds this port, so the client cannot bind to it.
            var busy = new TcpListener(IPAddress.Any, 0);
            busy.Start();
            int busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
            try
            {
                using (var server = new LprListener())
                using (var client = new RangeLprClient(server.Port, busyPort) { QueueName = "secure", ReceiveTimeout = 10000 })
                {
                    client.PrintWaitingJobs();

                    // The client skipped the busy port and connected from the next one; with a
                    // busy port of 5000 the connection comes from 5001.
                    Assert.Equal(busyPort + 1, server.ClientPorts.Single());
                }
            }
            finally
            {
                busy.Stop();
            }
        }

        [Fact]
        public void RawClient_ConnectsAgainAfterAConnectTimeout()
        {
            // A backlog of one that is never accepted holds further connects pending.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start(1);
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var queued = new List<TcpClient>();
            try
            {
                // Connects up to five fillers, and the first one that does not finish within 500
                // ms shows the backlog is full and stops the loop; that filler stays in the list
                // and is closed later.
                while (queued.Count < 5)
                {
                    var filler = new TcpClient();
                    queued.Add(filler);
                    if (!filler.ConnectAsync(IPAddress.Loopback, port).Wait(500))
                        break;
                }

                using (var client = new RawClient("127.0.0.1", port) { ConnectTimeout = 300 })
                {
                    // With the backlog full, the 300 ms connect timeout expires and the error is
                    // CannotConnectToServer.
                    var timedOut = Assert.Throws<RawException>(() => client.SendPrintJob(new MemoryStream(new byte[1])));
                    Assert.Equal(ErrorCode.CannotConnectToServer, timedOut.ErrorCode);

                    // Closing the fillers frees the backlog; the accept loop skips connections
                    // that sent nothing and returns the first one that carries data.
                    queued.ForEach(c => c.Close());
                    Task<byte[]> received = Task.Run(() =>
                    {
                        while (true)
                        {
                            using (TcpClient device = listener.AcceptTcpClient())
                            using (var copy = new MemoryStream())
                            {
                                device.GetStream().CopyTo(copy);
                                if (copy.Length > 0)
                                    return copy.ToArray();
                            }
                        }
                    });

                    // The same client is reused with a longer timeout, so a connect that timed out
                    // earlier must not stop it from sending.
                    client.ConnectTimeout = 5000;
                    client.SendPrintJob(new MemoryStream(new byte[] { 1, 2, 3 }));

                    Assert.True(received.Wait(10000));
                    Assert.Equal(new byte[] { 1, 2, 3 }, received.Result);
                }
            }
            finally
            {
                queued.ForEach(c => c.Close());
                listener.Stop();
            }
        }

        [Fact]
        public void RawClient_SendsTheJobStream()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Accepts one connection and reads until the client closes it.
                Task<byte[]> received = Task.Run(() =>
                {
                    using (TcpClient device = listener.AcceptTcpClient())
                    using (var copy = new MemoryStream())
                    {
                        device.GetStream().CopyTo(copy);
                        return copy.ToArray();
                    }
                });
                // 20000 bytes whose values cycle through 0 to 255, so a lost or reordered chunk
                // would show in the comparison.
                byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();

                using (var client = new RawClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port) { ConnectTimeout = 5000 })
                {
                    client.SendPrintJob(new MemoryStream(data));
                }

                // The receiver returns only after the connection has closed.
                Assert.True(received.Wait(10000));
                Assert.Equal(data, received.Result);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
