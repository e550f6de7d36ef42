using System;
using System.Net.Sockets;

using ElteLix.Library;

namespace ElteLix.SecureRelease.Library.PrintClient
{
    /// <summary>
    /// Contains information about a connection to a remotely located client.
    /// </summary>
    internal class ConnectionInfo
    {
        /// <summary>
        /// Creates an instance of the <see cref="ConnectionInfo"/> class with the specified connection details.
        /// </summary>
        /// <param name="tcpClient">The <see cref="TcpClient"/> to contain information about.</param>
        /// <exception cref="ArgumentNullException"><paramref name="tcpClient"/> is null.</exception>
        public ConnectionInfo(TcpClient tcpClient)
        {
        	// Rejects a null client here so that TcpClient never returns null later.
        	ArgumentValidator.ValidateArgumentNotNull( "tcpClient", tcpClient );

            this.tcpClient = tcpClient;
        }

        /// <summary>
        /// Gets the <see cref="TcpClient"/> containing information about the remote connection.
        /// </summary>
        public TcpClient TcpClient
        {
            get { return tcpClient; }
        }

        /// <summary>
        /// Gets or sets whether the remote <see cref="TcpClient"/> timed-out or not.
        /// </summary>
        public bool TimedOut
        {
            // Reads and writes go through a private lock, so a value set by one thread (such as a
            // timeout watcher) is seen by another thread that checks the connection.
            get { lock ( timedOutLock ) return timedOut; }
            set { lock ( timedOutLock ) timedOut = value; }
        }

        private TcpClient tcpClient;
        private bool timedOut;
        private object timedOutLock = new object();
    }
}
