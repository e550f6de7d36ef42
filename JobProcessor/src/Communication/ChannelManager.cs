/*
 * Turns calls on a web-service interface T into signed HTTP requests. ChannelManager checks the
 * base URI, sets process-wide ServicePointManager defaults and hands out a single ChannelProxy.
 * For each call, ChannelProxy.Invoke reads the method's WebInvokeAttribute and binds parameters
 * into the URI template. The one remaining parameter is serialized as the body and hashed into a
 * Content-HMAC header. Method, path, date, content type and checksum are then signed with the
 * agent's consumer secret, and the request is either sent or queued in the current
 * ChannelBatchingContext. Responses are deserialized according to their content type, and the
 * ambient ChannelOperationContext supplies conditional headers and receives the status code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.WebHostSlim;


namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// T must be an interface type. The constructor rejects any other type with an
    /// ArgumentException before any other setup runs.
    /// </summary>
    public sealed class ChannelManager<T> where T : class
    {
        /// <summary>
        /// Runs once for each closed generic type, before that T's first ChannelManager is used.
        /// ServicePointManager settings are static, so they change every HTTP request in the
        /// process, not only this class's. Turning off Expect: 100-continue sends the body without
        /// waiting for an interim reply. The limit of 16 caps parallel connections per host.
        /// </summary>
        static ChannelManager()
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 16;

            // additionally enable TLS1.1 and TLS1.2
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Optional. When it is null, WebProxy returns null and requests are sent without a proxy.
        /// </summary>
        readonly IWebProxyProvider webProxyProvider;

        public ChannelManager(Uri baseUri, IAgentIdentity agentIdentity = null, IWebProxyProvider webProxyProvider = null)
        {
            if (!typeof(T).IsInterface)
            {
                throw new ArgumentException("T must be an interface of the web service");
            }

            if (String.Compare(baseUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) != 0
                && String.Compare(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ArgumentException("baseUri only supports 'HTTP' or 'HTTPS'");
            }

            // ServerCertificateValidationCallback is static, so whichever ChannelManager is
            // constructed last decides it for every HTTPS request in the process. Setting it to
            // null returns to the framework's default validation.
            if (LocalConfig.Current.EnforceCertificateValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
            else
            {
                ServicePointManager.ServerCertificateValidationCallback =
                (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) => true;
            }

            BaseUri = baseUri;

            AgentIdentity = agentIdentity;

            this.webProxyProvider = webProxyProvider;

            // Read on every call, so a later change affects only requests made after it.
            RequestTimeout = TimeSpan.FromSeconds(30);

            channelProxy = new ChannelProxy(this);
        }

        public TimeSpan RequestTimeout { get; set; }

        public Uri BaseUri { get; private set; }

        public IAgentIdentity AgentIdentity { get; private set; }

        /// <summary>
        /// Asked of the provider on every request, so the provider can hand out a different proxy
        /// over time.
        /// </summary>
        public IWebProxy WebProxy
        {
            get
            {
                if (webProxyProvider == null)
                    return null;

                return webProxyProvider.GetWebProxy();
            }
        }

        /// <summary>
        /// One instance per manager, built in the constructor. GetChannel asks it for the T
        /// implementation, and Invoke is the override that handles the calls.
        /// </summary>
        ChannelProxy channelProxy { get; set; }

        public T GetChannel()
        {
            return channelProxy.GetProxy();
        }

        /// <summary>
        /// Keeps no per-call state, only the owning manager. The manager's base URI, identity,
        /// proxy and timeout are read fresh on each call.
        /// </summary>
        class ChannelProxy : InterfaceProxy<T>
        {
            /// <summary>
            /// Holds "&lt;hash method&gt; &lt;base64 hash&gt;" of the body. PrepareAuthorization
            /// reads it back and strips the method prefix before signing.
            /// </summary>
            private const string ContentHMAC = "Content-HMAC";

            /// <summary>
            /// Sends the configured ServerProtocolVersion as an integer. The same setting picks
            /// SHA1 or SHA256 for both the body hash and the signature.
            /// </summary>
            private const string ProtocolVersionHeader = "X-EVRITRO-PROTOCOL-VERSION";

            readonly ChannelManager<T> channelManager;

            public ChannelProxy(ChannelManager<T> channelManager)
            {
                this.channelManager = channelManager;
            }

            #region InterfaceProxy<T>

            /// <summary>
            /// The order of steps matters. The body is hashed and Content-HMAC and Content-Type are
            /// set before PrepareAuthorization, because the signature covers those header values. A
            /// request is queued for batching only after it is signed. Every exception is logged
            /// and rethrown. A WebException from the server first goes through OnResponseException,
            /// which may replace it with one carrying the response text.
            /// </summary>
            public override object Invoke(MethodInfo methodInfo, object[] parameters)
            {
                try
                {
                    var webInvoke = GetWebInvokeAnnotation(methodInfo);
                    if (webInvoke == null)
                    {
                        throw new InvalidOperationException(string.Format("{0} is not annotated by WebInvokeAttribute", methodInfo.Name));
                    }

                    // Fails with a SecurityException before any network work when no identity is
                    // set and the method is not marked Anonymous.
                    ThrowWhenAgentIdentityRequired(methodInfo, channelManager.AgentIdentity);

                    var uriTemplate = new UriTemplateSlim(webInvoke.UriTemplate);
                    // Holds only template variables. Every other parameter is a body candidate,
                    // which GetContentArgument then picks.
                    var uriArguments = GetArguments(parameters, methodInfo, uriTemplate, channelManager.AgentIdentity);

                    // Any customerCode and agentId values that GetArguments took from the identity
                    // are bound here too.
                    var request = (HttpWebRequest)WebRequest.Create(uriTemplate.BindByName(channelManager.BaseUri, uriArguments));
                    request.Method = webInvoke.Method;
                    request.Proxy = channelManager.WebProxy;
                    // Keep-alive is off, so each call opens and closes its own connection.
                    request.KeepAlive = false;
                    request.Timeout = (int)channelManager.RequestTimeout.TotalMilliseconds;
                    request.Headers.Add(ProtocolVersionHeader,
                        ((int)LocalConfig.Current.ServerProtocolVersion).ToString());

                    // The body is staged in memory so that it can be hashed before sending and
                    // handed whole to a batching context.
                    using (var content = new MemoryStream())
                    {
                        SetAcceptHeader(request, methodInfo, webInvoke.ResponseFormat);

                        // GET requests carry no body, no Content-HMAC and no Content-Type, so
                        // their signature covers only method, path and date.
                        if (webInvoke.Method != "GET")
                        {
                            var hash = PrepareContent(content, parameters, methodInfo, uriArguments, webInvoke.RequestFormat);

                            request.Headers.Add(ContentHMAC, GetHashMethod() + " " + hash);
                            request.ContentType = GetRequestContentType(webInvoke);
                        }

                        PrepareAuthorization(request);

                        // While a batch is open, the signed request and its staged body go to the
                        // batching context. The caller gets null instead of a result, and nothing
                        // is sent yet.
                        if (ChannelBatchingContext.Current != null && !ChannelBatchingContext.Current.BatchingEnded)
                        {
                            // defer execution while batching
                            ChannelBatchingContext.Current.AddRequest(request, content);
                            return null;
                        }

                        // Uses the ChannelOperationContext to perform custom operations before sending the request to the server to fetch.
                        OnBeforeSendingRequest(request);

                        // PrepareContent has already rewound the stream to position 0, so CopyTo
                        // sends the whole staged body.
                        if (content.Length > 0)
                        {
                            using (var buffer = request.GetRequestStream())
                            {
                                content.CopyTo(buffer);
                            }
                        }
                        else if (webInvoke.Method != "GET")
                        {
                            // otherwise certain operations with an empty body return 411 (Content-Length header is missing) server side.
                            request.ContentLength = 0;
                        }
                    }

                    try
                    {

                        // GetResponse throws a WebException for non-success statuses, including
                        // 304 on conditional requests. So only success responses reach
                        // ReadContent; other status codes reach the context through
                        // OnResponseException.
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            OnAfterReceivingResponse(response);
                            return ReadContent(response, methodInfo, webInvoke.ResponseFormat);
                        }
                    }
                    catch (WebException we)
                    {
                        OnResponseException(we);
                        // Reached when OnResponseException returns normally, that is, with no HTTP
                        // response or a 5xx status. The original exception then propagates.
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the original exception is rethrown with its
                    // stack.
                    Logger.LogWarning("[ChannelProxy.Invoke] Exception: " + ex.Message);
                    throw;
                }
            }


            #endregion

            /// <summary>
            /// Must name the same algorithm PrepareContent uses. Both choose by
            /// ServerProtocolVersion, with V2 giving SHA256 and every other version SHA1.
            /// </summary>
            string GetHashMethod()
            {
                return LocalConfig.Current.ServerProtocolVersion == CommunicationProtocolVersion.V2
                    ? "SHA256"
                    : "SHA1";
            }

            /// <summary>
            /// Only the exact, case-sensitive category "Anonymous" lets a call go ahead without an
            /// identity. A missing CategoryAttribute counts as not anonymous.
            /// </summary>
            void ThrowWhenAgentIdentityRequired(MethodInfo methodInfo, IAgentIdentity agentIdentity)
            {
                if (agentIdentity == null)
                {
                    var category = GetAttribute<CategoryAttribute>(methodInfo);
                    if (category == null || String.CompareOrdinal(category.Category, "Anonymous") != 0)
                    {
                        throw new SecurityException("Customer not registered.");
                    }
                }
            }

            /// <summary>
            /// Applies the ambient ChannelOperationContext, if any: first If-Modified-Since, then
            /// If-None-Match, then the caller's BeforeSendingRequest hook. An If-None-Match value
            /// is wrapped in double quotes unless it already contains one, so abc becomes "abc".
            /// This runs after PrepareAuthorization, so whatever the hook adds is not covered by
            /// the signature.
            /// </summary>
            void OnBeforeSendingRequest(HttpWebRequest request)
            {
                var webOperationContext = ChannelOperationContext.Current;
                if (webOperationContext != null)
                {
                    if (webOperationContext.IfModifiedSince != null)
                    {
                        request.IfModifiedSince = webOperationContext.IfModifiedSince.Value;
                    }

                    if (! string.IsNullOrWhiteSpace(webOperationContext.IfNoneMatch)) {
                        var ifNoneMatchValue = webOperationContext.IfNoneMatch.Contains("\"")
                            ? webOperationContext.IfNoneMatch
                            : "\"" + webOperationContext.IfNoneMatch + "\"";

                        request.Headers.Add(HttpRequestHeader.IfNoneMatch, ifNoneMatchValue);
                    }

                    if (webOperationContext.BeforeSendingRequest != null)
                    {
                        webOperationContext.BeforeSendingRequest(request);
                    }
                }
            }

            /// <summary>
            /// Runs the caller's hook first, then records the status code. The
            /// settings-last-modified header is copied into the context when it parses as an RFC
            /// 1123 ("r") date, adjusted to UTC. An absent or malformed value leaves
            /// SettingsLastModified as it was.
            /// </summary>
            void OnAfterReceivingResponse(HttpWebResponse response)
            {
                var webOperationContext = ChannelOperationContext.Current;
                if (webOperationContext != null)
                {
                    if (webOperationContext.AfterReceivingResponse != null)
                    {
                        webOperationContext.AfterReceivingResponse(response);
                    }
                    webOperationContext.StatusCode = response.StatusCode;

                    var settingsLastModified = response.Headers["X-EVRITRO-SETTINGS-LAST-MODIFIED"];

                    DateTime lastModified;
                    if (
                        !string.IsNullOrEmpty(settingsLastModified)
                        && DateTime.TryParseExact(settingsLastModified, "r", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal, out lastModified)
                        )
                    {
                        webOperationContext.SettingsLastModified = lastModified;
                    }
                }
            }

            /// <summary>
            /// For an HTTP status below 500, replaces the exception with a ProtocolError
            /// WebException whose message is the UTF-8 response body. When the body is empty or
            /// longer than 4096 characters, the message is "&lt;code&gt; &lt;description&gt;"
            /// instead, for example "404 Not Found". The original exception is kept as the inner
            /// exception.
            /// </summary>
            void OnResponseException(WebException we)
            {
                var webResponse = we.Response as HttpWebResponse;
                if (webResponse != null)
                {
                    var webOperationContext = ChannelOperationContext.Current;
                    if (webOperationContext != null)
                    {
                        webOperationContext.StatusCode = webResponse.StatusCode;
                    }

                    // Server errors leave the original exception and its response untouched for
                    // Invoke to rethrow.
                    if ((int)webResponse.StatusCode >= 500)
                        return;

                    string message;

                    using (var stream = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        message = stream.ReadToEnd();
                        if (string.IsNullOrEmpty(message) || message.Length > 4096) // too long?
                        {
                            message = string.Format("{0} {1}", (int)webResponse.StatusCode, webResponse.StatusDescription);
                        }
                    }

                    // No response is attached, so callers read the status from the context or from
                    // the inner exception.
                    throw new WebException(message, we, WebExceptionStatus.ProtocolError, response: null);
                }
            }

            /// <summary>
            /// Void methods send no Accept header; all others ask for XML or JSON according to
            /// ResponseFormat.
            /// </summary>
            static void SetAcceptHeader(HttpWebRequest request, MethodInfo methodInfo, WebMessageFormat messageFormat)
            {
                var returnType = GetReturnType(methodInfo);
                if (returnType != typeof(void))
                {
                    request.Accept = GetContentType(messageFormat);
                }
            }

            /// <summary>
            /// A Stream argument is copied byte for byte; any other object is serialized in the
            /// given format. The buffer is rewound and hashed, then rewound again. With no body
            /// parameter, or a null one, the buffer stays empty, and the hash of zero bytes is
            /// still returned and sent.
            /// </summary>
            string PrepareContent(Stream buffer, object[] args, MethodInfo methodInfo, IDictionary<string, string> uriArguments, WebMessageFormat messageFormat)
            {
                var contentArgument = GetContentArgument(args, methodInfo, uriArguments);
                if (contentArgument.Key != default(Type) && contentArgument.Value != null)
                {
                    var content = contentArgument.Value as Stream;
                    if (content != null)
                    {
                        content.CopyTo(buffer);
                    }
                    else
                    {
                        var serializer = GetSerializer(messageFormat, contentArgument.Key);
                        serializer.WriteObject(buffer, contentArgument.Value);
                    }

                    // Rewind before hashing, because ComputeHash reads from the current position.
                    buffer.Position = 0;
                }

                HashAlgorithm hasher;
                switch (LocalConfig.Current.ServerProtocolVersion)
                {
                    case CommunicationProtocolVersion.V2:
                        hasher = new SHA256CryptoServiceProvider();
                        break;
                    default:
                        hasher = new SHA1CryptoServiceProvider();
                        break;
                }
                using (hasher)
                {
                    var hash = Convert.ToBase64String(hasher.ComputeHash(buffer));
                    // Rewound again so that Invoke's CopyTo, or the batching context, starts at
                    // the first byte.
                    buffer.Position = 0;
                    return hash;
                }
            }

            /// <summary>
            /// A response Content-Type containing /xml or /json overrides the declared format. JSON
            /// is checked last, so it wins if both appear. A zero Content-Length with a reference
            /// return type gives null, while an unknown length (-1) still reads the stream.
            /// </summary>
            static object ReadContent(HttpWebResponse response, MethodInfo methodInfo, WebMessageFormat messageFormat)
            {
                var returnType = GetReturnType(methodInfo);
                if (returnType != typeof(void) && returnType != null)
                {
                    var contentType = (response.ContentType ?? "").ToLower();
                    if (contentType.Contains("/xml"))
                    {
                        messageFormat = WebMessageFormat.Xml;
                    }
                    if (contentType.Contains("/json"))
                    {
                        messageFormat = WebMessageFormat.Json;
                    }

                    if (response.ContentLength == 0 && returnType.IsClass)
                    {
                        return null;
                    }

                    using (var stream = response.GetResponseStream())
                    {
                        var serializer = GetSerializer(messageFormat, returnType);
                        return serializer.ReadObject(stream);
                    }
                }

                // For void methods, the response is only examined when a batching context exists.
                // A multipart reply is passed to its ParseMultipartResponse.
                var bc = ChannelBatchingContext.Current;
                if (bc != null)
                {
                    var contentType = (response.ContentType ?? "");
                    if (contentType.IndexOf("multipart", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        bc.ParseMultipartResponse(response);
                    }
                }

                return null;
            }

            /// <summary>
            /// Signs the newline-joined method, path and query, RFC 1123 date, content type and
            /// bare body hash, leaving out empty parts. For example, a GET gives
            /// "GET\n/path?x=1\n&lt;date&gt;". The same date string goes into the Date header so
            /// that the receiver can rebuild the data. Without an identity, only Date is added.
            /// </summary>
            void PrepareAuthorization(HttpWebRequest request)
            {
                var resourcePath = request.RequestUri.PathAndQuery;

                var timestamp = DateTime.UtcNow.ToString("r");

                var contentType = request.Headers[HttpRequestHeader.ContentType];

                var contentChecksumHeaderValue = request.Headers[ContentHMAC];
                // Removes the "SHA256 " or "SHA1 " prefix, leaving only the base64 hash in the
                // signed data.
                var contentChecksum = ! String.IsNullOrEmpty(contentChecksumHeaderValue)
                    ? contentChecksumHeaderValue.Replace(GetHashMethod() + " ", "")
                    : contentChecksumHeaderValue;

                var signatureRawData = new[] { request.Method, resourcePath, timestamp, contentType, contentChecksum }.
                    Where(v => !string.IsNullOrEmpty(v));

                // Added before the identity check, so anonymous requests carry Date too.
                ChannelProxy.AddHeaderWithoutValidate(request.Headers, "Date", timestamp);

                if (channelManager.AgentIdentity == null)
                {
                    return; // anonymous usage
                }

                KeyedHashAlgorithm hasher;
                string signatureMethod;
                switch (LocalConfig.Current.ServerProtocolVersion)
                {
                    case CommunicationProtocolVersion.V2:
                        hasher = new FipsHMACSHA256(channelManager.AgentIdentity.ConsumerSecret);
                        signatureMethod = "EVRITRO-SHA256";
                        break;
                    default:
                        hasher = new HMACSHA1(channelManager.AgentIdentity.ConsumerSecret);
                        signatureMethod = "EVRITRO";
                        break;
                }
                using (hasher)
                {
                    var data = string.Join("\n", signatureRawData.ToArray());
                    var signatureHash = hasher.ComputeHash(Encoding.UTF8.GetBytes(data));
                    // The header value takes the form "<signature method> <consumer key>:<base64
                    // HMAC>", formatted with the invariant culture.
                    var signature = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}:{2}",
                        signatureMethod,
                        channelManager.AgentIdentity.ConsumerKey,
                        Convert.ToBase64String(signatureHash));

                    request.Headers.Add(HttpRequestHeader.Authorization, signature);
                    request.UserAgent = channelManager.AgentIdentity.AgentVersion;

                    // Always set our agent identifier header to identify the device
                    request.Headers.Add("X-EVRITRO-USER-AGENT-IDENTIFIER", channelManager.AgentIdentity.AgentId);
                }
            }

            /// <summary>
            /// Creates a new serializer on every call: DataContractSerializer for Xml and
            /// DataContractJsonSerializer for any other format.
            /// </summary>
            static XmlObjectSerializer GetSerializer(WebMessageFormat format, Type type)
            {
                if (format == WebMessageFormat.Xml)
                {
                    return new DataContractSerializer(type);
                }
                return new System.Runtime.Serialization.Json.DataContractJsonSerializer(type);
            }

            /// <summary>
            /// The body is every parameter whose name is not a key of uriArguments; a second such
            /// parameter throws. When every parameter is bound into the URI, the default pair with
            /// a null type is returned and no body is written.
            /// </summary>
            static KeyValuePair<Type, object> GetContentArgument(object[] args, MethodInfo methodInfo, IDictionary<string, string> uriArguments)
            {
                var bodyArgument = default(KeyValuePair<Type, object>);
                var parameters = methodInfo.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    if (!uriArguments.ContainsKey(parameter.Name))
                    {
                        if (bodyArgument.Key != default(Type))
                        {
                            throw new InvalidOperationException("More than one content-argument");
                        }
                        bodyArgument = new KeyValuePair<Type, object>(parameter.ParameterType, args[i]);
                    }
                }
                return bodyArgument;
            }

            /// <summary>
            /// A null MethodInfo gives a null type, which ReadContent treats like void.
            /// </summary>
            static Type GetReturnType(MethodInfo methodInfo)
            {
                return methodInfo == null ? null : methodInfo.ReturnType;
            }

            /// <summary>
            /// Matches parameter names to path and query variables, ignoring case. Null stays null.
            /// Guids and non-object values are formatted with the invariant culture and
            /// URI-escaped, so 1.5 gives "1.5" and "a b" gives "a%20b". A DateTimeOffset becomes
            /// round-trip "o" text.
            /// </summary>
            static IDictionary<string, string> GetArguments(object[] args, MethodInfo methodInfo, UriTemplateSlim uriTemplate, IAgentIdentity agentIdentity)
            {
                var argNames = new HashSet<string>(
                    uriTemplate.PathSegmentVariableNames.Concat(uriTemplate.QueryValueVariableNames),
                    StringComparer.OrdinalIgnoreCase);

                var arguments = new Dictionary<string, string>();

                var parameters = methodInfo.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    var name = parameters[i].Name;
                    if (argNames.Contains(name))
                    {
                        var arg = args[i];
                        if (arg == null)
                        {
                            arguments[name] = null;
                        }
                        else if (arg is Guid || Type.GetTypeCode(arg.GetType()) != TypeCode.Object)
                        {
                            arguments[name] = Uri.EscapeDataString(Convert.ToString(arg, CultureInfo.InvariantCulture));
                        }
                        else if (arg is DateTimeOffset)
                        {
                            arguments[name] = Uri.EscapeDataString(((DateTimeOffset)arg).ToString("o"));
                        }
                    }
                }

                // When the path uses customerCode or agentId, the value comes from the identity
                // and overwrites a parameter under that exact key. Without an identity, the values
                // are "Unknown" and Guid.Empty.
                if (uriTemplate.PathSegmentVariableNames.Contains("customerCode", StringComparer.OrdinalIgnoreCase))
                {
                    arguments["customerCode"] = agentIdentity == null
                        ? "Unknown"
                        : agentIdentity.Customer;
                }

                if (uriTemplate.PathSegmentVariableNames.Contains("agentId", StringComparer.OrdinalIgnoreCase))
                {
                    arguments["agentId"] = agentIdentity == null
                        ? Guid.Empty.ToString()
                        : agentIdentity.AgentId;
                }

                return arguments;
            }

            /// <summary>
            /// A missing Method means GET. A null result makes Invoke throw
            /// InvalidOperationException.
            /// </summary>
            static WebInvokeAttribute GetWebInvokeAnnotation(MethodInfo methodInfo)
            {
                var webInvoke = GetAttribute<WebInvokeAttribute>(methodInfo);
                if (webInvoke != null)
                {
                    webInvoke.Method = webInvoke.Method ?? "GET";
                }
                return webInvoke;
            }

            /// <summary>
            /// After a batch has ended, the request is the combined multipart one, using a fixed
            /// boundary. Otherwise, an attribute without an explicit RequestFormat sends
            /// application/octet-stream, and one with it sends XML or JSON.
            /// </summary>
            static string GetRequestContentType(WebInvokeAttribute webInvoke)
            {
                if (ChannelBatchingContext.Current != null && ChannelBatchingContext.Current.BatchingEnded)
                {
                    const string MultipartBoundary = "66689419-A2DA-4DDC-8614-D5C542F18888";
                    return string.Format("multipart/mixed; boundary=\"{0}\"", MultipartBoundary);
                }

                if (!webInvoke.IsRequestFormatSetExplicitly)
                {
                    return "application/octet-stream";
                }

                return GetContentType(webInvoke.RequestFormat);
            }

            /// <summary>
            /// Any format other than Xml maps to JSON.
            /// </summary>
            static string GetContentType(WebMessageFormat format)
            {
                const string xml = "application/xml";
                const string json = "application/json";
                switch (format)
                {
                    case WebMessageFormat.Xml:
                        return xml;
                    default:
                        return json;
                }
            }

            /// <summary>
            /// Returns the first attribute of type TA, inherited ones included, or null if there is
            /// none.
            /// </summary>
            static TA GetAttribute<TA>(MemberInfo mi) where TA : Attribute
            {
                return mi.GetCustomAttributes(typeof(TA), inherit: true).OfType<TA>().FirstOrDefault();
            }

            /// <summary>
            /// Calls the non-public WebHeaderCollection.AddWithoutValidate through reflection,
            /// because Add rejects restricted headers such as Date.
            /// </summary>
            static void AddHeaderWithoutValidate(WebHeaderCollection headers, string name, string value)
            {
                var addWithoutValidate = typeof(WebHeaderCollection)
                    .GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);

                addWithoutValidate.Invoke(headers, new[] { name, value });
            }
        }
    }
}
