/*
 * Runs external command-line programs and reports their exit code, output and failures, and reads
 * the macOS product name and version. ExecuteCmd starts every command here, and
 * GetOSPlatformString uses it to call sw_vers.
 */
using System;
using System.Diagnostics;

namespace ElteLix.PrintAgent
{
    public static class MacHelper
    {
        /// <summary>
        /// Cached after the first call, including the fallback text.
        /// </summary>
        private static string osPlatformString;

        public static string GetOSPlatformString()
        {
            if (osPlatformString == null)
            {
                try
                {
                    // ExecuteCmd throws on a nonzero exit by default, so a failing sw_vers also
                    // takes the fallback below.
                    var name = ExecuteCmd("sw_vers", "-productName").StdOut.Trim();
                    var version = ExecuteCmd("sw_vers", "-productVersion").StdOut.Trim();
                    osPlatformString = $"{name} {version}";
                }
                catch
                {
                    osPlatformString = Environment.OSVersion.VersionString.Replace("Unix", "macOS");
                }
            }
            return osPlatformString;
        }

        public static bool IsMacElCapitanOrHigher()
        {
            // True for 10.11 and every later version, including 11 and above, since Version
            // compares the major part first.
            return Environment.OSVersion.Version >= new Version(10, 11);
        }

        public static bool IsMacYosemite()
        {
            var v = Environment.OSVersion.Version;
            return v.Major == 10 && v.Minor == 10;
        }

        public class ExecuteCmdResult
        {
            public ExecuteCmdResult(bool timedOut, int exitCode, string stdOut, string stdErr, Exception exception)
            {
                this.TimedOut = timedOut;
                this.ExitCode = exitCode;
                this.StdOut = stdOut;
                this.StdErr = stdErr;
                this.Exception = exception;
            }

            /// <summary>
            /// True only when the process exited within the timeout, with no exception and exit
            /// code 0.
            /// </summary>
            public bool Succeeded => !TimedOut && Exception == null && ExitCode == 0;
            public bool TimedOut { get; }
            public int ExitCode { get; }
            public string StdOut { get; }
            public string StdErr { get; }
            public Exception Exception { get; }

            /// <summary>
            /// Checks in order: a captured exception is rethrown, then a timeout, then a nonzero
            /// exit; for example, exit code 2 throws InvalidOperationException carrying the
            /// captured standard error.
            /// </summary>
            public void CheckExitCode()
            {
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

        public static ExecuteCmdResult ExecuteCmd(string exe, string arguments, int timeoutMs = -1, bool dontThrow = false, bool waitForExit = true)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = exe;
            psi.UseShellExecute = false;
            psi.Arguments = arguments;
            // LANG=C keeps tool output untranslated, so callers can parse fixed English text.
            psi.EnvironmentVariables["LANG"] = "C";
            psi.EnvironmentVariables["SOFTWARE"] = "";
            // Output is only redirected when waiting; a call that doesn't wait leaves the child on
            // the parent's streams.
            psi.RedirectStandardOutput = waitForExit;
            psi.RedirectStandardError = waitForExit;
            psi.CreateNoWindow = true;

            var timedOut = false;
            var exitCode = -1;
            Exception exception = null;
            string stdOutResult = null;
            string stdErrResult = null;

            try
            {
                using (var p = Process.Start(psi))
                {
                    if (!waitForExit)
                        return new ExecuteCmdResult(false, 0, null, null, null);

                    // Both streams are drained asynchronously before waiting, so a child that
                    // fills one pipe can't block waiting for it to be read.
                    var stdOutTask = p.StandardOutput.ReadToEndAsync();
                    var stdErrTask = p.StandardError.ReadToEndAsync();

                    // A timeoutMs of -1 waits with no limit.
                    if (p.WaitForExit(timeoutMs))
                    {
                        exitCode = p.ExitCode;
                        stdOutResult = stdOutTask.Result;
                        stdErrResult = stdErrTask.Result;
                    }
                    else
                    {
                        timedOut = true;
                        // On timeout the process is killed, ExitCode stays -1 and no output is
                        // kept.
                        p.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                // Start and kill failures are kept in the result rather than thrown here.
                exception = ex;
            }

            var result = new ExecuteCmdResult(timedOut, exitCode, stdOutResult, stdErrResult, exception);

            if (!dontThrow)
                result.CheckExitCode();

            return result;
        }
    }
}
