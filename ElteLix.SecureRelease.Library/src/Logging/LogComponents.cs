/*
 * Gives every part of the library one shared LogComponent for each named area, such as external
 * product calls, the job service connector, LprClient, secure printers and the raw client. Each
 * one is built once in a static field and read through a getter-only property, so every caller
 * logs under the same instance.
 */
using ElteLix.SecureRelease.Contracts.SecureReleaseService;

namespace ElteLix.SecureRelease.Library.Logging
{
    /// <summary>
    /// This class provides well-known logging components used by
    /// the <see cref="LogTracer"/> class and other classes for reporting
    /// log entries.
    /// </summary>
    internal static class LogComponents
    {
        public static LogComponent ExternalProduct
        {
            get { return externalProduct; }
        }

        public static LogComponent JobServiceConnector
        {
            get { return jobServiceConnector; }
        }

        public static LogComponent LprClient
        {
            get { return lprClient; }
        }

        public static LogComponent SecurePrinters
        {
            get { return securePrinters; }
        }

        public static LogComponent RawClient
        {
            get { return rawClient; }
        }

        /// <summary>
        /// These initializers run when the class is first used, and nothing here reassigns the
        /// fields, so each getter returns the same object every time.
        /// </summary>
        private static LogComponent externalProduct = new LogComponent("ExternalProduct");
        private static LogComponent jobServiceConnector = new LogComponent("JobServiceConnector");
        private static LogComponent lprClient = new LogComponent("LprClient");
        private static LogComponent securePrinters = new LogComponent("SecurePrinters");
        private static LogComponent rawClient = new LogComponent("RawClient");
    }
}
