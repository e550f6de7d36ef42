using System.ComponentModel;
using System.Net;

using ElteLix.Communications.Extensions;
using ElteLix.Library;

namespace ElteLix.SecureRelease.Library.PrintClient
{
    /// <summary>
    /// Contains data for the <see cref="PrintClientService.ClientConnecting"/> event.
    /// </summary>
    public class ClientConnectingEventArgs : CancelEventArgs
    {
        #region Constructors ------------------------------

        /// <summary>
        /// Creates an instance of the <see cref="ClientConnectingEventArgs"/> with the specified server connection details.
        /// </summary>
        /// <param name="remoteEndPoint">The <see cref="EndPoint"/> containing connection information about the remote Secure Printer Service connection.</param>
        public ClientConnectingEventArgs(EndPoint remoteEndPoint)
        {
            // Only the end point is set here; ServerHostName stays null and ServerPort stays 0.
            this.remoteEndPoint = remoteEndPoint;
        }

        /// <summary>
        /// Creates an instance of the <see cref="ClientConnectingEventArgs"/> with the specified print queue LPR server connection details.
        /// </summary>
        /// <param name="serverHostName">The host name of the print queue LPR server.</param>
        /// <param name="serverPort">The port number of the print queue LPR server.</param>
        public ClientConnectingEventArgs(string serverHostName, int serverPort)
        {
            // Only the host and port are set here; RemoteEndPoint stays null, so a handler can
            // tell which constructor was used by which values are set.
            this.serverHostName = serverHostName;
            this.serverPort = serverPort;
        }

        #endregion Constructors ---------------------------

        #region Properties --------------------------------

        /// <summary>
        /// Gets the <see cref="EndPoint"/> containing connection information about the remote Secure Printer Service connection.
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        /// <summary>
        /// Gets the host name of the print queue LPR server.
        /// </summary>
        public string ServerHostName
        {
            get { return serverHostName; }
        }

        /// <summary>
        /// Gets the port number of the print queue LPR server.
        /// </summary>
        public int ServerPort
        {
            get { return serverPort; }
        }

        #endregion Properties -----------------------------

        #region Fields ------------------------------------

        private EndPoint remoteEndPoint;
        private string serverHostName;
        private int serverPort;

        #endregion Fields ---------------------------------
    }
}
