using System;
using System.Net;
using System.Text.RegularExpressions;

namespace ElteLix.Library
{
	/// <summary>Provides miscellaneous methods used during network operations.</summary>
	public sealed class NetworkOperations
	{
		private NetworkOperations()
		{
		}

		/// <summary>Extracts a dotted IP address (#.#.#.#) from an expression that might contain other text.</summary>
		/// <param name="ipAddress">The expression that might include IP data.</param>
		/// <returns>The dotted IP address, or null if none could be found.</returns>
		public static String DottedIPAddressFromString(String ipAddress)
		{
			Regex dottedIPRegex = new Regex(@"(?<!\d)(25[0-5]|2[0-4]\d|[0-1]?\d?\d)(\.(25[0-5]|2[0-4]\d|[0-1]?\d?\d)){3}(?!\d)");
			Match mtch = dottedIPRegex.Match(ipAddress);
			if (mtch.Success == false)
				return null;

			return mtch.Value;
		}

		/// <summary>Determines whether the specified value (a string) is a valid Internet Protocol address.</summary>
		/// <param name="ipAddress">The address to test.</param>
		/// <returns>True if the specified value is valid IPv6 or IPv4 address; otherwise, False.</returns>
		public static Boolean IsValidIPAddress(String ipAddress)
		{
			IPAddress ipAddr;
			return(IPAddress.TryParse(ipAddress, out ipAddr));
		}
	}
}
