/*
 * Sets up process logging: default file logging into the Logs folder under the application-data
 * path, plus a console logger in DEBUG builds only. InitLogging keeps the file logger in
 * GlobalLogger and returns it to be disposed; ShutdownLogging removes and disposes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Unix.Native;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
	public static class LoggingHelper
	{
		public static ILogger GlobalLogger { get; private set; }

		public static IDisposable InitLogging(string sourceName)
		{
			string logPath = Path.Combine(KeyValueStorage.ApplicationDataPath, "Logs");
			Logger.InitializeDefaultLogging(sourceName, logPath);
			// Null if the default setup registers no FileLogger, which Main handles with
			// sink?.Dispose().
			var fileLogger = Logger.GetLoggers().OfType<FileLogger>().FirstOrDefault();
			GlobalLogger = fileLogger;
			DebugAddConsoleLogger();
			return fileLogger;
		}

		// Logs to stdout.
		class ConsoleLogger : FormattedLogger
		{
			protected override void Log(MessageType messageType, string message)
			{
				Console.WriteLine(message);
			}
		}

		/// <summary>
		/// The Conditional attribute removes every call to this method from non-DEBUG builds.
		/// </summary>
		[Conditional("DEBUG")]
		private static void DebugAddConsoleLogger()
		{
			Logger.AddLogger(new ConsoleLogger());
		}

		public static void ShutdownLogging()
		{
			var logger = GlobalLogger;
			if (logger != null)
			{
				Logger.RemoveLogger(logger);
				(logger as IDisposable)?.Dispose();
			}
		}
	}
}
