using System;
using System.Threading;

namespace ElteLix.IppCore {
	/// <summary>
	/// Utility functions
	/// </summary>
	public static class IppUtilities {
		private static int _runningNumber;

		/// <summary>
		/// ipp:// == http://...:631/
		/// ipps:// == https://...:631/
		/// </summary>
		/// <param name="uri">input uri</param>
		/// <returns>The normalized url</returns>
		public static string NormalizeIppUri(string uri) {
			var builder = new UriBuilder(uri);
			// normalize scheme name and provide port numbers
			if (string.Compare(builder.Scheme, "ipps", StringComparison.OrdinalIgnoreCase) == 0) {
				if (builder.Port == -1)
					builder.Port = 631;
				builder.Scheme = "https";
			} else if (string.Compare(builder.Scheme, "ipp", StringComparison.OrdinalIgnoreCase) == 0) {
				if (builder.Port == -1)
					builder.Port = 631;
				builder.Scheme = "http";
			}
			return builder.ToString();
		}

		/// <summary>
		/// Thread-safety running number
		/// </summary>
		/// <returns></returns>
		public static int GetNextRunningNumber() {
			// some code in the world compares IDs > 0
			var result = Interlocked.Increment(ref _runningNumber);
			// After int.MaxValue the increment wraps negative; the counter is reset to 0 once and
			// the method retries so it always returns a positive number.
			if (result < 1) {
				// value wrapped around and we hit 0
				Interlocked.CompareExchange(ref _runningNumber, 0, result);
				return GetNextRunningNumber();
			}

			return result;
		}
	}
}
