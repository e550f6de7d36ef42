/*
 * Holds one received SNMP request with its sender, the listener binding it arrived on, and the
 * user registry, engine group and engine id in force, and builds the reply for it. A handler sets
 * Response through GenerateResponse, CopyRequest, GenerateTooBig or HandleAuthenticationFailure,
 * then calls SendResponse, which sends through the binding to the sender only when Response is not
 * null. GenerateResponse and CopyRequest check TooBig after filling Response and swap in a tooBig
 * error when the reply exceeds the request's maximum size or the library's limit.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib.Messaging;

namespace ElteLix.AssetManagement.Library.Simulator
{
    /// <summary>
    /// SNMP Context class stores information about pipe state and decides how to handle 
    /// pipe processing command
    /// </summary>
    public class SnmpContext : Lextm.SharpSnmpLib.Pipeline.ISnmpContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpContext"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="users">The users.</param>
        /// <param name="group">The group.</param>
        /// <param name="binding">The binding containing information about correct port the message was received on</param>
        public SnmpContext(Lextm.SharpSnmpLib.Messaging.ISnmpMessage request, IPEndPoint sender, Lextm.SharpSnmpLib.Security.UserRegistry users, Lextm.SharpSnmpLib.Pipeline.EngineGroup group, Lextm.SharpSnmpLib.Messaging.IListenerBinding binding)
            : this(request, sender, users, group, null, binding) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpContext"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="users">The users.</param>
        /// <param name="group">The group.</param>
        /// <param name="engineId">The engine id.</param>
        /// <param name="binding">The binding containing information about correct port the message was received on</param>
        public SnmpContext(Lextm.SharpSnmpLib.Messaging.ISnmpMessage request, IPEndPoint sender, Lextm.SharpSnmpLib.Security.UserRegistry users, Lextm.SharpSnmpLib.Pipeline.EngineGroup group, Lextm.SharpSnmpLib.OctetString engineId, Lextm.SharpSnmpLib.Messaging.IListenerBinding binding)
        {
            Request = request;
            Binding = binding;
            Users = users;
            Sender = sender;

            CreatedTime = DateTime.Now;
            Group = group;
            // engineId may be null, as the shorter constructor passes; with no engine id, SNMPv3
            // discovery requests get no reply.
            EngineId = engineId;
        }

        /// <summary>
        /// Used by SendResponse to send the reply to Sender.
        /// </summary>
        public Lextm.SharpSnmpLib.Messaging.IListenerBinding Binding { get; private set; }

        /// <summary>
        /// Context creation time.
        /// </summary>
        public DateTime CreatedTime { get; private set; }

        /// <summary>
        /// Gets the request.
        /// </summary>
        public Lextm.SharpSnmpLib.Messaging.ISnmpMessage Request { get; private set; }

        protected Lextm.SharpSnmpLib.Security.UserRegistry Users { get; private set; }

        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        /// <value>The response.</value>
        public Lextm.SharpSnmpLib.Messaging.ISnmpMessage Response { get; protected set; }

        public IPEndPoint Sender { get; private set; }

        protected Lextm.SharpSnmpLib.Pipeline.EngineGroup Group { get; private set; }

        protected Lextm.SharpSnmpLib.OctetString EngineId { get; private set; }

        /// <summary>
        /// Gets a value indicating whether response is too big.
        /// </summary>
        /// <value><c>true</c> if too big; otherwise, <c>false</c>.</value>
        public bool TooBig
        {
            get
            {
                // Serializes the current Response to measure it, so Response must be set first;
                // the reply must fit both the size in the request header and
                // Messenger.MaxMessageSize.
                var size = Response.ToBytes().Length;
                return size > Request.Header.MaxSize || size > Lextm.SharpSnmpLib.Messaging.Messenger.MaxMessageSize;
            }
        }

        /// <summary>
        /// Sends the response.
        /// </summary>
        public void SendResponse()
        {
            // A null Response, left by HandleAuthenticationFailure or by the discovery path with
            // no engine id, means nothing is sent.
            if (Response == null)
            {
                return;
            }

            Binding.SendResponse(Response, Sender);
        }

        /// <summary>
        /// Handles the authentication failure.
        /// </summary>
        public void HandleAuthenticationFailure()
        {
            // Clearing Response makes the following SendResponse send nothing.
            Response = null;
        }

        /// <summary>
        /// Copies the request.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="index">The index.</param>
        public void CopyRequest(Lextm.SharpSnmpLib.ErrorCode status, int index)
        {
            // The error reply echoes the request's variables with the given status and error
            // index; if even that is too large it is replaced by a tooBig reply.
            Response = CreateErrorResponse(status, index);
            if (TooBig)
            {
                GenerateTooBig();
            }
        }

        /// <summary>
        /// Generates too big.
        /// </summary>
        public void GenerateTooBig()
        {
            // Uses error index 0 and, through CreateErrorResponse, still echoes the request's
            // variables; TooBig is not checked again here.
            Response = CreateErrorResponse(Lextm.SharpSnmpLib.ErrorCode.TooBig, 0);
        }

        private Lextm.SharpSnmpLib.Messaging.ResponseMessage CreateErrorResponse(Lextm.SharpSnmpLib.ErrorCode status, int index)
        {
            // SNMPv3 replies reuse the request's header, security parameters, context engine id,
            // context name and privacy provider; other versions echo only request id, version and
            // community, which is carried in Parameters.UserName.
            if (Request.Version == Lextm.SharpSnmpLib.VersionCode.V3)
            {
                return new Lextm.SharpSnmpLib.Messaging.ResponseMessage(
                        Request.Version,
                        Request.Header,
                        Request.Parameters,
                        new Lextm.SharpSnmpLib.Scope(
                                Request.Scope.ContextEngineId,
                                Request.Scope.ContextName,
                                new Lextm.SharpSnmpLib.ResponsePdu(
                                        Request.RequestId(),
                                        status,
                                        index,
                                        Request.Pdu().Variables)),
                        Request.Privacy,
                        false,
                        null);
            }

            return new Lextm.SharpSnmpLib.Messaging.ResponseMessage(Request.RequestId(), Request.Version, Request.Parameters.UserName, status, index, Request.Pdu().Variables);
        }

        /// <summary>
        /// Handles the membership.
        /// </summary>
        /// <returns></returns>
        public bool HandleMembership()
        {
            // Always returns false, whatever the request.
            return false;
        }

        /// <summary>
        /// Generates the response.
        /// </summary>
        /// <param name="variables">The variables to us in theresponse.</param>
        public void GenerateResponse(System.Collections.Generic.IList<Lextm.SharpSnmpLib.Variable> variables)
        {
            // For SNMPv3 this builds either a discovery report or a normal response from the
            // request's header and scope; for other versions a plain response with the request id
            // and community. The normal responses carry the supplied variables with NoError and
            // error index 0.
            if (Request.Version == Lextm.SharpSnmpLib.VersionCode.V3)
            {
                if (EngineId == null)
                {
                    // This null only survives on the discovery path, which returns below when
                    // EngineId is null; any other SNMPv3 request overwrites Response in the else
                    // branch.
                    Response = null;
                }

                // An SNMPv3 get with empty user name, empty engine id and no variables is an
                // engine discovery request, answered with a report instead of a response.
                if (Request.Pdu().TypeCode == Lextm.SharpSnmpLib.SnmpType.GetRequestPdu
                    && Request.Parameters.UserName == Lextm.SharpSnmpLib.OctetString.Empty
                    && Request.Parameters.EngineId == Lextm.SharpSnmpLib.OctetString.Empty
                    && Request.Variables().Count == 0)
                {
                    if (EngineId == null)
                    {
                        return;
                    }

                    try
                    {
                        // Engine boots and engine time come from the first two entries of
                        // EngineTimeData, each falling back to 0 when missing or when the array is
                        // null.
                        var data = Group.EngineTimeData ?? new int[0];
                        // The report advertises this agent's EngineId, copies the request's
                        // message id, user name and authentication and privacy parameters, sets
                        // the reportable flag with the library's maximum message size, and carries
                        // one variable, the engine group's UnknownEngineId.
                        Response = new Lextm.SharpSnmpLib.Messaging.ReportMessage(
                            Request.Version,
                            new Lextm.SharpSnmpLib.Header(new Lextm.SharpSnmpLib.Integer32(Request.MessageId()), new Lextm.SharpSnmpLib.Integer32(Lextm.SharpSnmpLib.Messaging.Messenger.MaxMessageSize),
                                                      Lextm.SharpSnmpLib.Levels.Reportable),
                            new Lextm.SharpSnmpLib.SecurityParameters(
                                EngineId,
                                new Lextm.SharpSnmpLib.Integer32(data.Length > 0 ? data[0] : 0),
                                new Lextm.SharpSnmpLib.Integer32(data.Length > 1 ? data[1] : 0),
                                Request.Parameters.UserName,
                                Request.Parameters.AuthenticationParameters,
                                Request.Parameters.PrivacyParameters),
                            new Lextm.SharpSnmpLib.Scope(
                                EngineId,
                                Request.Scope.ContextName,
                                new Lextm.SharpSnmpLib.ReportPdu(
                                        Request.RequestId(),
                                        Lextm.SharpSnmpLib.ErrorCode.NoError,
                                        0,
                                        new System.Collections.Generic.List<Lextm.SharpSnmpLib.Variable>(1) { (Group ?? new Lextm.SharpSnmpLib.Pipeline.EngineGroup()).UnknownEngineId })),
                            Request.Privacy,
                            null);
                    }
                    catch (Exception)
                    {
                        // The catch only rethrows, so a failure while building the report reaches
                        // the caller with Response unchanged.
                        throw;
                    }
                }
                else
                {
                    Response = new Lextm.SharpSnmpLib.Messaging.ResponseMessage(
                            Request.Version,
                            Request.Header,
                            Request.Parameters,
                            new Lextm.SharpSnmpLib.Scope(
                                    Request.Scope.ContextEngineId,
                                    Request.Scope.ContextName,
                                    new Lextm.SharpSnmpLib.ResponsePdu(
                                            Request.RequestId(),
                                            Lextm.SharpSnmpLib.ErrorCode.NoError,
                                            0,
                                            variables)),
                                    Request.Privacy,
                                    false,
                                    null);
                }

            }
            else
            {
                Response = new Lextm.SharpSnmpLib.Messaging.ResponseMessage(
                        Request.RequestId(),
                        Request.Version,
                        Request.Parameters.UserName,
                        Lextm.SharpSnmpLib.ErrorCode.NoError,
                        0,
                        variables);
            }

            // Reached by every branch except discovery with no EngineId, which returned early, so
            // an oversized reply, the discovery report included, becomes a tooBig error.
            if (TooBig)
            {
                GenerateTooBig();
            }
        }

    }
}
