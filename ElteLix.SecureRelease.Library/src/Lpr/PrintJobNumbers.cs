namespace ElteLix.SecureRelease.Library.Lpr
{
	/// <summary>
	/// Manages print job numbers for LPR printers.
	/// </summary>
	/// <remarks>
	/// Job numbers are kept in memory and wrap around after the maximum job number.
	/// </remarks>
	public sealed class PrintJobNumbers
	{
		private PrintJobNumbers()
		{}

		/// <summary>
		/// Resets the next job number to 0.
		/// </summary>
		public void Reset()
		{
			// Both the reset and the read-and-advance take the same lock, so no number is handed
			// out twice between resets.
			lock (jobNumberLock)
			{
				nextJobNumber = 0;
			}
		}

		/// <summary>
		/// Gets the singleton instance.
		/// </summary>
		public static PrintJobNumbers Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Gets the next job number.
		/// </summary>
		public int NextJobNumber
		{
			get
			{
				int result;
				lock (jobNumberLock)
				{
					result = nextJobNumber;
					// Numbers wrap after 999 back to 0, matching the three-digit field in the file
					// names.
					nextJobNumber = (nextJobNumber + 1) % (MaxJobNum + 1);
				}
				return result;
			}
		}

		#region Fields

		private const int MaxJobNum = 999;

		/// <summary>
		/// A single counter for the whole process, so concurrent clients get different numbers.
		/// </summary>
		private static PrintJobNumbers instance = new PrintJobNumbers();
		private int nextJobNumber;
		private object jobNumberLock = new object();

		#endregion Fields
	}
}
