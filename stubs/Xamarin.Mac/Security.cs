// Stand-in for Xamarin.Mac's Security.Authorization (not served): the host's privilege elevation, which does not
// exist here. ExecuteWithPrivileges refuses (errAuthorizationDenied) and starts nothing.
using System;

namespace Security
{
	[Flags]
	public enum AuthorizationFlags
	{
		Defaults = 0,
		InteractionAllowed = 1,
		ExtendRights = 2,
	}

	public class Authorization : IDisposable
	{
		public const int ErrAuthorizationDenied = -60005;

		public static Authorization Create(AuthorizationFlags flags)
		{
			return new Authorization();
		}

		public int ExecuteWithPrivileges(string pathToTool, AuthorizationFlags flags, string[] args)
		{
			Console.Error.WriteLine("[Authorization] no privilege elevation on this host: " + pathToTool + " not started");
			return ErrAuthorizationDenied;
		}

		public void Dispose()
		{
		}
	}
}
