/*
 * Pings a set of assets over SNMP through one message receiver, then resends or retires pending
 * pings until none remain. PingAssets subscribes to responses and starts a long-running resend
 * loop. It then sends the first round and signals its end through an event, which lets the loop
 * stop once the pending set is empty. The pending set is a concurrent dictionary keyed by
 * normalized endpoint, shared by the first-round sender, the resend loop and the response handler.
 * Subclasses build messages, judge responses and handle completed assets, while this class tracks
 * sent and received counts with Interlocked.
 */
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Instrumentation;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Snmp;

namespace ElteLix.AssetManagement.Library.Snmp
{
    internal abstract class SnmpPing : IOperationCancelable, IAssetNotRespondedToPing
    {
        #region instance fields construction IDisposable

        /// <summary>
        /// Each sent packet and each counted response reports a count of 1 here.
        /// </summary>
        protected IInstrumentation pingInstrumentation = new InstrumentationHandler(PingPerformance.Instance);

        protected SnmpPing(IAssetManagementConfiguration assetManagementConfiguration, ISnmpMessageReceiverFactory snmpMessageReceiverFactory)
        {
            // A null configuration falls back to the default, so SnmpConfiguration can be read
            // later without a null check.
            this.assetManagementConfiguration = assetManagementConfiguration ?? Configuration.AssetManagementConfiguration.Default;
            SnmpMessageReceiverFactory = snmpMessageReceiverFactory;
        }

        protected static ISnmpMessage CreateDiscoverMessage()
        {
            // Builds a discovery request with two fresh message ids and a maximum size of 65507,
            // the largest UDP payload over IPv4.
            return new Discovery(Messenger.GetNextMessageId(), Messenger.GetNextMessageId(), 65507).GetRequestMessage();
        }

        protected IEnumerable<ISnmpProtocolConfiguration> V1Configurations { get; set; }

        public ISnmpMessageReceiverFactory SnmpMessageReceiverFactory { get; protected set; }

        #endregion instance fields construction IDisposable

        #region Public Methods

