/*
 * Provides macOS helpers: a cached OS description read from the system version plist, version
 * checks on Environment.OSVersion, and a process runner. ExecuteCmd runs a child without a shell
 * and can wait for it with a timeout. It packs the timeout, exit code, output and any start
 * exception into an ExecuteCmdResult, judged through Succeeded or CheckExitCode, and throws only
 * when dontThrow is false.
 */
using System;
using System.Diagnostics;
using Foundation;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
	public static class MacHelper
	{
		private static string osPlatformString;

		public static string GetOSPlatformString()
		{
			// Computed once per process and reused. If the plist is missing, FromFile returns
			// null, the lookup throws, and the catch falls back to the runtime's OS version
			// string.
			if (osPlatformString == null)
			{
				try
				{
					using (var plist = NSDictionary.FromFile("/System/Library/CoreServices/SystemVersion.plist"))
					{
						var productName = plist.ObjectForKey((NSString)"ProductName") as NSString;
						var productVersion = plist.ObjectForKey((NSString)"ProductVersion") as NSString;
						osPlatformString = (string)productName + " " + (string)productVersion;
					}
				}
				catch (Exception e)
				{
					Logger.LogWarning($"[MacHelper.GetOSPlatformString] Failed: {e}");
					osPlatformString = Environment.OSVersion.VersionString;
				}
			}

			return osPlatformString;
		}

		public static bool IsMacElCapitanOrHigher()
		{
			// Compares the full version, so anything at or above 15.0 passes, while IsMacYosemite
			// matches major version 14 only.
			return Environment.OSVersion.Version >= new Version(15, 0);
		}

		public static bool IsMacYosemite()
		{
			return Environment.OSVersion.Version.Major == 14;
		}

		/// <summary>
		/// Output is read while the child runs, so a child filling the pipe buffer does not block.
		/// </summary>
		public static ExecuteCmdResult ExecuteCmd(string exe, string arguments, int timeoutMs = -1, bool dontThrow = false, bool waitForExit = true)
		{
			var startInfo = new ProcessStartInfo
			{
				FileName = exe,
				UseShellExecute = false,
				Arguments = arguments,
			};
			// The C locale keeps tool output in a fixed, non-localized form.
			startInfo.EnvironmentVariables["LANG"] = "C";
			startInfo.EnvironmentVariables["SOFTWARE"] = "";
			// Streams are redirected only when waiting; a child that is not waited on keeps the
			// parent's streams.
			startInfo.RedirectStandardOutput = waitForExit;
			startInfo.RedirectStandardError = waitForExit;
			startInfo.CreateNoWindow = true;

			bool timedOut = false;
			int exitCode = -1;
			Exception exception = null;
			string stdOut = null;
			string stdErr = null;
			try
			{
				using (var process = Process.Start(startInfo))
				{
					if (!waitForExit)
					{
						// Returned without waiting: TimedOut is false, ExitCode is 0 and there is
						// no exception, so Succeeded is true although the child's outcome is
						// unknown.
						return new ExecuteCmdResult(false, 0, null, null, null);
					}

					var stdOutTask = process.StandardOutput.ReadToEndAsync();
					var stdErrTask = process.StandardError.ReadToEndAsync();

					// A negative timeoutMs, such as the default -1, waits without limit. On
					// timeout the child is killed and the result keeps ExitCode -1 and null
					// output.
					if (!process.WaitForExit(timeoutMs))
					{
						timedOut = true;
						process.Kill();
					}
					else
					{
						exitCode = process.ExitCode;
						stdOut = stdOutTask.Result;
						stdErr = stdErrTask.Result;
					}
				}
			}
			catch (Exception e)
			{
				// Start failures, such as a missing executable, are captured here and rethrown by
				// CheckExitCode unless dontThrow is set.
				exception = e;
			}

			var result = new ExecuteCmdResult(timedOut, exitCode, stdOut, stdErr, exception);
			if (!dontThrow)
			{
				result.CheckExitCode();
			}

			return result;
		}

		public class ExecuteCmdResult
		{
			public ExecuteCmdResult(bool timedOut, int exitCode, string stdOut, string stdErr, Exception exception)
			{
				TimedOut = timedOut;
				ExitCode = exitCode;
				StdOut = stdOut;
				StdErr = stdErr;
				Exception = exception;
			}

			public bool Succeeded => !TimedOut && Exception == null && ExitCode == 0;
			public bool TimedOut { get; }
			public int ExitCode { get; }
			public string StdOut { get; }
			public string StdErr { get; }

			/// <summary>
			/// Exception type: FileNotFoundException, Win32Exception
			/// </summary>
			public Exception Exception { get; }

			/// <summary>
			/// Throws for the first failure found, in this order: captured exception, timeout,
			/// nonzero exit code.
			/// </summary>
			public void CheckExitCode()
			{
				if (Exception != null)
				{
					throw Exception;
				}

				if (TimedOut)
				{
					throw new TimeoutException();
				}

				if (ExitCode != 0)
				{
					throw new InvalidOperationException($"Process failed. ExitCode:{ExitCode} StdErr:{StdErr}");
				}
			}

			/// <summary>
			/// Output streams are left out; callers that need stderr log it themselves.
			/// </summary>
			public override string ToString()
			{
				return $"ExecuteCmdResult - TimedOut={TimedOut}, ExitCode={ExitCode}, Exception={Exception?.Message}";
			}
		}
	}
}
