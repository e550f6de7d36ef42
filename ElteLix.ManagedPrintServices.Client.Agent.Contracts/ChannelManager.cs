/*
 * Builds WCF REST channels of one contract type against a single server address and keeps channels
 * for reuse. The constructor sets up one WebChannelFactory whose endpoint carries web HTTP
 * formatting, raw Stream body handling and, when a user name is given, a Basic Authorization
 * header, and every channel inherits these. GetChannel hands out a pooled channel still in the
 * Created or Opened state, aborting any others it meets, and creates a new one when the pool is
 * empty; PoolChannel puts a channel back or aborts it. Dispose aborts the pooled channels and the
 * factory, so the manager must not be used afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Reflection;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;

namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// Creates and pools REST channels of <typeparamref name="T"/> to the MPS server. Callers take a
    /// channel with <see cref="GetChannel"/> and hand it back with <see cref="PoolChannel"/> when the
    /// call succeeded; a channel that is not handed back is dropped.
    /// </summary>
    public sealed class ChannelManager<T> : IDisposable where T : class
    {
        /// <summary>
        /// Thread-safe and unordered, so any thread may take or return channels; the pool has no
        /// size limit and holds only channels handed back.
        /// </summary>
        private readonly ConcurrentBag<T> pool = new ConcurrentBag<T>();
        private readonly WebChannelFactory<T> factory;
        private readonly bool enforceCertificateValidation;

        public ChannelManager(string url, bool enforceCertificateValidation, string username, string password, bool useProxy)
        {
            // An empty URL is rejected with ArgumentNullException, the same as a null one.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException(nameof(url));
            }

            this.BaseUri = new Uri(url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/");
            this.enforceCertificateValidation = enforceCertificateValidation;

            // The scheme picks the security mode: an https URL gets transport (TLS) security, and
            // any other scheme gets none.
            var binding = new WebHttpBinding(
                this.BaseUri.Scheme == Uri.UriSchemeHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None)
            {
                MaxReceivedMessageSize = 64 * 1024 * 1024,
                UseDefaultWebProxy = useProxy,
                SendTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(5)
            };
            // Lifts the reader quotas so large arrays and strings are limited only by
            // MaxReceivedMessageSize (64 * 1024 * 1024 = 67,108,864 bytes).
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            // One factory serves all channels. Behaviors are added before the first CreateChannel
            // because the factory opens then, and changes made after that have no effect.
            this.factory = new WebChannelFactory<T>(binding, this.BaseUri);
            this.factory.Endpoint.Behaviors.Add(new WebHttpBehavior());
            // Must come after WebHttpBehavior: behaviors are applied in order, and
            // RawStreamBehavior wraps the formatters that WebHttpBehavior installs.
            this.factory.Endpoint.Behaviors.Add(new RawStreamBehavior());
            // A null password still gives a header, because concatenation turns it into an empty
            // string ("user:").
            if (!string.IsNullOrEmpty(username))
            {
                this.factory.Endpoint.Behaviors.Add(new BasicAuthorizationBehavior(username, password));
            }

            if (!enforceCertificateValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback += this.AcceptAnyCertificate;
            }
        }

        /// <summary>
        /// The server URL all channels talk to.
        /// </summary>
        public Uri BaseUri { get; }

        public T GetChannel()
        {
            // Drains unusable channels as it searches, so one call may abort several Faulted or
            // Closed channels before it returns a good one or falls through.
            while (this.pool.TryTake(out T channel))
            {
                var state = ((ICommunicationObject)channel).State;
                if (state == CommunicationState.Opened || state == CommunicationState.Created)
                {
                    return channel;
                }

                ((ICommunicationObject)channel).Abort();
            }

            // A new channel starts in the Created state and opens on its first call.
            return this.factory.CreateChannel();
        }

        public void PoolChannel(T channel)
        {
            // Channels from this factory implement ICommunicationObject; anything else is dropped
            // without being pooled or aborted.
            if (channel is ICommunicationObject communicationObject)
            {
                if (communicationObject.State == CommunicationState.Opened || communicationObject.State == CommunicationState.Created)
                {
                    this.pool.Add(channel);
                }
                else
                {
                    communicationObject.Abort();
                }
            }
        }

        /// <summary>
        /// Channels still held by callers are not touched here. After the factory is aborted, those
        /// channels and any later GetChannel call cannot be used.
        /// </summary>
        public void Dispose()
        {
            while (this.pool.TryTake(out T channel))
            {
                ((ICommunicationObject)channel).Abort();
            }

            if (!this.enforceCertificateValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback -= this.AcceptAnyCertificate;
            }

            this.factory.Abort();
        }

        private bool AcceptAnyCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>
        /// Adds the registration's user name and password as an HTTP Basic Authorization header to every request.
        /// </summary>
        private sealed class BasicAuthorizationBehavior : IEndpointBehavior, IClientMessageInspector
        {
            private readonly string authorization;

            public BasicAuthorizationBehavior(string username, string password)
            {
                // For example, user name "a" and password "b" give "Basic YTpi", the Base64 of
                // "a:b". The value is built once and reused for every request.
                this.authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                clientRuntime.MessageInspectors.Add(this);
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                // Reuses the HTTP property already on the message, which carries the method and
                // headers set by the web formatter, and adds a new one only when none is there, so
                // existing headers are kept.
                if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out object value) || !(value is HttpRequestMessageProperty property))
                {
                    property = new HttpRequestMessageProperty();
                    request.Properties[HttpRequestMessageProperty.Name] = property;
                }

                property.Headers[HttpRequestHeader.Authorization] = this.authorization;
                // No correlation state is needed, since AfterReceiveReply does nothing.
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
            }
        }

        /// <summary>
        /// Sends a Stream parameter and reads a Stream reply as a raw HTTP body, because Mono's WCF web client cannot carry raw
        /// bodies (it serializes a Stream parameter as XML and throws NotImplementedException "Raw" on a raw reply). Under Mono
        /// the body is Mono's internal raw message; elsewhere it is the &lt;Binary&gt; element WCF sends raw. Mono also leaves
        /// OperationContext without the reply after a call, so response headers are handed to it here.
        /// </summary>
        private sealed class RawStreamBehavior : IEndpointBehavior, IClientMessageInspector
        {
            /// <summary>
            /// Type.GetType returns null when the type is missing from the loaded
            /// System.ServiceModel, so a non-null value is the test for the Mono path used
            /// throughout.
            /// </summary>
            private static readonly Type MonoRawMessage = typeof(WebHttpBehavior).Assembly.GetType("System.ServiceModel.Dispatcher.WebMessageFormatter+RawMessage");
            /// <summary>
            /// Looked up with non-public flags; when the property is absent it is null, and the
            /// setter call below is skipped.
            /// </summary>
            private static readonly PropertyInfo IncomingMessage = typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
                foreach (var operation in endpoint.Contract.Operations)
                {
                    // Only the first Stream parameter is handled; for example Upload(string id,
                    // Stream data) gives index 1, and a method that only returns a Stream gives
                    // -1.
                    int streamIndex = Array.FindIndex(operation.SyncMethod.GetParameters(), parameter => parameter.ParameterType == typeof(Stream));
                    if (streamIndex >= 0 || operation.SyncMethod.ReturnType == typeof(Stream))
                    {
                        // Client operations are matched by operation name, and each matching one
                        // gets its own wrapping formatter.
                        var clientOperation = clientRuntime.Operations[operation.Name];
                        clientOperation.Formatter = new RawStreamFormatter(clientOperation.Formatter, streamIndex, operation.SyncMethod.ReturnType == typeof(Stream));
                    }
                }

                clientRuntime.MessageInspectors.Add(this);
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                // Under Mono (where its raw message type exists) every reply is handed on, so a later call in the same scope shows its own headers.
                if (MonoRawMessage != null && OperationContext.Current != null)
                {
                    IncomingMessage?.SetValue(OperationContext.Current, reply);
                }
            }

            private sealed class RawStreamFormatter : IClientMessageFormatter
            {
                private readonly IClientMessageFormatter formatter;
                private readonly int streamIndex;
                private readonly bool returnsStream;

                public RawStreamFormatter(IClientMessageFormatter formatter, int streamIndex, bool returnsStream)
                {
                    this.formatter = formatter;
                    this.streamIndex = streamIndex;
                    this.returnsStream = returnsStream;
                }

                public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
                {
                    // Without a Stream parameter the request goes through the wrapped formatter
                    // unchanged; only the reply may differ.
                    if (this.streamIndex < 0)
                    {
                        return this.formatter.SerializeRequest(messageVersion, parameters);
                    }

                    // The original formatter, given no body, still builds the To URI and the HTTP method.
                    var stream = (Stream)parameters[this.streamIndex];
                    // The cloned array keeps the caller's parameters unchanged while the Stream
                    // slot is replaced for the shell call.
                    var withoutBody = (object[])parameters.Clone();
                    withoutBody[this.streamIndex] = MonoRawMessage == null ? Stream.Null : null;
                    Message shell = this.formatter.SerializeRequest(messageVersion, withoutBody);
                    // On Mono, Mono's internal raw message is built through its non-public
                    // constructor taking the stream; elsewhere the body is written by
                    // BinaryBodyWriter.
                    Message request = MonoRawMessage != null
                        ? (Message)Activator.CreateInstance(MonoRawMessage, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new object[] { stream }, null)
                        : Message.CreateMessage(messageVersion, null, new BinaryBodyWriter(stream));
                    // Copying headers and properties from the shell carries over the target
                    // address, HTTP method and request URI that the wrapped formatter worked out.
                    request.Headers.CopyHeadersFrom(shell);
                    request.Properties.CopyProperties(shell.Properties);
                    // Marking the body format as Raw makes the web encoder send the bytes as they
                    // are instead of as XML or JSON.
                    request.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Raw);
                    ((HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name]).Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                    return request;
                }

                public object DeserializeReply(Message message, object[] parameters)
                {
                    // Only the reply is handled here, so an operation that takes a Stream but
                    // returns something else is decoded by the wrapped formatter.
                    if (!this.returnsStream)
                    {
                        return this.formatter.DeserializeReply(message, parameters);
                    }

                    if (MonoRawMessage != null && MonoRawMessage.IsInstanceOfType(message))
                    {
                        // The body is copied into memory and rewound to position 0, so the caller
                        // reads it from the start without depending on the reply message.
                        var copy = new MemoryStream();
                        ((Stream)MonoRawMessage.GetProperty("Stream").GetValue(message)).CopyTo(copy);
                        copy.Position = 0;
                        return copy;
                    }

                    // Elsewhere the raw body arrives as a single Binary element, and reading its
                    // content as Base64 yields the original bytes.
                    using (XmlDictionaryReader reader = message.GetReaderAtBodyContents())
                    {
                        return new MemoryStream(reader.ReadElementContentAsBase64());
                    }
                }
            }

            private sealed class BinaryBodyWriter : BodyWriter
            {
                private readonly Stream stream;

                /// <summary>
                /// Passing false marks the body as unbuffered, so it can be written only once,
                /// which matches a stream that is read only once.
                /// </summary>
                public BinaryBodyWriter(Stream stream)
                    : base(false)
                {
                    this.stream = stream;
                }

                protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
                {
                    // The whole stream is first copied into memory from its current position.
                    // GetBuffer avoids a second copy and may be longer than the data, so only
                    // Length bytes are written.
                    var bytes = new MemoryStream();
                    this.stream.CopyTo(bytes);
                    writer.WriteStartElement("Binary");
                    writer.WriteBase64(bytes.GetBuffer(), 0, (int)bytes.Length);
                    writer.WriteEndElement();
                }
            }
        }
    }
}
