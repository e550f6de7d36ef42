using System;

namespace Electron.Library.Windows
{
    /// <summary>
    /// Log hooks of the Windows Electron helpers (UsersElectronSupport); the program points them at
    /// its own log. Unset hooks drop the line.
    /// </summary>
    public static class Logger
    {
        public static Action<string, object[]> LogAction { get; set; }

        public static Action<string, object[]> LogErrorAction { get; set; }

        public static Action<Exception, string, object[]> LogExceptionAction { get; set; }

        internal static void Log(string format, params object[] args) => LogAction?.Invoke(format, args);

        internal static void LogError(string format, params object[] args) => LogErrorAction?.Invoke(format, args);

        internal static void LogError(Exception exception, string format, params object[] args) => LogExceptionAction?.Invoke(exception, format, args);
    }
}
