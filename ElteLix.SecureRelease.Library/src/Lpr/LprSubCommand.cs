using System.IO;
using System.Text;

namespace ElteLix.SecureRelease.Library.Lpr
{
	/// <summary>
	/// Implements a single LPR sub-command (internal use only).
	/// </summary>
	internal abstract class LprSubCommand
	{
		#region Constants

		/// <summary>
		/// The command termination character (as opposed to file name termination).
		/// </summary>
		public const char CommandTerminationCharacter = '\n';

		/// <summary>
		/// The queue / file name / job number list separator character.
		/// </summary>
		public const char ListSeparatorCharacter = ' ';

		/// <summary>
		/// Gets the LPR command code.
		/// </summary>
		public abstract byte CommandCode { get; }

		#endregion Constants
	
		/// <summary>
		/// One command line on the wire: a command-code byte, the parameters, then '\n'.
		/// </summary>
		protected LprSubCommand()
		{
		}

		/// <summary>
		/// Writes the data to the stream.
		/// </summary>
		/// <param name="dataStream">The stream.</param>
		public virtual void WriteData(Stream dataStream)
		{
			// ASCII encoding writes one byte per character, so the command code goes out as a
			// single byte. The writer is flushed before it is disposed.
			using (var writer = new StreamWriter(dataStream, Encoding.ASCII))
			{
				writer.Write((char)CommandCode);
				// Subclasses add their parameters here, between the code and the terminator.
				Write(writer);
				writer.Write(CommandTerminationCharacter);
				writer.Flush();
			}
		}

		/// <summary>
		/// Writes the specific command bytes to the stream.
		/// </summary>
		/// <remarks>
		/// Each LPR command writes its own parameters here; the command line is then terminated with a '\n' character.
		/// </remarks>
		/// <param name="writer">The writer.</param>
		protected virtual void Write(StreamWriter writer)
		{
		}
	}
}
