using System.Globalization;
using System.IO;
using ElteLix.Library;

namespace ElteLix.SecureRelease.Library.Lpr
{
	/// <summary>
	/// Implements an LPR command.
	/// </summary>
	internal abstract class LprCommand: LprSubCommand
	{
		/// <summary>
		/// Commands that address a queue; the queue name follows the command code with no
		/// separator.
		/// </summary>
		private string queueName;

		/// <summary>
		/// Constructs a new instance of an LPR command.
		/// </summary>
		/// <param name="queueName">The target queue name.</param>
		protected LprCommand(string queueName)
		{
			ArgumentValidator.ValidateArgumentNotNull("queueName", queueName);

			this.queueName = queueName;
		}

		/// <summary>
		/// Writes the queue name to the stream.
		/// </summary>
		/// <param name="writer">The writer.</param>
		protected override void Write(StreamWriter writer)
		{
			// For example, code 2 with queue "lp" gives "\x02lp\n".
			writer.Write(QueueName);
		}

		/// <summary>
		/// Gets the name of the target queue.
		/// </summary>
		public string QueueName
		{
			get { return queueName; }
		}
	}

	/// <summary>
	/// Implements the "print waiting jobs" command (internal use only).
	/// </summary>
	internal class PrintWaitingJobsCommand : LprCommand
	{
		public PrintWaitingJobsCommand(string queueName)
			: base(queueName)
		{ }

		/// <summary>
		/// Gets the command code (which is 1).
		/// </summary>
		public override byte CommandCode
		{
			// Code 1 asks the server to start printing jobs waiting in the queue.
			get { return 1; }
		}
	}

	/// <summary>
	/// Implements the "receive a print job" command (internal use only).
	/// </summary>
	internal class ReceiveJobsCommand : LprCommand
	{
		public ReceiveJobsCommand(string queueName)
			: base(queueName)
		{ }

		/// <summary>
		/// Gets the command code (which is 2).
		/// </summary>
		public override byte CommandCode
		{
			// Code 2 opens a job; the sub-commands that follow share codes 1 to 3 with their own
			// meanings.
			get { return 2; }
		}
	}

	/// <summary>
	/// Implements the "abort job" LPR command (internal use only).
	/// </summary>
	internal class AbortJobSubCommand : LprSubCommand
	{
		/// <summary>
		/// Gets the command code (which is 1).
		/// </summary>
		public override byte CommandCode
		{
			// Within a receive-job sequence, code 1 means abort the job, not print waiting jobs.
			get { return 1; }
		}
	}

	/// <summary>
	/// Implements a receive file LPR service sub-command.
	/// </summary>
	internal abstract class ReceiveFileSubCommand : LprSubCommand
	{
		#region Fields

		private long fileSize;
		private string hostName;
		private int jobNumber;

		#endregion Fields

		#region Properties / Indexers

		/// <summary>
		/// Gets the file prefix.
		/// </summary>
		public abstract string FileCode { get; }

		/// <summary>
		/// Gets the formatted file name (based on file type, job number, and host name).
		/// </summary>
		public string FileName
		{
			get
			{
				// The job number is padded to three digits. For example, job 7 from host "pc1"
				// gives "dfA007pc1".
				return string.Format(
					CultureInfo.InvariantCulture,
					"{0}{1:d3}{2}",
					FileCode, JobNumber, HostName);
			}
		}

		/// <summary>
		/// Gets or sets the size of the file to send or receive.
		/// </summary>
		public long FileSize
		{
			get { return fileSize; }
			set { fileSize = value; }
		}

		/// <summary>
		/// Gets or sets the host name of the sending machine.
		/// </summary>
		public string HostName
		{
			get { return hostName; }
			set { hostName = value; }
		}

		/// <summary>
		/// Gets or sets the job number.
		/// </summary>
		public int JobNumber
		{
			get { return jobNumber; }
			set { jobNumber = value; }
		}

		#endregion Properties / Indexers

		/// <summary>
		/// Writes the parameters for this sub-command to the stream.
		/// </summary>
		/// <param name="writer">The writer.</param>
		protected override void Write(StreamWriter writer)
		{
			// The base writes nothing, so the line is the code, the byte count, a space and the
			// file name, e.g. "\x038000 dfA007pc1\n".
			base.Write(writer);
			writer.Write(FileSize.ToString(CultureInfo.InvariantCulture));
			writer.Write(' ');
			writer.Write(FileName);
		}
	}

	/// <summary>
	/// Implements the sub-command that sends control file data.
	/// </summary>
	internal class ReceiveControlFileSubCommand : ReceiveFileSubCommand
	{
		/// <summary>
		/// Gets the control file code (which is "cfA").
		/// </summary>
		public override string FileCode
		{
			// The control file, sent with code 2 after the job has been opened.
			get { return "cfA"; }
		}

		/// <summary>
		/// Gets the command code (which is 2).
		/// </summary>
		public override byte CommandCode
		{
			get { return 2; }
		}
	}

	/// <summary>
	/// Implements the sub-command that sends print job data.
	/// </summary>
	internal class ReceiveDataFileSubCommand : ReceiveFileSubCommand
	{
		/// <summary>
		/// Gets the data file code (which is "dfA").
		/// </summary>
		public override string FileCode
		{
			// The data file, sent with code 3; it shares its number and host with the control
			// file.
			get { return "dfA"; }
		}

		/// <summary>
		/// Gets the command code (which is 3).
		/// </summary>
		public override byte CommandCode
		{
			get { return 3; }
		}
	}
}
