// Test stand-in for an LPR print server (RFC 1179 receiving side) on 127.0.0.1: records what the client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ElteLix.SecureRelease.Library.Tests
{
    public class LprListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads once the listener has started.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread thread;

        /// <summary>The first line of each connection, the command code as a number then the operands.</summary>
        public readonly List<string> Commands = new List<string>();
        /// <summary>The files of a received job, by name (cfA.../dfA...).</summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// The source port of each accepted connection, so a test can check which local port the
        /// client bound.
        /// </summary>
        public readonly List<int> ClientPorts = new List<int>();
        /// <summary>
        /// The text sent back for the queue-state commands, codes 3 and 4.
        /// </summary>
        public string QueueState = "";
        /// <summary>
        /// The byte sent in answer to a receive-job command before its files are read.
        /// </summary>
        public byte JobAcknowledgement = 0;

        /// <summary>
        /// The listener starts before the thread, so a client can connect as soon as the
        /// constructor returns and waits in the backlog until accepted.
        /// </summary>
        public LprListener()
        {
            listener.Start();
            // A background thread keeps a listener that is never disposed from holding the process
            // open.
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Serves one connection at a time until the listener is stopped; stopping makes the accept
        /// throw, and the catch blocks end the thread.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        // Bounds each read at ten seconds.
                        client.ReceiveTimeout = 10000;
                        Stream stream = client.GetStream();
                        // The lists are locked because tests read them from another thread.
                        lock (this) ClientPorts.Add(((IPEndPoint)client.Client.RemoteEndPoint).Port);
                        string command = ReadLine(stream);
                        lock (this) Commands.Add(command);
                        // The first character is the command code as a digit, because ReadLine
                        // writes the first byte as its number.
                        switch (command[0])
                        {
                            // Receive-job: sends JobAcknowledgement, then reads subcommands until
                            // the client closes the connection.
                            case '2':
                                stream.WriteByte(JobAcknowledgement);
                                ReceiveFiles(stream);
                                break;
                            // Short and long queue state: sends QueueState, then the connection
                            // closes.
                            case '3':
                            case '4':
                                byte[] text = Encoding.ASCII.GetBytes(QueueState);
                                stream.Write(text, 0, text.Length);
                                break;
                            // Any other command gets a single zero byte.
                            default:
                                stream.WriteByte(0);
                                break;
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ReceiveFiles(Stream stream)
        {
            string subCommand;
            while ((subCommand = ReadLine(stream)) != null)
            {
                // Every subcommand line is acknowledged with a zero byte; only codes 2 and 3, the
                // control and data file, carry content to store.
                stream.WriteByte(0);
                if (subCommand[0] != '2' && subCommand[0] != '3')
                {
                    continue;
                }

                // For "313 dfA123ws1" the operands are "13" and "dfA123ws1", so 14 bytes are read:
                // the content plus the zero that ends the transfer.
                string[] operands = subCommand.Substring(1).Split(' ');
                byte[] content = new byte[int.Parse(operands[0]) + 1];
                // Loops because a single Read may return fewer bytes than asked for.
                for (int read = 0; read < content.Length; )
                {
                    read += stream.Read(content, read, content.Length - read);
                }

                // Drops the trailing zero byte so only the file content is stored.
                Array.Resize(ref content, content.Length - 1);
                lock (this) Files[operands[1]] = content;
                stream.WriteByte(0);
            }
        }

        /// <summary>Reads a command line; the code byte comes back as its number, e.g. "2queue". Null at the end of the stream.</summary>
        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }
                // Only the first byte is turned into digits, and each later byte is taken as one
                // character, so the operands pass through as sent.
                line.Append(line.Length == 0 ? b.ToString() : ((char)b).ToString());
            }
            return line.ToString();
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked accept in Serve throw, which ends the loop.
            listener.Stop();
        }
    }
}
