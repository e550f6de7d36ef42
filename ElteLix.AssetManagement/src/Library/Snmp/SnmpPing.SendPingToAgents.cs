/*
 * Pings a set of assets over SNMP and tracks each outstanding request until it is answered or
 * retired. SendPingToAgents sends one message per asset through a single receiver and records it
 * in snmpPingRequests, keyed by endpoint. A background task resends or retires overdue entries
 * until the first round is done and the dictionary is empty. Responses arrive through
 * snmpMessageReceiver_ProcessResponse, which hands them to the subclass and removes entries it
 * reports as complete. Subclasses build the messages and decide when an endpoint is finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ElteLix.AssetManagement.Asset;
using ElteLix.AssetManagement.Library;
using ElteLix.AssetManagement.Library.ExtensionMethods;
using ElteLix.AssetManagement.Library.Instrumentation;
using ElteLix.AssetManagement.Library.Logging;
using ElteLix.AssetManagement.Configuration;
using ElteLix.AssetManagement.Snmp;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// Subclasses supply message creation, response handling and completion.
    /// CancellationTokenSource is dereferenced during SendPingToAgents, so it has to be set before
    /// that call.
    /// </summary>
    abstract class SnmpPing : IOperationCancelable, IAssetNotRespondedToPing
    {
        #region Public Properties

        protected IEnumerable<ISnmpProtocolConfiguration> V1Configurations { get; set; }

        /// <summary>
        /// Shared by the sending loop, the resend task and the receiver's response handler, hence
        /// the concurrent dictionary. Keys pass through NormalizeIPEndPoint so that a response
        /// endpoint with or without an IPv6 scope ID finds its request.
        /// </summary>
        protected ConcurrentDictionary<IPEndPoint, ISnmpPingMessage> snmpPingRequests;
        protected IInstrumentation pingInstrumentation = new InstrumentationHandler(PingPerformance.Instance, null);
        /// <summary>
        /// Both counters change only through Interlocked in the increment helpers below. Reset sets
        /// them back to zero.
        /// </summary>
        protected long requestsSent;
        protected long responsesReceived;
        protected IAssetManagementConfiguration assetManagementConfiguration;
        protected ISnmpProtocolConfigurations SnmpProtocolConfigurations;
        protected bool hasV3Configuration;

        #endregion

        #region Initialization
        protected SnmpPing(IAssetManagementConfiguration assetManagementConfiguration, ISnmpMessageReceiverFactory snmpMessageReceiverFactory)
        {
            // A null configuration falls back to AssetManagementConfiguration.Default, so later
            // reads of SnmpConfiguration never see a null configuration.
            this.assetManagementConfiguration = (assetManagementConfiguration == null) ? AssetManagementConfiguration.Default : assetManagementConfiguration;
            this.SnmpMessageReceiverFactory = snmpMessageReceiverFactory;
        }
        #endregion

        #region Protected Methods

        protected static ISnmpMessage CreateDiscoverMessage()
        {
            return new Lextm.SharpSnmpLib.Messaging.Discovery(Messenger.GetNextMessageId(), Messenger.GetNextMessageId(), 65507).GetRequestMessage();
        }
        #endregion

        #region Public Properties
        public ISnmpMessageReceiverFactory SnmpMessageReceiverFactory { get; protected set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Send Ping To Agents
        /// </summary>
        /// <param name="assetProvider"></param>
        public virtual void SendPingToAgents(IAssetProvider assetProvider)
        {
            // Each call starts with an empty dictionary, and the handler and resend task below
            // read this field.
            snmpPingRequests = new ConcurrentDictionary<IPEndPoint, ISnmpPingMessage>();

            // Use the same receiver for all messages
            using (ISnmpMessageReceiver snmpMessageReceiver = SnmpMessageReceiverFactory.CreateMessageReceiver())
            {
                // The handler is attached before anything is sent, so replies to the earliest
                // messages reach the dictionary.
                snmpMessageReceiver.ProcessResponse += new EventHandler<SnmpMessageReceiverEventArgs>(snmpMessageReceiver_ProcessResponse);

                // Stays 0 until the first-round loop ends. The resend task reads it with
                // CompareExchange(ref x, 0, 0), which is an atomic read that never changes the
                // value.
                int firstRoundSent = 0;
                Task resendTask = Task.Factory.StartNew(() =>
                {
                    // These totals only feed the final summary log line.
                    int totalAttempt = 0;
                    int totalResendCount = 0;
                    int totalRetireCount = 0;
                    // exit once all the ping messages have exhausted retries or responded to.
                    // We must iterate through one round already otherwise snmpPingRequests.Count could be 0 already.
                    while (Interlocked.CompareExchange(ref firstRoundSent, 0, 0) == 0
                        || snmpPingRequests.Count > 0)
                    {
                        // Stop resend task if requested
                        if (CancellationTokenSource.Token.WaitHandle.WaitOne(assetManagementConfiguration.SnmpConfiguration.PingRequestDelay * 5))
                        {
                            // The wait of PingRequestDelay * 5 ms is also the pause between resend
                            // passes. With a delay of 20 ms, a pass runs about every 100 ms. A
                            // signalled token ends the task at once, and pending entries are left
                            // without a not-responded event.
                            break;
                        }

                        // Comparing by subtraction stays correct when TickCount wraps. For
                        // example, with ResendAt 1000 and TickCount 1200 the difference is -200,
                        // so the entry is due. ToList takes a snapshot so the dictionary can
                        // change during the pass.
                        var snmpPingRequestsToResend = snmpPingRequests.Where(dr => dr.Value.ResendAt - Environment.TickCount < 0).ToList();
                        int resendCount = 0;
                        int retireCount = 0;

                        totalAttempt += snmpPingRequestsToResend.Count;
                        snmpPingRequestsToResend.ForEach(snmpPingRequest =>
                        {
                            var asset = snmpPingRequest.Value.Asset;
                            // The previous message is passed in. A null result means this entry is
                            // given up on.
                            var retrySnmpPingMessage = CreateSnmpPingMessage(asset, snmpPingRequest.Value);
                            if (retrySnmpPingMessage != null)
                            {
                                // Overwriting the entry replaces the stored message with the
                                // retry, and later passes check that message's ResendAt.
                                snmpPingRequests[NormalizeIPEndPoint(retrySnmpPingMessage.AssetAddress.EndPoint)] = retrySnmpPingMessage;
                                snmpMessageReceiver.Send(retrySnmpPingMessage.Message, retrySnmpPingMessage.AssetAddress.EndPoint, retrySnmpPingMessage.ConfigurationName);
                                IncrementRequestsSent();

                                Interlocked.Increment(ref resendCount);
                                Interlocked.Increment(ref totalResendCount);
                            }
                            else if (snmpPingRequests.TryRemove(snmpPingRequest.Key, out retrySnmpPingMessage))
                            {

                                // The TryRemove just above fails if the response handler already
                                // removed this entry. The not-responded event and completion
                                // therefore fire only for entries this pass actually removed.
                                AssetNotRespondedToPing.TryInvoke(this, new AssetDataEventArgs() { Asset = asset });
                                OnSinglePingCompleted(asset);
                                Interlocked.Increment(ref retireCount);
                                Interlocked.Increment(ref totalRetireCount);
                            }
                        });

                        Logger.LogVerbose("[SnmpPing] (SendPingToAgents) Retry processed {0} ping messages({1} resent, {2} retired).", snmpPingRequestsToResend.Count, resendCount, retireCount);
                    }
                    Logger.LogVerbose("[SnmptPing] (SendPingToAgents) Retry processed {0} ping messages({1} resent, {2} retired) in total.", totalAttempt, totalResendCount, totalRetireCount);

                });//resendTask

                // The finally block sets the flag even after a break or an exception. Without it,
                // the resend task would loop while the dictionary is empty but the flag is still
                // 0.
                try
                {
                foreach (var asset in assetProvider)
                {
                    if (CancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }

                    // A null lastMessage marks a first send. A null result completes the asset
                    // without sending anything.
                    var request = CreateSnmpPingMessage(asset, null);

                    // TryAdd on the concurrent dictionary skips a second asset with the same (normalized) address
                    if (request == null)
                    {
                        OnSinglePingCompleted(asset);
                        continue;

                    }
                    else if (snmpPingRequests.TryAdd(NormalizeIPEndPoint(request.AssetAddress.EndPoint), request))
                    {
                        snmpMessageReceiver.Send(request.Message, request.AssetAddress.EndPoint, request.ConfigurationName);
                        IncrementRequestsSent();
                        // Paces the first round, with one delay after each message actually sent.
                        Thread.Sleep(assetManagementConfiguration.SnmpConfiguration.PingRequestDelay);
                    }
                    else
                    {
                        // The earlier asset keeps the endpoint. This one is completed at once
                        // without a message.
                        OnSinglePingCompleted(asset);
                        Logger.LogError("[SnmpPing] (SendPingToAgents) Duplicate endpoint '{0}', skip sending ping message ...", request.AssetAddress.EndPoint);
                    }                    
                
                }  // Send all ping messages
                }
                finally
                {
                    Interlocked.Exchange(ref firstRoundSent, 1);
                }
                Logger.LogVerbose("[SnmpPing] (SendPingToAgents) First round of ping messages sent");
                // Blocks until every entry is answered or retired, or cancellation is signalled.
                // The receiver is disposed only after this, so resends still have a receiver.
                resendTask.Wait();
                Logger.LogVerbose("[SnmpPing] (SendPingToAgents) Resend task finished");
            }
        }

        /// <summary>
        /// reset all the counters to restart the ping session.
        /// </summary>
        protected virtual void Reset()
        {
            requestsSent = 0;
            responsesReceived = 0;
        }


        long IncrementRequestsSent()
        {
            pingInstrumentation.Report("Packets sent", 1);
            return Interlocked.Increment(ref requestsSent);
        }

        long IncrementResponsesReceived()
        {
            pingInstrumentation.Report("Devices responded", 1);
            return Interlocked.Increment(ref responsesReceived);
        }

        /// <summary>
        /// Strip the scope ID from an IPv6 end point
        /// </summary>       
        static IPEndPoint NormalizeIPEndPoint(IPEndPoint endPoint)
        {
            // Only IPv6 addresses with a nonzero scope ID are rebuilt. For example, fe80::1%3 port
            // 161 becomes fe80::1 port 161, because an address built from raw bytes has scope 0.
            // Null and IPv4 endpoints are returned unchanged.
            if ((endPoint != null)
                && (endPoint.AddressFamily.Equals(AddressFamily.InterNetworkV6)
                && !endPoint.Address.ScopeId.Equals(0)))
            {
                return new IPEndPoint(new IPAddress(endPoint.Address.GetAddressBytes()), endPoint.Port);
            }

            return endPoint;
        }


        #endregion

        #region Events

        protected void snmpMessageReceiver_ProcessResponse(object sender, SnmpMessageReceiverEventArgs e)
        {
            Logger.LogVerbose("[SnmpPing.snmpMessageReceiver_ProcessResponse] e.response Is Report Message'{0}'", (e.Response is ReportMessage));
            
            ISnmpPingMessage snmpMessage;
            // Replies from endpoints with no pending entry, such as retired or never-sent ones,
            // are ignored and not counted.
            if (snmpPingRequests.TryGetValue(NormalizeIPEndPoint(e.EndPoint), out snmpMessage))
            {
                // Every matched reply counts, including reports, errors and malformed messages.
                IncrementResponsesReceived();

                bool completed = false;

                // Tested first so that Pdu() is never called on a malformed message, thanks to &&
                // short-circuiting.
                bool malformed = (e.Response is MalformedMessage);

                if ((!malformed) && (e.Response.Pdu().ErrorStatus.ToErrorCode() == ErrorCode.NoError))
                {
                    //ReportMessage is the discover message response or header for Get response message.
                    var reportMessage = e.Response as ReportMessage;
                    // A report is stored on the pending message and the entry stays, so it can
                    // still be resent.
                    if (reportMessage != null)
                    {
                        // cache discover data and do nothing else.
                        snmpMessage.DiscoveryData = reportMessage;
                    }
                    else
                    {
                        completed = RespondedToPing(snmpMessage, e.Response, e.ProtocolConfigurationName);
                    }
                }
                else
                {
                    if (malformed)
                    {
                        Logger.Log("[SnmpPing] (snmpMessageReceiver_ProcessResponse) The response from Host {0} could not be decoded.", e.EndPoint);
                    }
                    else
                    {
                        Logger.Log("[SnmpPing] (snmpMessageReceiver_ProcessResponse) Host {0} responded with error state [{1}]", e.EndPoint, e.Response.Pdu().ErrorStatus.ToErrorCode());
                    }

                    completed = RespondedToPingWithError(snmpMessage, e.Response);
                }

                // When the subclass returns false, the entry stays pending and remains subject to
                // resend or retirement.
                if (completed)
                {
                    // Done with this query
                    snmpPingRequests.TryRemove(NormalizeIPEndPoint(e.EndPoint), out snmpMessage);
                }
            }
        }

        /// <summary>
        /// Returns true when the endpoint needs no further messages, which removes its entry.
        /// </summary>
        protected abstract bool RespondedToPing(ISnmpPingMessage lastMessage, ISnmpMessage response, string protocolConfigurationName);
        protected abstract bool RespondedToPingWithError(ISnmpPingMessage lastMessage, ISnmpMessage response);


        #endregion        

        #region SnmpPingMessages...

        /// <summary>
        /// lastMessage is null on the first send and the previous message on retries. Returning
        /// null skips the asset on the first send and retires it on a retry.
        /// </summary>
        protected internal abstract ISnmpPingMessage CreateSnmpPingMessage(IAsset assetAddress, ISnmpPingMessage lastMessage);
        #endregion



        #region Events

        public event EventHandler<AssetDataEventArgs> AssetNotRespondedToPing;
        
        /// <summary>
        /// Called here for assets skipped on the first send (null message or duplicate endpoint)
        /// and for retired ones.
        /// </summary>
        protected abstract void OnSinglePingCompleted(IAsset asset);

        #endregion

        #region IOperationCancelable Members

        /// <summary>
        /// Read in both the send loop and the resend task, and its token's wait handle paces the
        /// resends.
        /// </summary>
        public System.Threading.CancellationTokenSource CancellationTokenSource { get; set; }

        #endregion
    }  //   End class SnmpPing

}  //   End Namespace
