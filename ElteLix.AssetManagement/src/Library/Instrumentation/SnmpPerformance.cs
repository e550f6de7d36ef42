/*
 * Defines the device-collection performance counter set and maps reported collection events onto
 * it. Report takes an event-source name: byte counts go to both a per-second rate counter and a
 * running total, retries and timeouts go to their totals, "Started" resets the four totals for an
 * instance, and "Finished" does nothing. Four of the counter names also serve as event-source
 * names. CreateCounters supplies the six counter definitions, and GetPerformanceSummary formats
 * the totals for one instance as text.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace ElteLix.AssetManagement.Library.Instrumentation
{
    public class SnmpPerformance : PerformanceCounterPublisher
    {
        public const string Name =
            "ElteLix Device Collection";

        public const string Help =
            "The ElteLix Device Collection counter set consists of counters that measure aspects of network collection activity.";

        public const string BytesSentRate =
            "Bytes sent per second";

        public const string BytesReceivedRate =
            "Bytes received per second";

        public const string BytesSent =
            "Bytes sent";

        public const string BytesReceived =
            "Bytes received";

        public const string RequestsRetried =
            "Requests retried";

        public const string RequestsTimedOut =
            "Requests timed out";

        /// <summary>
        /// The only instance, because the constructor is private.
        /// </summary>
        private static SnmpPerformance instance = new SnmpPerformance();

        private SnmpPerformance()
            : base(Name, Help, true)
        {
        }

        public static SnmpPerformance Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// value is the amount to add: Report(BytesSent, 512, "p1") adds 512 to both "Bytes sent
        /// per second" and "Bytes sent" for instance p1.
        /// </summary>
        public override void Report(string eventSource, long value, string instanceName, object extraTag = null)
        {
            switch (eventSource)
            {
                case BytesSent:
                    IncrementCounterBy(BytesSentRate, value, instanceName);
                    IncrementCounterBy(BytesSent, value, instanceName);
                    break;

                case BytesReceived:
                    IncrementCounterBy(BytesReceivedRate, value, instanceName);
                    IncrementCounterBy(BytesReceived, value, instanceName);
                    break;

                case RequestsRetried:
                    IncrementCounterBy(RequestsRetried, value, instanceName);
                    break;

                case RequestsTimedOut:
                    IncrementCounterBy(RequestsTimedOut, value, instanceName);
                    break;

                case "Started":
                    // Sets only the four totals to zero, ignoring the reported value, and leaves
                    // the two rate counters as they are.
                    foreach (var counter in new[] { BytesSent, BytesReceived, RequestsRetried, RequestsTimedOut })
                        SetCounterValue(counter, value: 0, instanceName: instanceName);

                    break;

                case "Finished":
                    break;

                // Any other source name throws, so callers must pass one of the constants above or
                // exactly "Started" or "Finished".
                default:
                    throw new Exception("Invalid Event Source:" + eventSource);
            }
        }

        /// <summary>
        /// Byte totals are shown in units of 1024 bytes, rounded to two places, so 1536 bytes shows
        /// as 1.5K; the invariant culture keeps the decimal point a dot.
        /// </summary>
        protected override string GetPerformanceSummary(string instanceName)
        {
            string summary = string.Format(CultureInfo.InvariantCulture,
                "Device Collection Performance Summary of '{0}' profile:\r\n" +
                "  Bytes sent:         {1}K\r\n" +
                "  Bytes received:     {2}K\r\n" +
                "  Requests retried:   {3}\r\n" +
                "  Requests timed out: {4}\r\n",
    instanceName,
    Math.Round(this[BytesSent, instanceName].RawValue / 1024d, 2),
    Math.Round(this[BytesReceived, instanceName].RawValue / 1024d, 2),
    this[RequestsRetried, instanceName].RawValue,
    this[RequestsTimedOut, instanceName].RawValue
                );

            return summary;
        }

        /// <summary>
        /// RateOfCountsPerSecond32 counters report the increase per second between samples, while
        /// NumberOfItems32 counters report the raw running value; both hold 32-bit values.
        /// </summary>
        protected override CounterCreationData[] CreateCounters()
        {
            return new[] {
                new CounterCreationData(BytesSentRate,
                                        "# of bytes sent per second.",
                                        PerformanceCounterType.RateOfCountsPerSecond32),
                new CounterCreationData(BytesReceivedRate,
                                        "# of bytes received per second.",
                                        PerformanceCounterType.RateOfCountsPerSecond32),
                new CounterCreationData(BytesSent,
                                        "# of bytes sent for the current profile.",
                                        PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(BytesReceived,
                                        "# of bytes received for the current profile.",
                                        PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(RequestsRetried,
                                        "# of requests retried for the current profile.",
                                        PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(RequestsTimedOut,
                                        "# of requests timed out for the current profile.",
                                        PerformanceCounterType.NumberOfItems32)
            };
        }
    }
}
