/*
 * Publishes device discovery progress as a single-instance counter category through one shared
 * instance. Callers report named events. The scan range, packets sent and devices responded add to
 * their counters, "Started" resets the counts and the start time, and each accepted event then
 * refreshes the elapsed-seconds counter. The responded count also feeds a fraction counter over
 * the range, which gives the response percentage.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace ElteLix.AssetManagement.Library.Instrumentation
{
    public class PingPerformance : PerformanceCounterPublisher
    {
        /// <summary>
        /// The only instance, since the constructor is private; Publish must still be called on it
        /// before counters update.
        /// </summary>
        private static PingPerformance instance = new PingPerformance();

        public static PingPerformance Instance
        {
            get { return instance; }
        }

        public const string Name = "ElteLix Device Discovery";
        public const string Help = "The ElteLix Device Discovery counter set consists of counters that measure aspects of network scanning activity.";

        public const string DiscoveryRange = "Addresses to scan";
        public const string DiscoveryDuration = "Discovery duration in seconds";
        public const string PacketsSent = "Packets sent";
        public const string DevicesResponed = "Devices responded";
        /// <summary>
        /// Fraction and base pair: the shown value is 100 times responded over range, so 127
        /// responses out of 254 addresses reads as 50.
        /// </summary>
        public const string DiscoveryPercentage = "Percentage of devices responded";
        public const string DiscoveryPercentageBase = "Percentage of devices responded (Base)";

        private int tickCountStarted;
        private int durationInSeconds;

        private PingPerformance()
            : base(Name, Help, false)
        {
        }

        /// <summary>
        /// Rejects any instance name because the category is single-instance, then maps the source
        /// to counter updates; an unknown source throws.
        /// </summary>
        public override void Report(string source, long value, string instanceName = null, object extraTag = null)
        {
            if (!string.IsNullOrEmpty(instanceName))
            {
                throw new InvalidOperationException("Only single instance allowed");
            }

            switch (source)
            {
                case DiscoveryRange:
                    IncrementCounterBy(DiscoveryRange, value);
                    // The range also feeds the percentage base, which supplies the fraction's
                    // denominator.
                    IncrementCounterBy(DiscoveryPercentageBase, value);
                    break;
                case PacketsSent:
                    IncrementCounterBy(PacketsSent, value);
                    break;
                case DevicesResponed:
                    IncrementCounterBy(DevicesResponed, value);
                    IncrementCounterBy(DiscoveryPercentage, value);
                    break;
                case "Started":
                    // Start point for the duration counter. DiscoveryDuration is not zeroed in the
                    // loop; UpdateDiscoveryDuration below computes about zero seconds and writes
                    // it only if the stored value differs.
                    tickCountStarted = Environment.TickCount;
                    foreach (string counterName in new[] { DiscoveryRange, PacketsSent, DevicesResponed, DiscoveryPercentage, DiscoveryPercentageBase })
                    {
                        SetCounterValue(counterName, 0);
                    }
                    break;
                case "Finished":
                    // Finished changes nothing except the duration refresh that follows.
                    break;
                default:
                    throw new Exception("Invalid Event Source:" + source);
            }

            // Runs after every accepted event, so the duration counter advances only when events
            // arrive.
            UpdateDiscoveryDuration(instanceName);
        }

        /// <summary>
        /// The percentage is not included. A counter that could not be opened makes this throw, and
        /// GetSummary turns that into an error string.
        /// </summary>
        protected override string GetPerformanceSummary(string instanceName)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Device Discovery Performance Summary:\r\n" +
                "  Scan range:    {0}\r\n" +
                "  Scan duration: {1} seconds\r\n" +
                "  Packets sent:  {2}\r\n" +
                "  Devices responded: {3}\r\n",
                this[DiscoveryRange, null].RawValue,
                this[DiscoveryDuration, null].RawValue,
                this[PacketsSent, null].RawValue,
                this[DevicesResponed, null].RawValue);
        }

        private void UpdateDiscoveryDuration(string instanceName)
        {
            // Whole seconds since Started; for example, a start tick of 10,000 and a current tick
            // of 13,500 give 3. The stored copy avoids writing the counter when the value has not
            // changed.
            int seconds = Math.Abs(Environment.TickCount - tickCountStarted) / 1000;
            if (seconds != durationInSeconds)
            {
                durationInSeconds = seconds;
                SetCounterValue(DiscoveryDuration, seconds);
            }
        }

        /// <summary>
        /// The RawBase entry must directly follow its RawFraction entry, because Windows pairs a
        /// base counter with the counter defined just before it.
        /// </summary>
        protected override CounterCreationData[] CreateCounters()
        {
            return new[] 
            {
                new CounterCreationData(DiscoveryRange, "# of addresses to scan.",          PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(DiscoveryDuration, "Discovery duration in seconds.",                 PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(PacketsSent, "# of probing packets sent.",                PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(DevicesResponed, "# of devices responded.",              PerformanceCounterType.NumberOfItems32),
                new CounterCreationData(DiscoveryPercentage, "Percentage of devices responded.",            PerformanceCounterType.RawFraction),
                new CounterCreationData(DiscoveryPercentageBase, "Percentage of devices responded (Base).", PerformanceCounterType.RawBase),
            };
        }
    }
}
