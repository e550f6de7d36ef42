// Base of WebSocketClient: holds the state and the connected socket, runs the receive loop, sends, closes and raises the events.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public enum WebSocketBaseState
    {
        None,
        Connecting,
        Connected,
        Disposed
    }

    public abstract class WebSocketBase : IDisposable
    {
        /// <summary>
        /// Each ReceiveAsync reads at most 16 KiB, so a larger message arrives in several reads
        /// that ReceiveLoop joins, for example 40 KiB as reads of 16, 16 and 8 KiB.
        /// </summary>
        private const int ReceiveBufferSize = 16 * 1024;

        /// <summary>
        /// A WebSocket allows one outstanding send, so sends from several threads are queued.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Holds a WebSocketBaseState as an int so Dispose can set it with Interlocked.Exchange and
        /// State can read it with Volatile.Read across threads.
        /// </summary>
        protected int _state;
        /// <summary>
        /// Shared by sends, CloseAsync and the receive loop, and disposed by Dispose.
        /// </summary>
        protected WebSocket _innerWebSocket;

        public event EventHandler<OpenEventArgs> OnOpen;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;
        public event EventHandler<MessageEventArgs> OnMessage;

        public WebSocketBaseState State => (WebSocketBaseState)Volatile.Read(ref _state);

        public Task SendAsync(string text)
        {
            return SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text);
        }

        public Task SendAsync(byte[] data)
        {
            return SendAsync(data, WebSocketMessageType.Binary);
        }

        /// <summary>
        /// The state is checked only after the lock is taken, so a send that waited behind another
        /// operation sees the current state and throws rather than writing to a socket that is no
        /// longer connected.
        /// </summary>
        private async Task SendAsync(byte[] data, WebSocketMessageType messageType)
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (State != WebSocketBaseState.Connected)
                    throw new InvalidOperationException("not connected");
                // endOfMessage is true, so each call sends one complete message.
                await _innerWebSocket.SendAsync(new ArraySegment<byte>(data), messageType, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Sends a close frame when connected, then disposes; the receive loop then ends without events.
        /// </summary>
        public async Task CloseAsync(string reason)
        {
            // Takes the send lock so the close frame is never written while a send is in progress.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // CloseOutputAsync is only valid in Open or CloseReceived, so in other states the
                // close frame is skipped and the socket is only disposed.
                if (State == WebSocketBaseState.Connected && (_innerWebSocket.State == WebSocketState.Open || _innerWebSocket.State == WebSocketState.CloseReceived))
                    await _innerWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
                // Runs even when sending the close frame throws, so the state still becomes
                // Disposed while the exception propagates to the caller.
                Dispose();
            }
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _state, (int)WebSocketBaseState.Disposed);
            _innerWebSocket?.Dispose();
        }

        protected void RaiseOpenEvent()
        {
            OnOpen?.Invoke(this, new OpenEventArgs());
        }

        protected void RaiseErrorEvent(Exception exception, string message)
        {
            OnError?.Invoke(this, new ErrorEventArgs(exception, message));
        }

        protected void StartReceiver()
        {
            // The task is not awaited, and ReceiveLoop catches its own exceptions and reports them
            // through OnError.
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// Raises OnMessage for each whole message. A close from the peer is answered, the socket
        /// disposed and OnClose raised; a failure disposes and raises OnError. Nothing is raised
        /// once this side has disposed.
        /// </summary>
        private async Task ReceiveLoop()
        {
            var buffer = new byte[ReceiveBufferSize];
            // Collects the parts of one message until EndOfMessage, and is reset after each whole
            // message.
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await _innerWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The args are built before closing, and a missing close status becomes
                        // WebSocketCloseStatus.Empty (1005).
                        var args = new CloseEventArgs((int)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription);
                        if (State != WebSocketBaseState.Connected)
                            return;
                        // Answers the peer's close (socket state CloseReceived) with a close frame
                        // and disposes, so State is Disposed when OnClose handlers run.
                        await CloseAsync(result.CloseStatusDescription).ConfigureAwait(false);
                        OnClose?.Invoke(this, args);
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // ToArray copies the data before the stream is cleared, so handlers get an
                        // array that later messages do not overwrite.
                        var data = message.ToArray();
                        message.SetLength(0);
                        // Text messages are passed as raw UTF-8 bytes with the binary flag set to
                        // false.
                        OnMessage?.Invoke(this, new MessageEventArgs(result.MessageType == WebSocketMessageType.Binary, data));
                    }
                }
            }
            catch (Exception ex)
            {
                // A receive that fails because this side disposed the socket is expected, so it
                // ends the loop without raising OnError.
                if (State == WebSocketBaseState.Disposed)
                    return;
                Dispose();
                RaiseErrorEvent(ex, "Receive Error: " + ex.Message);
            }
        }
    }
}
