/*
 * Two singleton counter publishers: one counts devices posted and rejected per source, the other
 * counts calls to the server and failed calls. Each counter's name constant is both the
 * eventSource callers pass to Report and the name registered in CreateCounters, so the two must
 * stay equal.
 */
using System.Diagnostics;
using ElteLix.AssetManagement.Library.Instrumentation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Instrumentation
{
    /// <summary>
    /// Counts the devices the agent posts to the server, per source (task action).
    /// </summary>
    public sealed class DeviceReportingPerformanceCounter : PerformanceCounterPublisher
    {
        public const string DevicesPosted = "Devices posted";
        public const string DevicesRejected = "Devices rejected";

        /// <summary>
        /// Private, so Instance is the only object and every caller updates the same counters.
        /// </summary>
        private DeviceReportingPerformanceCounter()
            : base("ElteLix Device Reporting", "Devices the agent posted to the server.", true)
        {
        }

        public static DeviceReportingPerformanceCounter Instance { get; } = new DeviceReportingPerformanceCounter();

        public override void Report(string eventSource, long value, string instanceName = null, object extraTag = null)
        {
            // Adds value to the counter named eventSource for the given instance and ignores
            // extraTag. A batch of 100 devices raises "Devices posted" by 100 under its source.
            this.IncrementCounterBy(eventSource, value, instanceName, true);
        }

        /// <summary>
        /// NumberOfItems32 holds a raw running count.
        /// </summary>
        protected override CounterCreationData[] CreateCounters()
        {
            return new[]
            {
                new CounterCreationData(DevicesPosted, "# of devices posted to the server.", PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(DevicesRejected, "# of devices that could not be posted.", PerformanceCounterType.NumberOfItems32),
            };
        }
    }

    /// <summary>
    /// Counts the agent's calls to the server.
    /// </summary>
    public sealed class WcfPerformanceCounter : PerformanceCounterPublisher
    {
        public const string Calls = "Server calls";
        public const string Failures = "Failed server calls";

        private WcfPerformanceCounter()
            : base("ElteLix Agent Communication", "Calls from the agent to the server.", false)
        {
        }

        public static WcfPerformanceCounter Instance { get; } = new WcfPerformanceCounter();

        public override void Report(string eventSource, long value, string instanceName = null, object extraTag = null)
        {
            // The instance name and extraTag are dropped, so calls from every source add to one
            // total.
            this.IncrementCounterBy(eventSource, value);
        }

        protected override CounterCreationData[] CreateCounters()
        {
            return new[]
            {
                new CounterCreationData(Calls, "# of calls to the server.", PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(Failures, "# of calls to the server that failed.", PerformanceCounterType.NumberOfItems32),
            };
        }
    }
}
