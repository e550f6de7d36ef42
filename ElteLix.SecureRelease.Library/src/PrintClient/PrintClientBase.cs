/*
 * Manages one TCP connection to a print server for derived client classes, reached either through
 * an IP endpoint or through a host name and port. Connect creates the TcpClient with the
 * configured timeouts and linger state and raises ClientConnecting, which can cancel the attempt.
 * When a derived class turns on alternative source ports, Connect binds successive local ports
 * from a range and moves on while a port is in use; a positive connect timeout makes it wait on an
 * asynchronous connect. It then raises ClientConnected, after which data goes out through
 * SendFileContents or GetStream. Socket failures reach callers as instances of ExceptionType, and
 * CloseConnection or Dispose end the connection, with disposedLock keeping Dispose and the late
 * connect callback apart.
 */
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using ElteLix.SecureRelease.Library.Logging;
using ElteLix.SecureRelease.Library.Resources;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElteLix.SecureRelease.Library.PrintClient
{
    /// <qualification qualification="Unrestricted" text="Unrestricted" />
    public abstract class PrintClientBase : IDisposable
    {
        /// <summary>
        /// Socket error code indicating that the address is already in use.
        /// </summary>
        private const int EAddressInUse = 10048;

        /// <summary>
        /// Milliseconds; a value above zero makes Connect use BeginConnect and wait this long,
        /// while zero or -1 gives a blocking Connect.
        /// </summary>
        private int connectTimeout;

        /// <summary>
        /// When set, takes precedence over serverHostName and serverPort, both for connecting and
        /// in GetEndPointName.
        /// </summary>
        private IPEndPoint currentEndPoint;

        /// <summary>
        /// Next local port to bind; reset to MinAlternativeSourcePort at the start of every Connect
        /// and advanced cyclically on each attempt.
        /// </summary>
        private int currentSourcePort;

        /// <summary>
        /// Set under disposedLock by Dispose so that ConnectCallback does nothing once the object
        /// is disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Copied into the TcpClient only when Connect creates it, so a change after connecting
        /// does not reach the open socket.
        /// </summary>
        private int receiveTimeout;

        private int sendTimeout;

        /// <summary>
        /// Milliseconds CloseConnection sleeps before closing a socket that is still connected.
        /// </summary>
        private int closeTimeout;

        /// <summary>
        /// Used only when no endpoint was given; a null host or a port of 0 makes Connect throw
        /// with NoConnectionDetails.
        /// </summary>
        private string serverHostName;

        private int serverPort;

        /// <summary>
        /// Null until Connect creates it and null again after CloseConnection.
        /// </summary>
        private TcpClient tcpClient;

        private object disposedLock = new object();

        /// <summary>
        /// Created through Activator with (message, ErrorCode) or (message, ErrorCode, inner
        /// exception), so the type needs matching constructors.
        /// </summary>
        public abstract Type ExceptionType { get; }

        public abstract LogComponent LogComponent { get; }

        /// <param name="endPoint"></param>
        public PrintClientBase(IPEndPoint endPoint)
        {
            this.currentEndPoint = endPoint;
        }

        /// <param name="hostName"></param>
        /// <param name="port"></param>
        public PrintClientBase(string hostName, int port)
        {
            this.serverHostName = hostName;
            this.serverPort = port;
        }

        /// <param name="timeout"></param>
        /// <param name="timeoutName"></param>
        private static void CheckTimeout(int timeout, string timeoutName)
        {
            // -1 passes as the usual infinite timeout, and zero passes too; -2 or lower throws.
            if (timeout < -1)
            {
                throw new ArgumentOutOfRangeException(timeoutName, Strings.TimeoutValueNotValid);
            }
        }

        /// <summary>
        /// Does nothing when there is no client, so it can run after a failed attempt and again
        /// from Dispose.
        /// </summary>
        protected void CloseConnection()
        {
            if (this.tcpClient != null)
            {
                if (this.tcpClient.Client.Connected)
                {
                    if (this.CloseTimeout > 0)
                    {
                        // Pause before closing the socket.
                        Thread.Sleep(this.CloseTimeout);
                    }

                    // Close underlying NetworkStream to release the TcpClient connection.
                    this.tcpClient.GetStream().Close();
                }

                // Close the TcpClient connection.
                this.tcpClient.Client.Close();

                // Clearing the field lets Connect build a fresh TcpClient on its next attempt.
                this.tcpClient.Close();
                this.tcpClient = null;
            }
        }

        /// <param name="source"></param>
        protected void SendFileContents(Stream source)
        {
            // Requires a prior successful Connect; the source is copied in 8192-byte chunks until
            // Read returns 0, so a 20000-byte source goes out as writes of 8192, 8192 and 3616
            // bytes.
            Stream destination = this.tcpClient.GetStream();
            byte[] buffer = new byte[8192];
            int readCount;
            while ((readCount = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, readCount);
            }

            destination.Flush();
        }

        /// <param name="lingerOption"></param>
        protected void Connect(LingerOption lingerOption = null)
        {
            // Each call to Connect starts its port search again at the low end of the range.
            this.currentSourcePort = this.MinAlternativeSourcePort;

            try
            {
                if (this.currentEndPoint == null)
                {
                    // Without an endpoint, a host name and a non-zero port are required before
                    // anything is attempted.
                    if (this.serverHostName == null || this.serverPort == 0)
                    {
                        LogTracer.TraceErrorEntry(this.LogComponent, "[Connect] No connection details specified.");
                        throw (Exception)Activator.CreateInstance(this.ExceptionType, Strings.NoConnectionDetails, ErrorCode.NoConnectionDetails);
                    }
                }

                ClientConnectingEventArgs connectingArgs;
                if (this.currentEndPoint == null)
                {
                    connectingArgs = new ClientConnectingEventArgs(this.serverHostName, this.serverPort);
                }
                else
                {
                    connectingArgs = new ClientConnectingEventArgs(this.currentEndPoint);
                }

                // Handlers may set Cancel, which aborts before any socket is created.
                this.OnClientConnecting(connectingArgs);
                if (connectingArgs.Cancel)
                {
                    throw new OperationCanceledException(string.Format(CultureInfo.CurrentCulture, Strings.ConnectionAttemptCanceled, this.GetEndPointName()));
                }

                // The range is inclusive; for example, a minimum of 721 and a maximum of 731 give
                // 11 ports and so up to 11 attempts.
                int alternatePortRange = this.MaxAlternativeSourcePort - this.MinAlternativeSourcePort + 1;

                // Runs one attempt per port in the range when alternative ports are on and a
                // single attempt otherwise, stopping as soon as the client is connected.
                for (int attempt = 0;
                    attempt < (this.UseAlternativeSourcePorts ? alternatePortRange : 1)
                    && (this.tcpClient == null || !this.tcpClient.Connected);
                    ++attempt)
                {
                    // A failed attempt closes and clears the client in the catch below, so each
                    // new attempt gets a new socket.
                    if (this.tcpClient == null)
                    {
                        this.tcpClient = new TcpClient();
                        // Without a caller-supplied option, lingering is turned off.
                        this.tcpClient.LingerState = lingerOption ?? new LingerOption(false, 0);
                        this.tcpClient.NoDelay = true;
                        this.tcpClient.SendTimeout = this.SendTimeout;
                        this.tcpClient.ReceiveTimeout = this.ReceiveTimeout;
                    }

                    try
                    {
                        // Bind to a source port within the configured alternative source port range.
                        // Set ExclusiveAddressUse = false with port number assignment to promote sharing.
                        if (this.UseAlternativeSourcePorts)
                        {
                            LogTracer.TraceEntry(this.LogComponent, "[Connect] Using local port {0}.", this.currentSourcePort);
                            this.tcpClient.ExclusiveAddressUse = false;
                            // With minimum 721 and a range of 11, a current port of 731 gives 721
                            // + ((731 - 721 + 1) % 11) = 721, wrapping back to the start.
                            int sourcePort = this.currentSourcePort;
                            // Try the next port in the range on the next attempt, also when this
                            // one cannot be bound.
                            this.currentSourcePort = this.MinAlternativeSourcePort + ((this.currentSourcePort - this.MinAlternativeSourcePort + 1) % alternatePortRange);
                            this.tcpClient.Client.Bind(new IPEndPoint(IPAddress.Any, sourcePort));
                        }

                        IAsyncResult handle = null;
                        // Passed as async state so the callback can tell that this attempt was
                        // abandoned after a timeout.
                        ConnectionInfo connectionInfo = new ConnectionInfo(this.tcpClient);
                        if (this.currentEndPoint != null)
                        {
                            LogTracer.TraceEntry(this.LogComponent, "[Connect] Connecting to endpoint ({0}):{1}.", this.currentEndPoint.Address, this.currentEndPoint.Port);
                            if (this.connectTimeout > 0)
                            {
                                handle = this.tcpClient.BeginConnect(this.currentEndPoint.Address, this.currentEndPoint.Port, this.ConnectCallback, connectionInfo);
                            }
                            else
                            {
                                this.tcpClient.Connect(this.currentEndPoint);
                            }
                        }
                        else if (this.serverHostName != null && this.serverPort > 0)
                        {
                            LogTracer.TraceEntry(this.LogComponent, "[Connect] Connecting to {0}:{1}.", this.serverHostName, this.serverPort);
                            if (this.connectTimeout > 0)
                            {
                                handle = this.tcpClient.BeginConnect(this.serverHostName, this.serverPort, this.ConnectCallback, connectionInfo);
                            }
                            else
                            {
                                this.tcpClient.Connect(this.serverHostName, this.serverPort);
                            }
                        }

                        if (handle != null && handle.AsyncWaitHandle != null)
                        {
                            // WaitOne returns false when the connect timeout elapses first;
                            // TimedOut is set before closing so the callback only ends the
                            // abandoned connect.
                            if (!handle.AsyncWaitHandle.WaitOne(this.connectTimeout, false))
                            {
                                connectionInfo.TimedOut = true;
                                this.CloseConnection();

                                LogTracer.TraceErrorEntry(this.LogComponent, "[Connect] Connection attempt timed out.");
                                throw (Exception)Activator.CreateInstance(
                                    this.ExceptionType,
                                    string.Format(CultureInfo.CurrentCulture, Strings.CouldNotConnectToServer, this.GetEndPointName(), this.ClientTypeName, Strings.ConnectionAttemptTimedOut),
                                    ErrorCode.CannotConnectToServer);
                            }
                            else
                            {
                                // EndConnect surfaces a failed asynchronous connect as a
                                // SocketException, which the catch below handles.
                                this.tcpClient.EndConnect(handle);
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        // The socket is discarded whatever the error, so the next attempt starts
                        // clean.
                        this.CloseConnection();

                        LogTracer.TraceErrorEntry(this.LogComponent, "[Connect] Attempt {0} to connect to the remote endpoint failed.", attempt + 1);

                        // Ignore any error due to the current port being in use and try to connect with the next one.
                        // If all ports are in use, throw an exception that reports it.
                        if (EAddressInUse == e.ErrorCode)
                        {
                            // An address-in-use error on any earlier attempt is swallowed and the
                            // loop moves to the next port; only the last port in the range reports
                            // exhaustion.
                            if (attempt == alternatePortRange - 1)
                            {
                                throw (Exception)Activator.CreateInstance(this.ExceptionType, Strings.AllRfc1179SourcePortsInUse, ErrorCode.AllRfc1179SourcePortsInUse, e);
                            }
                        }
                        else
                        {
                            // Other socket errors stop retrying and reach the outer catch, which
                            // wraps them.
                            throw;
                        }
                    }
                }

                // RemoteEndPoint reports the address actually reached, which for a host name is
                // the resolved address.
                this.OnClientConnected(new ClientConnectedEventArgs(this.tcpClient.Client.RemoteEndPoint));

                LogTracer.TraceEntry(this.LogComponent, "[Connect] Connected successfully.");
            }
            catch (SocketException e)
            {
                // Wraps socket errors in ExceptionType with CannotConnectToServer, keeping the
                // socket error as the inner exception.
                throw (Exception)Activator.CreateInstance(
                    this.ExceptionType,
                    string.Format(CultureInfo.CurrentCulture, Strings.CouldNotConnectToServer, this.GetEndPointName(), this.ClientTypeName, e.Message),
                    ErrorCode.CannotConnectToServer,
                    e);
            }
        }

        /// <param name="asyncResult"></param>
        private void ConnectCallback(IAsyncResult asyncResult)
        {
            // Runs when an asynchronous connect completes; the lock keeps it from running while
            // Dispose is closing the connection.
            lock (this.disposedLock)
            {
                if (this.disposed)
                {
                    return;
                }

                try
                {
                    // Only timed-out connects are ended here; a connect that finished in time is
                    // ended by Connect itself.
                    if (asyncResult != null)
                    {
                        var connectionInfo = asyncResult.AsyncState as ConnectionInfo;
                        if (connectionInfo != null && connectionInfo.TimedOut)
                        {
                            // Ignore connection.
                            connectionInfo.TcpClient.Client?.EndConnect(asyncResult);
                        }
                    }
                }
                catch (SocketException e)
                {
                    // Errors from ending an abandoned connect are logged, not thrown, because no
                    // caller is waiting on this callback.
                    LogTracer.TraceErrorEntry(this.LogComponent, e, "[ConnectCallback] Asynchronous connection failed: {0}", e.Message);
                }
                catch (ObjectDisposedException e)
                {
                    LogTracer.TraceErrorEntry(this.LogComponent, e, "[ConnectCallback] Asynchronous connection failed: {0}", e.Message);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // No finalizer is declared, so the false path has nothing to release.
            if (disposing)
            {
                lock (this.disposedLock)
                {
                    this.CloseConnection();

                    this.disposed = true;
                }
            }
        }

        /// <returns></returns>
        protected string GetEndPointName()
        {
            // For a host "srv" and port 515 without an endpoint, the result is "srv:515".
            string host = this.currentEndPoint != null ? this.currentEndPoint.Address.ToString() : this.serverHostName;
            int port = this.currentEndPoint != null ? this.currentEndPoint.Port : this.serverPort;
            return string.Format("{0}:{1}", host, port);
        }

        /// <returns></returns>
        protected virtual Stream GetStream()
        {
            // Fails when Connect has not run or the connection was closed.
            if (this.tcpClient == null)
            {
                throw new InvalidOperationException(Strings.InternalErrorUsingNonInitializedNetworkStream);
            }

            // Each call wraps the client's network stream in a new NonClosingStream.
            return new NonClosingStream(this.tcpClient.GetStream());
        }

        /// <param name="e"></param>
        protected virtual void OnClientConnecting(ClientConnectingEventArgs e)
        {
            // Overrides should call this base method so that subscribers still receive the event
            // and can cancel.
            EventHelper.Invoke<ClientConnectingEventArgs>(this.ClientConnecting, this, e);
        }

        /// <param name="e"></param>
        protected virtual void OnClientConnected(ClientConnectedEventArgs e)
        {
            EventHelper.Invoke<ClientConnectedEventArgs>(this.ClientConnected, this, e);
        }

        public bool Connected
        {
            get
            {
                // Reflects the last known socket state, so it can stay true until a send or
                // receive fails.
                return this.tcpClient != null && this.tcpClient.Connected;
            }
        }

        public int ConnectTimeout
        {
            get
            {
                return this.connectTimeout;
            }

            set
            {
                CheckTimeout(value, "ConnectTimeout");
                this.connectTimeout = value;
            }
        }

        public int ReceiveTimeout
        {
            get
            {
                return this.receiveTimeout;
            }

            set
            {
                CheckTimeout(value, "ReceiveTimeout");
                this.receiveTimeout = value;
            }
        }

        public int SendTimeout
        {
            get
            {
                return this.sendTimeout;
            }

            set
            {
                CheckTimeout(value, "SendTimeout");
                this.sendTimeout = value;
            }
        }

        public int CloseTimeout
        {
            get
            {
                return this.closeTimeout;
            }

            set
            {
                CheckTimeout(value, "CloseTimeout");
                this.closeTimeout = value;
            }
        }

        /// <summary>
        /// The runtime name of the derived class, used in connection failure messages.
        /// </summary>
        public string ClientTypeName
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public event EventHandler<ClientConnectingEventArgs> ClientConnecting;

        public event EventHandler<ClientConnectedEventArgs> ClientConnected;

        /// <summary>
        /// Derived classes set this and the two port bounds before calling Connect.
        /// </summary>
        protected bool UseAlternativeSourcePorts { get; set; }

        protected int MinAlternativeSourcePort { get; set; }

        protected int MaxAlternativeSourcePort { get; set; }
    }
}
