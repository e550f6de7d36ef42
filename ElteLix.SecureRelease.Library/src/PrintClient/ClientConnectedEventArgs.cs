using System;
using System.Net;

using ElteLix.Library;

namespace ElteLix.SecureRelease.Library.PrintClient
{
    /// <summary>
    /// Contains data for the <see cref="PrintClientService.ClientConnected"/> event.
    /// </summary>
    public class ClientConnectedEventArgs : EventArgs
    {

        /// <summary>
        /// Creates an instance of the <see cref="ClientConnectedEventArgs"/> with the specified client connection details.
        /// </summary>
        /// <param name="remoteEndPoint">The <see cref="EndPoint"/> containing connection information about the remote connection.</param>
        public ClientConnectedEventArgs(EndPoint remoteEndPoint)
        {
            // A null end point is stored as given; nothing here checks it.
            this.remoteEndPoint = remoteEndPoint;
        }
        
        /// <summary>
        /// Gets the <see cref="EndPoint"/> containing connection information about the remote connection.
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        private EndPoint remoteEndPoint;
    }
}
