using System;
using System.Diagnostics;

using Foundation;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public static class MacHelper
    {
        private static string osPlatformString = null;

        /// <summary>
        /// Returns string like "OS X 10.12.3"
        /// </summary>
        public static string GetOSPlatformString()
        {
            // Computed once per process and cached; concurrent first calls may each compute it,
            // with the same result.
            if (osPlatformString == null)
            {
                try
                {
                    using (var plist = NSDictionary.FromFile("/System/Library/CoreServices/SystemVersion.plist"))
                    {
                        // Combines ProductName and ProductVersion from the system plist, e.g. "Mac
                        // OS X" and "10.12.3".
                        var productName = plist.ObjectForKey((NSString)"ProductName") as NSString;
                        var productVersion = plist.ObjectForKey((NSString)"ProductVersion") as NSString;
                        osPlatformString = (string)productName + " " + (string)productVersion;

                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"[MacHelper.GetOSPlatformString] Failed: {e}");
                    // Falls back to the runtime's OS string if the plist cannot be read or parsed.
                    osPlatformString = Environment.OSVersion.VersionString;
                }
            }
            return osPlatformString;
        }

        public static bool IsMacElCapitanOrHigher()
        {
            // Compares the Darwin kernel version reported by the runtime, not the marketing
            // version; kernel 15 corresponds to OS X 10.11.
            return Environment.OSVersion.Version >= new Version(15, 0);
        }

        /// <summary>
        /// Is Yosemite 10.10.xx
        /// </summary>
        /// <returns></returns>
        public static bool IsMacYosemite()
        {
            // Darwin kernel major 14 corresponds to OS X 10.10.
            return Environment.OSVersion.Version.Major == 14;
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

            /// <summary>
            /// Success requires all three: no timeout, no exception and exit code 0.
            /// </summary>
            public bool Succeeded { get { return !TimedOut && Exception == null && ExitCode == 0; } }
            public bool TimedOut { get; }
            public int ExitCode { get; }
            public string StdOut { get; }
            public string StdErr { get; }
            public Exception Exception { get; }

            /// <summary>
            /// Throw an exception if process got exception, or timed out, or did not return 0 exit code.
            /// </summary>
            public void CheckExitCode()
            {
                // Checked in order: a start or wait exception first, then timeout, then a nonzero
                // exit code.
                if (Exception != null)
                    throw Exception;

                if (TimedOut)
                    throw new TimeoutException();

                if (ExitCode != 0)
                    throw new InvalidOperationException($"Process failed. ExitCode:{ExitCode} StdErr:{StdErr}");
            }

            public override string ToString()
            {
                return $"ExecuteCmdResult - TimedOut={TimedOut}, ExitCode={ExitCode}, Exception={Exception?.Message}";
            }
        }

        /// <summary>
        /// Execute a system command line.
        /// </summary>
        /// <param name="exe">Program path</param>
        /// <param name="arguments">Program arguments</param>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        /// <param name="dontThrow">By default, if the program returns nonzero exit code or timed out, an exception is thrown</param>
        /// <param name="waitForExit">Call will block until the program finishes</param>
        /// <returns></returns>
        public static ExecuteCmdResult ExecuteCmd(string exe, string arguments, int timeoutMs = -1, bool dontThrow = false,
            bool waitForExit = true)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                Arguments = arguments,
                EnvironmentVariables =
                {
                    ["LANG"] = "C", //This may help prevent command failed with error like "'charmap' codec can't encode character '\u25cf' in position 176"
                    ["SOFTWARE"] = "",
                },
                RedirectStandardOutput = waitForExit,
                RedirectStandardError = waitForExit,
                CreateNoWindow = true,
            };

            var timedOut = false;
            var exitCode = -1;
            Exception exception = null;
            string stdOut = null;
            string stdErr = null;

            try
            {
                using (var process = Process.Start(psi))
                {
                    if (!waitForExit)
                    {
                        // Returns a success result straight away without waiting for the process
                        // or seeing its exit code.
                        return new ExecuteCmdResult(false, 0, null, null, null);
                    }

                    var stdOutTask = process.StandardOutput.ReadToEndAsync();
                    var stdErrTask = process.StandardError.ReadToEndAsync();

                    // A timeoutMs of -1 waits indefinitely; on timeout the process is killed and
                    // its output is not read.
                    if (!process.WaitForExit(timeoutMs))
                    {
                        timedOut = true;
                        process.Kill();
                    }
                    else
                    {
                        exitCode = process.ExitCode;
                        // Streams are drained while the process runs, so a large output cannot
                        // fill the pipe buffer and block the child.
                        stdOut = stdOutTask.Result;
                        stdErr = stdErrTask.Result;
                    }
                }
            }
            catch (Exception exc)
            {
                exception = exc;
            }

            // With dontThrow false, any failure surfaces as an exception; otherwise the caller
            // must check Succeeded.
            var result = new ExecuteCmdResult(timedOut, exitCode, stdOut, stdErr, exception);
            if (!dontThrow)
            {
                result.CheckExitCode();
            }

            return result;
        }
    }
}
