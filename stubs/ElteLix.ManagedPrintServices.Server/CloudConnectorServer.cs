// Stand-in of the MPS server's CloudConnector endpoint (not the product's server): a WebSocket
// server on 127.0.0.1 that asks each agent for its routing key, checks its RSA-signed
// authorization with the customer's public key and sends it JSON-RPC requests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evritro.Mps.JsonRpc;
using Newtonsoft.Json;

namespace ElteLix.ManagedPrintServices.Server
{
    public sealed class CloudConnectorServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string customerId;
        private readonly string publicKeyXml;
        private readonly List<CloudConnectorSession> sessions = new List<CloudConnectorSession>();

        public CloudConnectorServer(int port, string customerId, string publicKeyXml)
        {
            this.customerId = customerId;
            this.publicKeyXml = publicKeyXml;
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            new Thread(this.AcceptLoop) { IsBackground = true, Name = "CloudConnector accept" }.Start();
        }

        public string Uri => "ws://127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port + "/cloudconnector";

        /// <summary>
        /// The agents connected and authorized, oldest first.
        /// </summary>
        public IList<CloudConnectorSession> Sessions
        {
            get
            {
                lock (this.sessions)
                {
                    return this.sessions.Where(session => session.IsOpen).ToList();
                }
            }
        }

        /// <summary>
        /// Waits up to the timeout for an authorized agent whose routing key starts with the prefix.
        /// </summary>
        public CloudConnectorSession WaitForSession(string routingKeyPrefix, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            do
            {
                var session = this.Sessions.LastOrDefault(s => s.RoutingKey.StartsWith(routingKeyPrefix ?? "", StringComparison.Ordinal));
                if (session != null)
                {
                    return session;
                }

                Thread.Sleep(100);
            }
            while (DateTime.UtcNow < deadline);

            return null;
        }

        public void Dispose()
        {
            this.listener.Stop();
            this.Sessions.ToList().ForEach(session => session.Dispose());
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                new Thread(() => this.Serve(client)) { IsBackground = true, Name = "CloudConnector session" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var session = new CloudConnectorSession(client);
            try
            {
                if (!session.Handshake())
                {
                    // A bare connection (the client's local-address probe) or no WebSocket upgrade.
                    session.Dispose();
                    return;
                }

                string tag = Guid.NewGuid().ToString("N");
                session.Send(2, Encoding.UTF8.GetBytes("RoutingKeyPlease\n" + tag));
                var reply = session.Receive();
                var lines = reply.Item1 == 2 ? Encoding.UTF8.GetString(reply.Item2).Split('\n') : new string[0];
                if (lines.Length < 3 || !lines[0].StartsWith("RoutingKey:", StringComparison.Ordinal) || !this.IsAuthorized(tag, lines[1]))
                {
                    MpsServerStub.Log("CloudConnector: connection refused (routing or authorization invalid)");
                    session.Close("Forbidden");
                    return;
                }

                session.RoutingKey = lines[0].Substring("RoutingKey:".Length);
                session.ClientInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(lines[2]);
                lock (this.sessions)
                {
                    this.sessions.Add(session);
                }

                MpsServerStub.Log("CloudConnector: agent '{0}' connected ({1})", session.RoutingKey, lines[2].Replace("\r", "").Replace("\n", " "));
                session.ReceiveLoop();
            }
            catch (Exception ex)
            {
                MpsServerStub.Log("CloudConnector: session '{0}' ended: {1}", session.RoutingKey, ex.Message);
            }
            finally
            {
                session.Dispose();
            }
        }

        /// <summary>
        /// "rsa-signature &lt;customerId&gt;:&lt;base64 SHA-1 PKCS#1 signature of the tag&gt;", made with the customer's key.
        /// </summary>
        private bool IsAuthorized(string tag, string authorization)
        {
            const string Scheme = "rsa-signature ";
            if (authorization == null || !authorization.StartsWith(Scheme, StringComparison.Ordinal))
            {
                return false;
            }

            var parts = authorization.Substring(Scheme.Length).Split(new[] { ':' }, 2);
            if (parts.Length != 2 || parts[0] != this.customerId)
            {
                return false;
            }

            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(this.publicKeyXml);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(tag), Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One agent's WebSocket (RFC 6455, server side): frames, and JSON-RPC calls matched to their answers by Id.
    /// </summary>
    public sealed class CloudConnectorSession : IDisposable
    {
        private static int lastId;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly object sendLock = new object();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonRpcResponse>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JsonRpcResponse>>();

        internal CloudConnectorSession(TcpClient client)
        {
            this.client = client;
            this.stream = client.GetStream();
        }

        public string RoutingKey { get; internal set; }

        public IDictionary<string, string> ClientInfo { get; internal set; }

        public bool IsOpen { get; private set; } = true;

        /// <summary>
        /// Sends a JSON-RPC request to the agent and waits for its answer.
        /// </summary>
        public JsonRpcResponse Invoke(string method, Dictionary<string, object> parameters, TimeSpan timeout)
        {
            var request = new JsonRpcRequest { Id = Interlocked.Increment(ref lastId), Method = method, Params = parameters };
            var answer = new TaskCompletionSource<JsonRpcResponse>();
            this.pending[request.Id] = answer;
            try
            {
                this.Send(1, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request, Defaults.SerializationSettings)));
                if (!answer.Task.Wait(timeout))
                {
                    throw new TimeoutException($"No answer to '{method}' from '{this.RoutingKey}'.");
                }

                return answer.Task.Result;
            }
            finally
            {
                this.pending.TryRemove(request.Id, out _);
            }
        }

        public void Dispose()
        {
            this.IsOpen = false;
            this.client.Close();
        }

        internal bool Handshake()
        {
            string line, key = null;
            while (!string.IsNullOrEmpty(line = this.ReadLine()))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(18).Trim();
                }
            }

