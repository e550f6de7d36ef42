using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Instrumentation;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts;
using ElteLix.ManagedPrintServices.Client.Agent.Contracts.DeviceInformation;

namespace ElteLix.ManagedPrintServices.Client.Agent.Common.DeviceProcessing
{
    /// <summary>
    /// Posts collected devices to the server in batches of <see cref="BatchSize"/>. A batch that
    /// cannot be delivered is returned for a later resend; errors the server reports for a
    /// delivered batch are only collected.
    /// </summary>
    public sealed class DeviceBatchPoster
    {
        public const int DefaultBatchSize = 100;

        private readonly string source;
        private readonly string agentGuid;
        private readonly ChannelManager<IMetersAndAlertsService> channelManager;
        private int batchSize = DefaultBatchSize;

        public DeviceBatchPoster(string source, string agentGuid, ChannelManager<IMetersAndAlertsService> channelManager)
        {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.agentGuid = agentGuid;
            this.channelManager = channelManager ?? throw new ArgumentNullException(nameof(channelManager));
        }

        /// <summary>
        /// Devices per request; zero or less means <see cref="DefaultBatchSize"/>.
        /// </summary>
        public int BatchSize
        {
            get => this.batchSize;
            set => this.batchSize = value > 0 ? value : DefaultBatchSize;
        }

        /// <summary>
        /// Writes devices that could not be delivered to the diagnostics folder.
        /// </summary>
        public bool DumpRejectedData { get; set; }

        /// <summary>
        /// Posts the devices; returns those that could not be delivered.
        /// </summary>
        public IList<Device> PostDevices(List<Device> devices)
        {
            return this.PostDevices(devices, out _);
        }

        /// <summary>
        /// Posts the devices; returns those that could not be delivered, and lists every error
        /// (delivery failures and errors the server reported).
        /// </summary>
        public IList<Device> PostDevices(List<Device> devices, out List<string> errors)
        {
            errors = new List<string>();
            var rejected = new List<Device>();
            if (devices == null || devices.Count == 0)
            {
                return rejected;
            }

            for (int start = 0; start < devices.Count; start += this.BatchSize)
            {
                var batch = devices.Skip(start).Take(this.BatchSize).ToArray();
                try
                {
                    var channel = this.channelManager.GetChannel();
                    string[] serverErrors = channel.PostDevices(this.agentGuid, this.source, batch);
                    this.channelManager.PoolChannel(channel);

                    errors.AddRange(serverErrors ?? new string[0]);
                    DeviceReportingPerformanceCounter.Instance.Report(DeviceReportingPerformanceCounter.DevicesPosted, batch.Length, this.source);
                    WcfPerformanceCounter.Instance.Report(WcfPerformanceCounter.Calls, 1);
                    Logger.Log("[DeviceBatchPoster] [{0}] Posted {1} device(s) to '{2}'.", this.source, batch.Length, this.channelManager.BaseUri);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                    rejected.AddRange(batch);
                    DeviceReportingPerformanceCounter.Instance.Report(DeviceReportingPerformanceCounter.DevicesRejected, batch.Length, this.source);
                    WcfPerformanceCounter.Instance.Report(WcfPerformanceCounter.Failures, 1);
                    Logger.LogError("[DeviceBatchPoster] [{0}] Failed to post {1} device(s) to '{2}'. {3}", this.source, batch.Length, this.channelManager.BaseUri, ex.Message);
                }
            }

            if (rejected.Count > 0 && this.DumpRejectedData)
            {
                Utility.DumpDevices(rejected, string.Format(CultureInfo.InvariantCulture, "RejectedDevices_{0}_{1}.txt", this.source, Utility.ToTaggedFilename(DateTime.Now)));
            }

            return rejected;
        }
    }
}
