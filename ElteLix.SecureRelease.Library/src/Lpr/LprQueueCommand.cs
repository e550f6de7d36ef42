using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ElteLix.SecureRelease.Library.Lpr
{
	/// <summary>
	/// Implements the superclass for commands that take a list of jobs (internal use only).
	/// </summary>
	internal abstract class JobListCommand : LprCommand
	{
		/// <summary>
		/// Job numbers and user names are kept apart; job numbers are always written first.
		/// </summary>
		private List<int> jobNumbers;
		private List<string> userNames;

		public JobListCommand(string queueName)
			: base(queueName)
		{
			jobNumbers = new List<int>();
			userNames = new List<string>();
		}

		/// <summary>
		/// Writes the job list (and user name list) to the current stream.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public void WriteList(StreamWriter writer)
		{
			// Single spaces separate items, with no trailing space. For example, jobs 12 and 15
			// with user "bob" give "12 15 bob".
			for (int i = 0; i < jobNumbers.Count; i++)
			{
				writer.Write(jobNumbers[i].ToString(CultureInfo.InvariantCulture));
				if (i < jobNumbers.Count - 1 || userNames.Count > 0)
					writer.Write(ListSeparatorCharacter);
			}

			for (int i = 0; i < userNames.Count; i++)
			{
				writer.Write(userNames[i]);
				if (i < userNames.Count - 1)
					writer.Write(ListSeparatorCharacter);
			}
		}

		/// <summary>
		/// Gets the list of job numbers.
		/// </summary>
		public List<int> JobNumbers
		{
			get { return jobNumbers; }
		}

		/// <summary>
		/// Gets the list of user names.
		/// </summary>
		public List<string> UserNames
		{
			get { return userNames; }
		}
	}

	/// <summary>
	/// Implements queue state commands.
	/// </summary>
	internal abstract class QueueStateCommand : JobListCommand
	{
		/// <summary>
		/// Constructs a new instance of the QueueStateCommand.
		/// </summary>
		/// <param name="queueName">The target printer queue name.</param>
		public QueueStateCommand(string queueName)
			: base(queueName)
		{ }

		/// <summary>
		/// Writes the specified writer.
		/// </summary>
		/// <param name="writer">The writer.</param>
		protected override void Write(StreamWriter writer)
		{
			base.Write(writer);

			// The separator after the queue name is written only when there is a list, so a bare
			// query ends right after the name.
			if (JobNumbers.Count > 0 || UserNames.Count > 0)
			{
				writer.Write(ListSeparatorCharacter);
				WriteList(writer);
			}
		}
	}

	/// <summary>
	/// Implements the short form version of the queue state command (internal use only).
	/// </summary>
	internal class SendQueueStateShortCommand : QueueStateCommand
	{
		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="queueName">The target queue name.</param>
		public SendQueueStateShortCommand(string queueName) : base(queueName)
		{ }

		/// <summary>
		/// Gets the command code (which is 3).
		/// </summary>
		public override byte CommandCode
		{
			get { return 3; }
		}
	}

	/// <summary>
	/// Implements the long form version of the queue state command (internal use only).
	/// </summary>
	internal class SendQueueStateLongCommand : QueueStateCommand
	{
		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="queueName">The target queue name.</param>
		public SendQueueStateLongCommand(string queueName) : base(queueName)
		{ }

		/// <summary>
		/// Gets the command code (which is 4).
		/// </summary>
		public override byte CommandCode
		{
			get { return 4; }
		}
	}

	/// <summary>
	/// Implements the remove jobs command (internal use only).
	/// </summary>
	internal class RemoveJobsCommand : JobListCommand
	{
		private string agent;

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="queueName">The target queue name.</param>
		public RemoveJobsCommand(string queueName)
			: base(queueName)
		{ }

		/// <summary>
		/// Writes the command data into the specified stream.
		/// </summary>
		/// <param name="writer">The writer.</param>
		protected override void Write(StreamWriter writer)
		{
			base.Write(writer);

			// The agent is required here, so its separator and value are always written.
			writer.Write(ListSeparatorCharacter);
			writer.Write(Agent);

			if (JobNumbers.Count > 0 || UserNames.Count > 0)
			{
				writer.Write(ListSeparatorCharacter);
				WriteList(writer);
			}
		}

		/// <summary>
		/// Gets or sets the value that identifies the owner of the print job.
		/// </summary>
		public string Agent
		{
			get { return agent; }
			set
			{
				ElteLix.Library.ArgumentValidator.ValidateArgumentNotNull("value", value);
				agent = value;
			}
		}

		/// <summary>
		/// Gets the command code (which is 5).
		/// </summary>
		public override byte CommandCode
		{
			get { return 5; }
		}
	}
}