            if (key == null)
            {
                return false;
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }

            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            this.stream.Write(reply, 0, reply.Length);
            return true;
        }

        /// <summary>
        /// Reads the agent's answers until it closes.
        /// </summary>
        internal void ReceiveLoop()
        {
            while (true)
            {
                var frame = this.Receive();
                if (frame.Item1 == 8)
                {
                    this.Close("");
                    return;
                }

                if (frame.Item1 == 1)
                {
                    var response = JsonConvert.DeserializeObject<JsonRpcResponse>(Encoding.UTF8.GetString(frame.Item2), Defaults.DeserializationSettings);
                    if (response != null && this.pending.TryGetValue(response.Id, out var answer))
                    {
                        answer.TrySetResult(response);
                    }
                }
            }
        }

        internal void Close(string reason)
        {
            var text = Encoding.UTF8.GetBytes(reason);
            var payload = new byte[] { 1000 >> 8, 1000 & 0xff }.Concat(text).ToArray();
            try
            {
                this.Send(8, payload);
            }
            catch (IOException)
            {
            }

            this.Dispose();
        }

        internal void Send(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte)((long)payload.Length >> shift));
                }
            }

            frame.Write(payload, 0, payload.Length);
            lock (this.sendLock)
            {
                this.stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
        }

        /// <summary>
        /// The next message (fragments joined, unmasked) or close frame; pings are answered.
        /// </summary>
        internal Tuple<int, byte[]> Receive()
        {
            var message = new MemoryStream();
            int messageOpcode = 0;
            while (true)
            {
                var head = this.ReadExactly(2);
                long length = head[1] & 0x7f;
                if (length >= 126)
                {
                    length = this.ReadExactly(length == 126 ? 2 : 8).Aggregate(0L, (value, b) => (value << 8) | b);
                }

                var mask = (head[1] & 0x80) != 0 ? this.ReadExactly(4) : null;
                var payload = this.ReadExactly((int)length);
                for (int i = 0; mask != null && i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }

                int opcode = head[0] & 0x0f;
                if (opcode == 9)
                {
                    this.Send(10, payload);
                    continue;
                }

                if (opcode == 10)
                {
                    continue;
                }

                if (opcode == 8)
                {
                    return Tuple.Create(8, payload);
                }

                messageOpcode = opcode == 0 ? messageOpcode : opcode;
                message.Write(payload, 0, payload.Length);
                if ((head[0] & 0x80) != 0)
                {
                    return Tuple.Create(messageOpcode, message.ToArray());
                }
            }
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            int b;
            while ((b = this.stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    return null;
                }

                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }

            return line.ToString();
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = this.stream.Read(buffer, read, count - read)) == 0)
                {
                    throw new EndOfStreamException("The agent closed the connection.");
                }
            }

            return buffer;
        }
    }
}