        protected void PingAssets(IAssetProvider assetProvider)
        {
            // A fresh dictionary on each call, so pending requests from an earlier run are not
            // carried into this one.
            snmpPingRequests = new ConcurrentDictionary<IPEndPoint, ISnmpPingMessage>();
            // use udp protocol
            using (ISnmpMessageReceiver snmpMessageReceiver = SnmpMessageReceiverFactory.CreateMessageReceiver())
            {
                using (ManualResetEventSlim firstRoundSent = new ManualResetEventSlim(false))
                {
                    // Subscribed before anything is sent, so a reply that arrives right after the
                    // first send still finds a handler.
                    snmpMessageReceiver.ProcessResponse += snmpMessageReceiver_ProcessResponse;

                    // The resend loop runs during the first round, so timed-out pings are retried
                    // while later assets are still being sent. LongRunning fits a loop that blocks
                    // for its whole life.
                    Task resendTask = Task.Factory.StartNew(() =>
                    {
                        ResendPings(snmpMessageReceiver, firstRoundSent);
                    }, TaskCreationOptions.LongRunning);

                    try
                    {
                        SendPingsFirstRound(assetProvider, snmpMessageReceiver);
                        Logger.LogVerbose("[SnmpPing] (PingAssets) First round of ping messages sent");
                    }
                    finally
                    {
                        // Set in finally so the resend loop can still exit if the first round
                        // throws; otherwise its condition would stay true and the Wait below would
                        // block until cancellation.
                        firstRoundSent.Set();
                    }

                    // Returns once every pending request is answered, retired or cancelled; the
                    // receiver is disposed only after that.
                    resendTask.Wait();

                    Logger.LogVerbose("[SnmpPing] (PingAssets) Done.");
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void SendPingsFirstRound(IAssetProvider assetProvider, ISnmpMessageReceiver snmpMessageReceiver)
        {
            foreach (IAsset asset in assetProvider)
            {
                // On cancellation the remaining assets are not pinged and get no
                // OnSinglePingCompleted call from here.
                if (CancellationToken.IsCancellationRequested)
                    return;
                
                ISnmpPingMessage pingMessage = CreateSnmpPingMessage(asset);
                // A null message means the subclass will not ping this asset, so it is completed
                // at once.
                if (pingMessage == null)
                {
                    this.OnSinglePingCompleted(asset);
                }
                else
                {
                    // The entry is added before Send so a fast response already finds it. When the
                    // endpoint is already pending, the second asset is completed without being
                    // pinged.
                    if(snmpPingRequests.TryAdd(NormalizeIPEndPoint(pingMessage.AssetAddress.EndPoint), pingMessage))
                    {
                        snmpMessageReceiver.Send(pingMessage.Message, pingMessage.AssetAddress.EndPoint, pingMessage.ConfigurationName);
                        IncrementRequestsSent();
                        // Paces the first round by PingRequestDelay milliseconds per sent message.
                        Thread.Sleep(assetManagementConfiguration.SnmpConfiguration.PingRequestDelay);
                    }
                    else
                    {
                        this.OnSinglePingCompleted(asset);
                        Logger.LogError("[SnmpPing] (PingAssets) Duplicate endpoint '{0}', skip sending ping message ...", pingMessage.AssetAddress.EndPoint);
                    }
                }
            }
        }

        private void ResendPings(ISnmpMessageReceiver snmpMessageReceiver, ManualResetEventSlim firstRoundSent)
        {
            int totalProcessedCount = 0;
            int totalResendMessagesCount = 0;
            int totalRemoveCount = 0;

            // Polls at five times the send delay, e.g. a delay of 20 ms gives a 100 ms poll.
            int queryWaitTimeInMilliseconds = assetManagementConfiguration.SnmpConfiguration.PingRequestDelay * 5;
            while (!firstRoundSent.IsSet || snmpPingRequests.Count > 0)
            {
                // WaitOne returns true when cancellation is signalled; the loop then ends and
                // entries still pending are left without a not-responded event.
                if (CancellationToken.WaitHandle.WaitOne(queryWaitTimeInMilliseconds))
                {
                    break;
                }
                // Subtracting TickCount keeps the test correct across the tick counter's
                // wraparound: ResendAt 1000 and TickCount 1500 give -500, so the entry is due.
                // Copying to a list lets the dictionary change during the pass.
                List<KeyValuePair<IPEndPoint, ISnmpPingMessage>> snmpPingRequestList =
                    snmpPingRequests.Where(dr => dr.Value.ResendAt - Environment.TickCount < 0).ToList();

                int perBatchResendMessagesCount = 0;
                int perBatchRemoveCount = 0;
                totalProcessedCount += snmpPingRequestList.Count;
                snmpPingRequestList.ForEach(snmpPingRequest =>
                {
                    IAsset asset = snmpPingRequest.Value.Asset;
                    // The previous message is passed back so the subclass can continue its retry
                    // sequence; null means no retry is left.
                    ISnmpPingMessage pingMessage = CreateSnmpPingMessage(asset, snmpPingRequest.Value);
                    if (pingMessage != null)
                    {
                        // Replacing the entry makes the next ResendAt come from the new message.
                        snmpPingRequests[NormalizeIPEndPoint(pingMessage.AssetAddress.EndPoint)] = pingMessage;
                        snmpMessageReceiver.Send(pingMessage.Message, pingMessage.AssetAddress.EndPoint, pingMessage.ConfigurationName);
                        IncrementRequestsSent();
                        ++perBatchResendMessagesCount;
                        ++totalResendMessagesCount;
                    }
                    else
                    {
                        // assume it's the last retry
                        if (snmpPingRequests.TryRemove(snmpPingRequest.Key, out pingMessage))
                        {
                            // Reached only when this loop removed the entry, so a request the
                            // response handler removed at the same time is not reported here.
                            this.AssetNotRespondedToPing.TryInvoke(this, new AssetDataEventArgs { Asset = asset });
                            this.OnSinglePingCompleted(asset);
                            ++perBatchRemoveCount;
                            ++totalRemoveCount;
                        }
                    }
                });

                Logger.LogVerbose("[SnmpPing] (ResendPings) Retry processed {0} ping messages({1} resent, {2} retired).", snmpPingRequestList.Count, perBatchResendMessagesCount, perBatchRemoveCount);
            }

            Logger.LogVerbose("[SnmpPing] (ResendPings) Retry processed {0} ping messages({1} resent, {2} retired) in total.", totalProcessedCount, totalResendMessagesCount, totalRemoveCount);
        }

        #endregion Private Methods

        /// <summary>
        /// Returns true when the exchange is finished and the pending entry should be removed.
        /// </summary>
        protected abstract bool RespondedToPing(ISnmpPingMessage lastMessage, ISnmpMessage response, string protocolConfigurationName);
        /// <summary>
        /// Called for undecodable or error responses; returning true removes the pending entry.
        /// </summary>
        protected abstract bool RespondedToPingWithError(ISnmpPingMessage lastMessage, ISnmpMessage response);
        /// <summary>
        /// lastMessage is null for the first round; returning null means no message should be sent
        /// for this asset.
        /// </summary>
        protected internal abstract ISnmpPingMessage CreateSnmpPingMessage(IAsset assetAddress, ISnmpPingMessage lastMessage = null);
        /// <summary>
        /// This class calls it when an asset gets no message, has a duplicate endpoint or runs out
        /// of retries.
        /// </summary>
        protected abstract void OnSinglePingCompleted(IAsset asset);

        #region instance fields construction IDisposable

        protected virtual void Reset()
        {
            // Both counters are zeroed atomically because the send path and the response handler
            // update them with Interlocked.
            Interlocked.Exchange(ref requestsSent, 0);
            Interlocked.Exchange(ref responsesReceived, 0);
        }

        /// <summary>
        /// Keys are always passed through NormalizeIPEndPoint, so lookups from sending and
        /// receiving agree.
        /// </summary>
        protected ConcurrentDictionary<System.Net.IPEndPoint, ISnmpPingMessage> snmpPingRequests;
        protected long requestsSent;
        protected long responsesReceived;
        protected IAssetManagementConfiguration assetManagementConfiguration;

        protected ISnmpProtocolConfigurations SnmpProtocolConfigurations;

        protected bool hasV3Configuration;

        #endregion instance fields construction IDisposable

        #region Private Methods

        private void IncrementRequestsSent()
        {
            this.pingInstrumentation.Report("Packets sent", 1);
            Interlocked.Increment(ref requestsSent);
        }

        private void IncrementResponsesReceived()
        {
            this.pingInstrumentation.Report("Devices responded", 1);
            Interlocked.Increment(ref responsesReceived);
        }

        private static IPEndPoint NormalizeIPEndPoint(IPEndPoint endPoint)
        {
            // Drops a nonzero IPv6 scope id: fe80::1%3 on port 161 becomes fe80::1 on port 161,
            // because the byte-array constructor leaves the scope at 0. Other endpoints, and null,
            // are returned unchanged.
            if (endPoint != null && endPoint.AddressFamily == AddressFamily.InterNetworkV6 && endPoint.Address.ScopeId != 0)
            {
                return new IPEndPoint(new IPAddress(endPoint.Address.GetAddressBytes()), endPoint.Port);
            }

            return endPoint;
        }

        #region snmpMessageReceiver_ProcessResponse

        protected void snmpMessageReceiver_ProcessResponse(object sender, SnmpMessageReceiverEventArgs e)
        {
            // Logs whether the reply is a report message before any lookup, so replies from
            // unknown endpoints are logged too.
            Logger.LogVerbose("[SnmpPing.snmpMessageReceiver_ProcessResponse] e.response Is Report Message'{0}'", e.Response is ReportMessage);
            ISnmpPingMessage lastMessage;
            // Replies from endpoints with no pending request are ignored and not counted.
            if (snmpPingRequests.TryGetValue(NormalizeIPEndPoint(e.EndPoint), out lastMessage))
            {
                // Counted for any reply from a pending endpoint, error replies included.
                this.IncrementResponsesReceived();
                bool removePair = false;
                bool maybeDecodingError = e.Response is MalformedMessage;
                // The malformed check comes first, so Pdu() is never called on a MalformedMessage.
                if (!maybeDecodingError && e.Response.Pdu().ErrorStatus.ToErrorCode() == ErrorCode.NoError)
                {
                    if (e.Response is ReportMessage)
                    {
                        // A report message is stored as discovery data and the entry stays
                        // pending, so its retry sequence continues.
                        lastMessage.DiscoveryData = e.Response as ReportMessage;
                    }
                    else
                    {
                        removePair = RespondedToPing(lastMessage, e.Response, e.ProtocolConfigurationName);
                    }
                }
                else
                {
                    if (maybeDecodingError)
                    {
                        Logger.Log("[SnmpPing] (snmpMessageReceiver_ProcessResponse) The response from Host {0} could not be decoded.", e.EndPoint);
                    }
                    else
                    {
                        Logger.Log("[SnmpPing] (snmpMessageReceiver_ProcessResponse) Host {0} responded with error state [{1}]", e.EndPoint, e.Response.Pdu().ErrorStatus.ToErrorCode());
                    }

                    removePair = RespondedToPingWithError(lastMessage, e.Response);
                }

                if (removePair)
                {
                    ISnmpPingMessage val;
                    // Removes by the same normalized key used for the lookup.
                    snmpPingRequests.TryRemove(NormalizeIPEndPoint(e.EndPoint), out val);
                }
            }
        }

        #endregion snmpMessageReceiver_ProcessResponse

        #endregion Private Methods

        #region Interface Implementation

        #region IOperationCancelable Members

        public CancellationTokenSource CancellationTokenSource { get; set; }

        protected CancellationToken CancellationToken
        {
            get
            {
                // Without a source the token is CancellationToken.None, which never signals, so
                // the loops end only when the work is done.
                return CancellationTokenSource == null ? CancellationToken.None : CancellationTokenSource.Token;
            }
        }

        #endregion IOperationCancelable Members


        public event EventHandler<AssetDataEventArgs> AssetNotRespondedToPing;

        #endregion Interface Implementation
    }
}
