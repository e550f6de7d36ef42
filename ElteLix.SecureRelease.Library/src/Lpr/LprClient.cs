using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElteLix.Library;
using ElteLix.SecureRelease.Contracts.SecureReleaseService;
using ElteLix.SecureRelease.Library.Logging;
using ElteLix.SecureRelease.Library.PrintClient;
using ElteLix.SecureRelease.Library.Resources;

namespace ElteLix.SecureRelease.Library.Lpr
{
    /// <summary>
    /// Implements a client that connects to an LPR (Line Printer) server. LPR is defined in RFC 1179.
    /// </summary>
    public class LprClient
        : PrintClientBase
    {
        #region Constants

        /// <summary>
        /// This is only the starting capacity of the response builder; longer queue-state replies
        /// still grow it.
        /// </summary>
        private const int BufferSize = 512;

        /// <summary>
        /// The default LPR print server port.
        /// </summary>
        public const int DefaultServerPort = 515;

        private const int EAddressInUse = 10048;

        /// <summary>
        /// The maximum valid LPR source port, as defined in RFC 1179.
        /// </summary>
        public const int MaxRfc1179SourcePort = 731;

        /// <summary>
        /// The minimum valid LPR source port, as defined in RFC 1179.
        /// </summary>
        public const int MinRfc1179SourcePort = 721;

        /// <summary>
        /// The special LPR user name representing the super-user account.
        /// </summary>
        public const string RootUserName = "root";

        /// <summary>
        /// The maximum length of an LPR user name, as defined by RFC 1179.
        /// </summary>
        public const int UserNameMaxLength = 31;

        #endregion Constants

        #region Event declarations

        /// <summary>
        /// Called when an LPR print job's data is about to be sent.
        /// </summary>
        public event EventHandler<SendingJobDataEventArgs> SendingJobData;

        #endregion Event declarations

        #region Constructors

        /// <summary>
        /// Constructs a new instance of the LPR client.
        /// </summary>
        /// <param name="endPoint">Represents the server to connect to.</param>
        public LprClient(IPEndPoint endPoint)
            : base(endPoint)
        {
            // Both constructor chains must run this so host name, user name and source-port range
            // are set before any command.
            CommonInit();
        }

        /// <summary>
        /// Constructs a new instance of the LPR client.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the target LPR print server.</param>
        public LprClient(string hostName)
            : this(hostName, DefaultServerPort)
        { }

        /// <summary>
        /// Constructs a new instance of the LPR client.
        /// </summary>
        /// <param name="hostName">The host name or IP address of the target LPR print server.</param>
        /// <param name="port">The target port number, which is typically 515.</param>
        public LprClient(string hostName, int port)
            : base(hostName, port)
        {
            CommonInit();
        }

        #endregion Constructors

        #region Methods

        private void AbortJob()
        {
            LogTracer.TraceEntry(LogComponents.LprClient, "[AbortJob] Attempting to abort job.");

            try
            {
                var subCommand = new AbortJobSubCommand();
                SendLprCommand(subCommand, true, true);
            }
            catch (Exception ex)
            {
                LogTracer.TraceErrorEntry(LogComponents.LprClient, ex, "[SendPrintJob] Abort failed: {0}", ex.Message);
            }
        }

        private void CheckQueueName()
        {
            if (queueName == null)
                throw new ArgumentException(Strings.LprQueueNameNotSpecified);
        }

        private void CheckUserName()
        {
            if (string.IsNullOrEmpty(UserName))
                throw new ArgumentException(Strings.LprUserNameNotSpecified);
        }

        private void CommonInit()
        {
            LogTracer.TraceEntry(LogComponents.LprClient, "[CommonInit] Initializing the LPR client.");

            // The local machine name goes into the control file's H line and into the cfA/dfA file
            // names.
            this.clientHostName = Dns.GetHostName();
            this.userName = Environment.UserName;

            // Cut the login name to 31 characters here, because the UserName setter rejects
            // anything longer.
            if (this.userName.Length > UserNameMaxLength)
                this.userName = this.userName.Substring(0, UserNameMaxLength);

            // RFC 1179 source ports run from 721 to 731 inclusive; they only take effect when
            // UseRfc1179SourcePorts is set.
            this.MinAlternativeSourcePort = MinRfc1179SourcePort;
            this.MaxAlternativeSourcePort = MaxRfc1179SourcePort;
        }

        /// <summary>
        /// Reads until end of stream or a NUL character, since c &lt;= 0 covers both -1 and 0. A
        /// reply with no data gives an empty string.
        /// </summary>
        private string GetAsciiResponse()
        {
            var sb = new StringBuilder(BufferSize);

            using (var reader = new StreamReader(GetStream(), Encoding.ASCII))
            {
                while (true)
                {
                    int c = reader.Read();
                    if (c <= 0)
                        break;

                    sb.Append((char)c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the queue state from the LPR service.
        /// </summary>
        /// <param name="option">Determines whether to get the long or short format queue state.</param>
        /// <returns>A string containing the current queue state.</returns>
        public string GetQueueState(GetQueueStateOption option)
        {
            // Empty lists act as no filter, so only the queue name is sent.
            return GetQueueState(option, new List<int>(), new List<string>());
        }

        /// <summary>
        /// Gets the queue state from the LPR service.
        /// </summary>
        /// <param name="option">Determines whether to get the long or short format queue state.</param>
        /// <param name="jobNumbers">Optional. A list of job numbers for which to get queue state information.</param>
        /// <param name="userNames">Optional. A list of user names whose print jobs to query.</param>
        /// <returns>A string containing the current queue state.</returns>
        public string GetQueueState(GetQueueStateOption option, IList<int> jobNumbers, IList<string> userNames)
        {
            ArgumentValidator.ValidateArgumentNotNull("jobNumbers", jobNumbers);
            ArgumentValidator.ValidateArgumentNotNull("userNames", userNames);

            // Checked before connecting so a missing queue fails without network traffic.
            CheckQueueName();

            QueueStateCommand subCommand;

            switch (option)
            {
                case GetQueueStateOption.LongFormat:
                    subCommand = new SendQueueStateLongCommand(QueueName);
                    break;

                case GetQueueStateOption.ShortFormat:
                    subCommand = new SendQueueStateShortCommand(QueueName);
                    break;

                default:
                    throw new InvalidEnumArgumentException("option", (int)option, typeof(GetQueueStateOption));
            }

            // The lists are copied into the command; job numbers are always written before user
            // names.
            subCommand.JobNumbers.AddRange(jobNumbers);
            subCommand.UserNames.AddRange(userNames);

            // A queue query gets no acknowledgement byte and the server answers with text, so the
            // connection is left open to read that reply.
            SendLprCommand(subCommand, false, false);

            // The server ends the reply by closing, so the connection is closed here too and the
            // next command connects again.
            string response = GetAsciiResponse();
            CloseConnection();
            return response;
        }

        /// <summary>
        /// Raises the <see cref="SendingJobData" /> event.
        /// </summary>
        /// <param name="e">The <see cref="SendingJobDataEventArgs" /> containing the event data.</param>
        protected virtual void OnSendingJobData(SendingJobDataEventArgs e)
        {
            EventHelper.Invoke(SendingJobData, this, e);
        }

        /// <summary>
        /// Prints waiting jobs to the directly-connected printer.
        /// </summary>
        public void PrintWaitingJobs()
        {
            CheckQueueName();

            var subCommand = new PrintWaitingJobsCommand(QueueName);

            SendLprCommand(subCommand, true, true);
        }

        /// <summary>
        /// Reads from the socket to determine if the remote LPR host has sent an acknowledgement code (1 byte).
        /// </summary>
        /// <remarks>
        /// An <see cref="LprException" /> is thrown if the remote host negatively acknowledged the message,
        /// or no acknowledgement was received.
        /// </remarks>
        protected void ReadAcknowledgement()
        {
            // The reply is one byte, and zero is the only positive answer.
            using (var reader = new BinaryReader(GetStream()))
            {
                byte b;

                try
                {
                    b = reader.ReadByte();
                }
                catch (Exception ex)
                {
                    // End of stream and I/O errors are both reported as no acknowledgement; the
                    // cause is kept as the inner exception.
                    throw new LprException(
                        string.Format(CultureInfo.CurrentCulture, Strings.LprNoAckReceived, GetEndPointName()),
                        ErrorCode.NoAcknowledgementReceived,
                        ex);
                }

                if (b != 0)
                {
                    throw new LprException(
                        string.Format(CultureInfo.CurrentCulture, Strings.LprNegativeAckReceived, GetEndPointName()),
                        ErrorCode.NegativeAcknowledgementReceived);
                }
            }
        }

        /// <summary>
        /// Removes the current print job on the remote Lpr host.
        /// </summary>
        public void RemoveCurrentJob()
        {
            // With no job numbers and no user names, the command carries only the queue and the
            // agent, which targets the current job.
            RemoveJobs(new List<int>());
        }

        /// <summary>
        /// Removes the specified print jobs by job number.
        /// </summary>
        /// <param name="jobNumbers">A list of job numbers.</param>
        public void RemoveJobs(IList<int> jobNumbers)
        {
            RemoveJobs(jobNumbers, new List<string>());
        }

        /// <summary>
        /// Removes the specified print jobs by user name.
        /// </summary>
        /// <remarks>
        /// Only the owner of the print job and super-user can remove specific jobs from the queue.
        /// </remarks>
        /// <param name="userNames">A list of user names.</param>
        public void RemoveJobs(IList<string> userNames)
        {
            RemoveJobs(new List<int>(), userNames);
        }

        /// <summary>
        /// Removes the specified print jobs.
        /// </summary>
        /// <remarks>
        /// Only the owner of the print job and super-user can remove specific jobs from the queue.
        /// </remarks>
        /// <param name="jobNumbers">A list of job numbers.</param>
        /// <param name="userNames">A list of user names.</param>
        protected virtual void RemoveJobs(IList<int> jobNumbers, IList<string> userNames)
        {
            LogTracer.TraceEntry(LogComponents.LprClient, "[RemoveJobs] Removing print jobs from queue.");

            ArgumentValidator.ValidateArgumentNotNull("jobNumbers", jobNumbers);
            ArgumentValidator.ValidateArgumentNotNull("userNames", userNames);

            CheckQueueName();
            CheckUserName();

            // Removing by user name alone needs the agent to be exactly "root", compared
            // ordinally, so "Root" is refused.
            if (jobNumbers.Count == 0 && userNames.Count > 0 && !string.Equals(RootUserName, UserName, StringComparison.Ordinal))
            {
                throw new LprException(Strings.LprMustBeRootToRemovePrintJobsByName, ErrorCode.MustBeRootToRemoveJobsByName);
            }

            // The agent is the client's own user name and is always written, even when the lists
            // are empty.
            var subCommand = new RemoveJobsCommand(QueueName);
            subCommand.Agent = UserName;

            // Once job numbers are given, any user names are dropped from the command.
            if (jobNumbers.Count > 0)
            {
                subCommand.JobNumbers.AddRange(jobNumbers);
            }
            else if (userNames.Count > 0)
            {
                subCommand.UserNames.AddRange(userNames);
            }

            SendLprCommand(subCommand, true, true);
        }

        /// <summary>
        /// Sends the LPR command.
        /// </summary>
        /// <param name="command">The LPR command or sub-comand to send.</param>
        /// <param name="waitForAck">Specifies whether to wait for a command acknowledgement.</param>
        /// <param name="closeConnection">Specifies whether to close the connection before exiting this method.</param>
        internal void SendLprCommand(LprSubCommand command, bool waitForAck, bool closeConnection)
        {
            // Sub-commands carry no queue name; the cast only serves logging and the empty-queue
            // error mapping.
            var queueCommand = command as LprCommand;

            if (queueCommand != null)
                LogTracer.TraceEntry(LogComponents.LprClient, "[SendLprCommand] Sending LPR command code {0} to queue name '{1}'.", queueCommand.CommandCode, queueCommand.QueueName);
            else
                LogTracer.TraceEntry(LogComponents.LprClient, "[SendLprCommand] Sending LPR sub-command code {0}.", command.CommandCode);
            // Connects on demand, so later steps of a job reuse the connection that earlier steps
            // left open.
            if (!Connected)
                Connect(null);

            try
            {
                command.WriteData(GetStream());

                if (waitForAck)
                    ReadAcknowledgement();
            }
            catch (LprException ex)
            {
                // A refusal of an empty queue name is rethrown as EmptyQueueName so the caller
                // sees the likely cause.
                if (queueCommand != null && queueCommand.QueueName == string.Empty && ex.ErrorCode == ErrorCode.NegativeAcknowledgementReceived)
                {
                    throw new LprException(
                        string.Format(CultureInfo.CurrentCulture, Strings.LprEmptyQueueName, GetEndPointName()),
                        ErrorCode.EmptyQueueName);
                }

                throw;
            }
            finally
            {
                // Runs on failure too. Job submission passes false so the following sub-commands
                // share the connection.
                if (closeConnection)
                    CloseConnection();
            }
        }

        /// <summary>
        /// Sends the specified file to an LPR printer.
        /// </summary>
        /// <param name="printJobFileName">The name of the file containing the print job data.</param>
        /// <param name="dataFormat">Contains whether the data is pre-formatted (i.e., it can be directly printed), or
        /// whether it is unformatted (e.g., raw text).</param>
        /// <param name="additionalControlFileLines">An optional list of additional control file lines.</param>
        /// <returns>The job number of the print job that was sent.</returns>
        public int SendPrintJob(string printJobFileName, PrintJobDataFormat dataFormat, params LprControlFileLine[] additionalControlFileLines)
        {
            ArgumentValidator.ValidateArgumentNotNull("printJobFileName", printJobFileName);

            if (!File.Exists(printJobFileName))
                throw new FileNotFoundException(
                    string.Format(CultureInfo.CurrentCulture, Strings.LprPrintJobFileNotFound, printJobFileName),
                    printJobFileName);

            // Only the leaf file name is passed on, so no local directory path reaches the N line.
            using (var fileStream = File.OpenRead(printJobFileName))
            {
                return SendPrintJob(Path.GetFileName(printJobFileName), fileStream, dataFormat, additionalControlFileLines);
            }
        }

        /// <summary>
        /// Sends the specified print job data to an LPR printer.
        /// </summary>
        /// <param name="jobName">The name of the job file as it will appear in the printer queue.</param>
        /// <param name="printJobData">The stream containing the print job data.</param>
        /// <param name="dataFormat">Contains whether the data is pre-formatted (i.e., it can be directly printed), or
        /// whether it is unformatted (e.g., raw text).</param>
        /// <param name="additionalControlFileLines">An optional list of additional control file lines to pass to
        /// the LPR service as part of this job. These lines can perform special functions, such as offsetting the
        /// printed output or opening a drawer.</param>
        /// <returns>The job number of the print job that was sent.</returns>
        public int SendPrintJob(string jobName, Stream printJobData, PrintJobDataFormat dataFormat, params LprControlFileLine[] additionalControlFileLines)
        {
            LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Sending print job.");

            ArgumentValidator.ValidateArgumentNotNull("jobName", jobName);
            ArgumentValidator.ValidateArgumentNotNull("printJobData", printJobData);

            CheckQueueName();
            CheckUserName();

            // Taken before any network I/O, so a failed send still uses up a number in the range 0
            // to 999.
            var jobNumber = PrintJobNumbers.Instance.NextJobNumber;

            LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Using job number {0:d3}.", jobNumber);

            var receiveDataFileSubCommand = new ReceiveDataFileSubCommand();
            receiveDataFileSubCommand.HostName = HostName;
            receiveDataFileSubCommand.JobNumber = jobNumber;
            // Counts only the bytes from the current position. For example, a 10000-byte stream at
            // position 2000 gives 8000. The stream must support Length and Position.
            receiveDataFileSubCommand.FileSize = printJobData.Length - printJobData.Position;

            string dataFileName = receiveDataFileSubCommand.FileName;

            LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Building command lines.");

            var controlLines = new List<LprControlFileLine>();
            // The H and P lines are cut to their first 31 characters.
            controlLines.Add(new GenericControlFileLine('H', HostName.Substring(0, Math.Min(UserNameMaxLength, HostName.Length))));
            controlLines.Add(new GenericControlFileLine('P', UserName.Substring(0, Math.Min(UserNameMaxLength, UserName.Length))));

            // Per RFC 1179, 'f' prints the data as plain formatted text, while 'l' passes control
            // characters through.
            LprControlFileLine dataFileLine;
            switch (dataFormat)
            {
                case PrintJobDataFormat.Formatted:
                    dataFileLine = new GenericControlFileLine('f', dataFileName);
                    break;

                case PrintJobDataFormat.Raw:
                    dataFileLine = new GenericControlFileLine('l', dataFileName);
                    break;

                default:
                    throw new InvalidEnumArgumentException("dataFormat", (int)dataFormat, typeof(PrintJobDataFormat));
            }
            controlLines.Add(dataFileLine);
            // The N line is cut to 131 characters.
            controlLines.Add(new FileNameControlFileLine('N', jobName.Substring(0, Math.Min(131, jobName.Length))));
            // Per RFC 1179, the U line tells the server to remove the data file once it has
            // printed it.
            controlLines.Add(new FileNameControlFileLine('U', dataFileName));

            // Extra lines come after the built-in ones, in the order the caller supplied them.
            if (additionalControlFileLines != null && additionalControlFileLines.Length > 0)
            {
                controlLines.AddRange(additionalControlFileLines);
            }

            // Every line already ends in '\n'. The builder length is the byte count because ASCII
            // writes one byte per character.
            var controlFileContentBuilder = new StringBuilder();
            foreach (var line in controlLines)
            {
                controlFileContentBuilder.Append(line.ToString());
            }

            LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Starting Receive Jobs command sequence.");

            var receiveJobsCommand = new ReceiveJobsCommand(QueueName);
            // Opens the job on the connection and keeps it open for the control-file and data-file
            // sub-commands.
            try
            {
                SendLprCommand(receiveJobsCommand, true, false);
            }
            catch
            {
                CloseConnection();
                throw;
            }

            try
            {
                // Now send control file
                var receiveControlFileSubCommand = new ReceiveControlFileSubCommand();
                receiveControlFileSubCommand.HostName = HostName;
                receiveControlFileSubCommand.JobNumber = jobNumber;
                receiveControlFileSubCommand.FileSize = controlFileContentBuilder.Length;

                LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Sending control file '{0}'.", receiveControlFileSubCommand.FileName);

                SendLprCommand(receiveControlFileSubCommand, true, false);

                // The control file is followed by one zero byte that is not counted in the
                // announced size; the server then acknowledges it.
                using (var writer = new StreamWriter(GetStream(), Encoding.ASCII))
                {
                    writer.Write(controlFileContentBuilder.ToString());
                    writer.Write('\0');
                }

                ReadAcknowledgement();

                // Send notification that we are now ready to accept data file...
                var sendingJobDataEventArgs = new SendingJobDataEventArgs(jobNumber);
                OnSendingJobData(sendingJobDataEventArgs);
                // Cancelling happens after the server has accepted the control file, so the abort
                // sub-command asks it to drop the partial job.
                if (sendingJobDataEventArgs.Cancel)
                {
                    LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Job sending canceled.");

                    AbortJob();

                    throw new OperationCanceledException(
                        string.Format(CultureInfo.CurrentCulture, Strings.LprSendJobCanceled, jobNumber));
                }

                LogTracer.TraceEntry(LogComponents.LprClient, "[SendPrintJob] Sending data file '{0}'.", dataFileName);

                // Announces the data file's size and name, and waits for approval before sending
                // any bytes.
                SendLprCommand(receiveDataFileSubCommand, true, false);

                // Send the print job...
                SendFileContents(printJobData);

                // Append a trailing null byte...
                using (var writer = new BinaryWriter(GetStream()))
                {
                    writer.Write((byte)0);
                }

                ReadAcknowledgement();

                CloseConnection();

                return jobNumber;
            }
            catch (OperationCanceledException)
            {
                // Rethrown as is, because a cancelled job has already been aborted and must not be
                // aborted twice.
                throw;
            }
            catch (Exception ex)
            {
                LogTracer.TraceErrorEntry(LogComponents.LprClient, "[SendPrintJob] Sending job #{0:d3} failed: {1}", jobNumber, ex.Message);

                // An abort needs the open connection; if the connection has dropped, only the
                // error is passed on.
                if (Connected)
                    AbortJob();

                throw;
            }
        }

        #endregion Methods

        #region Properties / Indexers

        /// <summary>
        /// Gets the current LPR exception type.
        /// </summary>
        public override Type ExceptionType
        {
            get { return typeof(LprException); }
        }

        /// <summary>
        /// Gets the log component associated with the LPR protocol.
        /// </summary>
        public override LogComponent LogComponent
        {
            get { return LogComponents.LprClient; }
        }

        /// <summary>
        /// Gets or sets the host name of the sender.
        /// </summary>
        public string HostName
        {
            get { return clientHostName; }
            set
            {
                // Null is rejected; an empty host name is still accepted.
                ArgumentValidator.ValidateArgumentNotNull("value", value);
                clientHostName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the queue to print to.
        /// </summary>
        public string QueueName
        {
            get { return queueName; }
            set
            {
                // Null is rejected, but an empty name is allowed; a server refusing it is reported
                // as EmptyQueueName.
                ArgumentValidator.ValidateArgumentNotNull("value", value);
                queueName = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to use source ports from the Rfc1179 specification.
        /// </summary>
        public bool UseRfc1179SourcePorts
        {
            // Stored in the base class's alternative-port switch; the range itself was set in
            // CommonInit.
            get { return UseAlternativeSourcePorts; }
            set { UseAlternativeSourcePorts = value; }
        }

        /// <summary>
        /// Gets or sets the name of the user that owns this job.
        /// </summary>
        public string UserName
        {
            get { return userName; }
            set
            {
                ArgumentValidator.ValidateArgumentNotNull("value", value);
                // Longer names throw here instead of being cut down, unlike the default name taken
                // from the environment.
                if (value.Length > UserNameMaxLength)
                {
                    throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Strings.LprUserNameTooLong, UserNameMaxLength));
                }

                userName = value;
            }
        }

        #endregion Properties / Indexers

        #region Fields

        private string clientHostName;
        private string queueName;
        private string userName;

        #endregion Fields
    }
}
