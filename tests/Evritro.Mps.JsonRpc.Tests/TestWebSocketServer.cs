// Test stand-in for the cloud WebSocket server: a TcpListener on 127.0.0.1 that does the RFC 6455 handshake and reads/writes frames.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Evritro.Mps.JsonRpc.Tests
{
    /// <summary>
    /// Listens on loopback, and Accept hands back one TestConnection per client whose WebSocket
    /// handshake has completed.
    /// </summary>
    sealed class TestWebSocketServer : IDisposable
    {
        /// <summary>
        /// Port 0 gets an OS-chosen port, which Uri reads from LocalEndpoint.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public TestWebSocketServer()
        {
            listener.Start();
        }

        public string Uri => "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/jsonrpc";

        /// <summary>
        /// Waits for the next client and completes its handshake; null when none comes in time.
        /// Connections closed before a handshake (the client's local-address probe) are skipped.
        /// </summary>
        public TestConnection Accept(int timeoutMilliseconds = 10000)
        {
            // The deadline is fixed once, so connections that are skipped do not stretch the total
            // wait beyond the timeout.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                // An accept that timed out earlier is reused instead of starting a second one, so
                // a client arriving after a timeout is not claimed by an abandoned task.
                var accept = pending ?? listener.AcceptTcpClientAsync();
                var wait = deadline - DateTime.UtcNow;
                // A remaining time of zero or less counts as a timeout without waiting at all.
                if (wait <= TimeSpan.Zero || !accept.Wait(wait))
                {
                    // The still-running accept is kept for the next call.
                    pending = accept;
                    return null;
                }
                pending = null;
                try
                {
                    // The constructor performs the handshake and throws EndOfStreamException if
                    // the peer closes before the blank line; that client is closed and the loop
                    // waits for another.
                    return new TestConnection(accept.Result);
                }
                catch (EndOfStreamException)
                {
                    accept.Result.Close();
                }
            }
        }

        System.Threading.Tasks.Task<TcpClient> pending;

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Server side of one WebSocket connection. The constructor answers the handshake, the Send
    /// methods write unmasked single frames, and Receive reads and unmasks the client's frames.
    /// </summary>
    sealed class TestConnection : IDisposable
    {
        readonly TcpClient client;
        readonly NetworkStream stream;

        public TestConnection(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            // With a 10-second read timeout, a silent client makes reads throw IOException instead
            // of blocking the test indefinitely.
            stream.ReadTimeout = 10000;
            string line, key = null;
            // HTTP request lines are read up to the empty line that ends the headers; only the key
            // is kept.
            while ((line = ReadLine()) != "")
            {
                // The header name is matched in any case, and 18 is the length of
                // "Sec-WebSocket-Key:".
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(18).Trim();
            }
            string accept;
            // The accept value is the base64 SHA-1 of the client key joined with the fixed GUID
            // that RFC 6455 defines.
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            // After this 101 reply the stream carries only frames.
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
        }

        /// <summary>
        /// Bytes are read one at a time, so nothing past the header is consumed. CR is dropped, LF
        /// ends the line, and end of stream throws EndOfStreamException, which Accept relies on.
        /// </summary>
        string ReadLine()
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) throw new EndOfStreamException();
                if (b != '\r') sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Opcode 1 marks a text frame and 2 a binary frame.
        /// </summary>
        public void SendText(string text) => Send(1, Encoding.UTF8.GetBytes(text));

        public void SendBinary(string text) => Send(2, Encoding.UTF8.GetBytes(text));

        public void SendClose(string reason)
        {
            var reasonBytes = Encoding.UTF8.GetBytes(reason);
            var payload = new byte[2 + reasonBytes.Length];
            // The close payload starts with status 1000 in big-endian order (bytes 3 and 232),
            // followed by the UTF-8 reason.
            payload[0] = 1000 >> 8;
            payload[1] = 1000 & 0xff;
            reasonBytes.CopyTo(payload, 2);
            Send(8, payload);
        }

        void Send(int opcode, byte[] payload)
        {
            var ms = new MemoryStream();
            // 0x80 sets FIN, so each message is a single frame; server frames are sent without a
            // mask.
            ms.WriteByte((byte)(0x80 | opcode));
            // Short lengths fit in the second byte; from 126 up, 126 is written followed by a
            // 16-bit length, so 300 bytes becomes 126, 0x01, 0x2C.
            if (payload.Length < 126)
                ms.WriteByte((byte)payload.Length);
            else
            {
                ms.WriteByte(126);
                ms.WriteByte((byte)(payload.Length >> 8));
                ms.WriteByte((byte)payload.Length);
            }
            ms.Write(payload, 0, payload.Length);
            stream.Write(ms.ToArray(), 0, (int)ms.Length);
        }

        /// <summary>Reads the next data or close frame (pings and pongs are skipped) and unmasks it.</summary>
        public (int Opcode, string Text) Receive()
        {
            while (true)
            {
                // The low 7 bits of the second header byte hold the length; 126 means a 16-bit
                // length follows and 127 means a 64-bit big-endian one.
                var head = ReadExactly(2);
                long length = head[1] & 0x7f;
                if (length == 126)
                {
                    var lengthBytes = ReadExactly(2);
                    length = (lengthBytes[0] << 8) | lengthBytes[1];
                }
                else if (length == 127)
                {
                    var lengthBytes = ReadExactly(8);
                    length = 0;
                    foreach (var x in lengthBytes) length = (length << 8) | x;
                }
                // The high bit of the second byte flags a four-byte mask, which is XORed over the
                // payload in rotation.
                var mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
                var payload = ReadExactly((int)length);
                for (var i = 0; mask != null && i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];
                var opcode = head[0] & 0x0f;
                // For a close frame, the two status bytes are skipped and only the reason text, if
                // any, is returned.
                if (opcode == 8)
                    return (8, payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : "");
                // Ping (9) and pong (10) frames are dropped and the loop reads the next frame.
                if (opcode != 9 && opcode != 10)
                    return (opcode, Encoding.UTF8.GetString(payload));
            }
        }

        /// <summary>
        /// Read can return fewer bytes than asked for, so it loops; a zero result means the peer
        /// closed, which raises EndOfStreamException.
        /// </summary>
        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException();
            }
            return buffer;
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
