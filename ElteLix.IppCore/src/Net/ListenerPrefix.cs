using System;

namespace ElteLix.IppCore.Net
{
	/// <summary>
	/// One listener prefix split into its parts, e.g. "https://+:8443/ipp/" gives Secure=true,
	/// Host="+", Port=8443 and Path="/ipp/". The host may be a name, an address, "*" or "+".
	/// </summary>
	sealed class ListenerPrefix
	{
		public ListenerPrefix(string prefix)
		{
			CheckUri(prefix);
			Secure = prefix.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
			int start = prefix.IndexOf("://", StringComparison.Ordinal) + 3;
			int slash = prefix.IndexOf('/', start);
			string hostPort = prefix.Substring(start, slash - start);
			int colon = hostPort.LastIndexOf(':');
			// A colon inside "[...]" belongs to an IPv6 address, not to the port.
			if (colon > 0 && hostPort.IndexOf(']', colon) < 0) {
				Host = hostPort.Substring(0, colon);
				Port = int.Parse(hostPort.Substring(colon + 1));
			} else {
				Host = hostPort;
				Port = Secure ? 443 : 80;
			}
			Path = prefix.Substring(slash);
		}

		public string Host { get; }
		public int Port { get; }
		public string Path { get; }
		public bool Secure { get; }

		/// <summary>
		/// Throws when the prefix is not "http(s)://host[:port]/path/" with a port in 1..65535.
		/// </summary>
		public static void CheckUri(string uri)
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			bool secure = uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
			if (!secure && !uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Only 'http' and 'https' schemes are supported.", nameof(uri));
			int start = secure ? 8 : 7;
			int slash = uri.IndexOf('/', start);
			if (slash == start || slash < 0)
				throw new ArgumentException("No host specified.", nameof(uri));
			if (uri[uri.Length - 1] != '/')
				throw new ArgumentException("The prefix must end with '/'.", nameof(uri));
			string hostPort = uri.Substring(start, slash - start);
			int colon = hostPort.LastIndexOf(':');
			if (colon > 0 && hostPort.IndexOf(']', colon) < 0) {
				int port;
				if (colon == 0 || !int.TryParse(hostPort.Substring(colon + 1), out port) || port < 1 || port > 65535)
					throw new ArgumentException("Invalid port.", nameof(uri));
			}
		}
	}
}
