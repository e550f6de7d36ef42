using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using ElteLix.SecureRelease.Library.Logging;
using ElteLix.SecureRelease.Library.PrintClient;

namespace ElteLix.SecureRelease.Library.Raw
{
    /// <summary>
    /// Implements a raw socket client to print a job to a raw printer port.
    /// </summary>
    public class RawClient
        : PrintClientBase
    {
        #region Constants

        /// <summary>
        /// Gets the default raw port number.
        /// </summary>
        public const int DefaultServerPort = 9100;

        #endregion Constants

        #region Constructors

        /// <summary>
        /// Constructs a new raw socket print client.
        /// </summary>
        /// <param name="endPoint">Represents the server to connect to.</param>
        public RawClient(IPEndPoint endPoint)
            : base(endPoint)
        { }

        /// <summary>
        /// Constructs a new raw socket print client.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the print server.</param>
        public RawClient(string hostName)
            : this(hostName, DefaultServerPort)
        { }

        /// <summary>
        /// Constructs a new raw socket print client.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the print server.</param>
        /// <param name="port">The print server port number.</param>
        public RawClient(string hostName, int port)
            : base(hostName, port)
        { }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Sends the print job data to the target printer.
        /// </summary>
        /// <param name="printJobData">The stream containing the print data.</param>
        public void SendPrintJob(Stream printJobData)
        {
            LogTracer.TraceEntry(LogComponents.RawClient, "[SendPrintJob] Sending print job.");

            ArgumentValidator.ValidateArgumentNotNull("printJobData", printJobData);

            try
            {
                // Lingering for 30 seconds lets the close wait up to that long for unsent data to
                // reach the printer.
                Connect(new LingerOption(true, 30));

                // Data is sent only if the connection actually opened; otherwise nothing is
                // written.
                if (Connected)
                    SendFileContents(printJobData);
            }
            catch (Exception ex)
            {
                LogTracer.TraceErrorEntry(LogComponents.RawClient, "[SendPrintJob] Sending failed: {0}", ex.Message);
                // Reading Position and Length needs a seekable stream; the values show how far the
                // send got before failing.
                if (printJobData.CanSeek)
                    LogTracer.TraceEntry(LogComponents.RawClient, "Sent {0} bytes out of total {1} bytes for current print job.", printJobData.Position, printJobData.Length);
                throw;
            }
            finally
            {
                // The connection is closed on both success and failure, but only when it is still
                // open.
                if (Connected)
                {
                    CloseConnection();
                }
            }
        }

        #endregion Methods

        #region Properties / Indexers

        /// <summary>
        /// Gets the <see cref="RawException" /> type thrown by the client.
        /// </summary>
        public override Type ExceptionType
        {
            get { return typeof(RawException); }
        }

        /// <summary>
        /// Gets the current <see cref="LogComponent"/> for this client.
        /// </summary>
        public override LogComponent LogComponent
        {
            get { return LogComponents.RawClient; }
        }

        #endregion Properties / Indexers
    }
}
