/*
 * Accepts TCP connections on one IP endpoint and hands each one to an HttpConnection. The
 * constructor binds the socket, starts listening and arms an asynchronous accept. onAccept ends
 * that accept and arms the next one before serving, so a connection being served does not hold up
 * new ones. processAccepted then runs the connection on the callback thread and keeps a count of
 * calls in progress. Close stops the cycle by closing the listening socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElteLix.IppCore.Net
{
    sealed class EndPointListener
    {
        private HttpListener httpListener;
        private IPEndPoint endpoint;
        private Socket sock;
        /// <summary>
        /// Set only when the constructor's flag is true; otherwise it stays at its default of
        /// false.
        /// </summary>
        private bool secure;
        /// <summary>
        /// Number of processAccepted calls in progress. It is changed with Interlocked because
        /// accept callbacks run on several threads.
        /// </summary>
        private int connections = 0;

        public EndPointListener(HttpListener listener, IPEndPoint ipEndpoint, bool secure)
        {
            httpListener = listener;
            if (secure)
            {
                this.secure = secure;
            }
            endpoint = ipEndpoint;

            var addressFamily = ipEndpoint.Address.AddressFamily;

            sock = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (Socket.OSSupportsIPv6 && addressFamily == AddressFamily.InterNetworkV6)
            {
                // Dual mode lets an IPv6 socket also accept IPv4 clients as mapped addresses.
                sock.DualMode = true;
            }
            sock.Bind(endpoint);
            // Up to 50 pending connections are queued by the OS before they are accepted.
            sock.Listen(50);
            sock.BeginAccept(onAccept, this);

            Logger.Log("[EndPointListener.ctor] start listening on: {0}, secure={1}", sock.LocalEndPoint, this.secure);
        }

        private static void onAccept(IAsyncResult asyncResult)
        {
            EndPointListener listener = (EndPointListener)asyncResult.AsyncState;

            Socket accepted = null;
            try
            {
                accepted = listener.sock.EndAccept(asyncResult);
                // Re-arming before processAccepted keeps accepting while this thread serves the
                // connection. After Close, EndAccept throws, the catch returns, and no further
                // accept is armed.
                listener.sock.BeginAccept(onAccept, listener);
            }
            catch
            {
                if (accepted != null) { accepted.Close(); }
                return;
            }

            listener.processAccepted(accepted);
        }

        private void processAccepted(Socket socket)
        {
            HttpConnection conn = null;
            try
            {
                Interlocked.Increment(ref connections);
                Logger.Log("[EndPointListener.processAccepted] current connections: {0}", connections);

                conn = new HttpConnection(httpListener, socket, secure, httpListener.ServerCertificate);
                conn.ServeRequests();
            }
            catch (Exception ex)
            {
                if (conn != null) { conn.Close(); }

                // Close(2000) waits up to two seconds for unsent data before releasing the socket.
                socket.Close(2000);

                Logger.Log("[EndPointListener.processAccepted] closed the socket, due to HttpConnection exception: {0}", ex);
            }

            // Reached on both success and failure, because the catch above does not rethrow.
            Interlocked.Decrement(ref connections);
            Logger.Log("[EndPointListener.processAccepted] connection closed. existing connections: {0}", connections);
        }

        internal HttpListener Listener
        {
            get
            {
                return httpListener;
            }
        }

        public void Close()
        {
            sock.Close();
        }
    }
}
