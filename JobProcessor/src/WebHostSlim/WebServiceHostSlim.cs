/*
 * Serves one service object over HttpListener. The constructor reflects over the object's
 * ServiceContract interfaces and builds a dispatcher per method, and each dispatcher checks its
 * method's parameters against its URI template. Open starts the listener and an accept loop in
 * which each callback hands the request to the thread pool and re-arms. DispatchWebRequest answers
 * Help pages, picks the matching dispatcher, authenticates when required, and invokes it inside a
 * thread-static OperationContext; any exception becomes a status code and an error body.
 * Parameters come from bound template variables or the request body, and results go out as JSON, a
 * raw stream, or an empty body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.WebHostSlim
{
    /// <summary>
    /// This wraps an HttpListener -- it is based roughly on WebServiceHost.
    /// Servers should use WebServiceHostSlim when possible to avoid triggering the
    /// slow windows initialization process for Windows Communication Foundation.
    /// </summary>
    public sealed class WebServiceHostSlim : IDisposable
    {
        /// <summary>
        /// Kept in reflection order, which also settles ties between equally good matches.
        /// </summary>
        private readonly List<WebInvokeDispatcher> dispatchers;
        /// <summary>
        /// Target of every invocation; it is also the object cast to IAuthenticationProvider for
        /// protected operations.
        /// </summary>
        private readonly object serviceInstance;
        private readonly Uri serviceBaseUri;
        /// <summary>
        /// Null while closed. Close clears it atomically, and the accept callback reads it to tell
        /// a shutdown from an error.
        /// </summary>
        private HttpListener listener;
        /// <summary>
        /// Creates a WebServiceHost capable of better performance.
        /// </summary>
        /// <param name="serviceInstance">ServiceContract interface implementation instance</param>
        /// <param name="serviceBaseUri">must be an "http://" or "https://" scheme</param>
        public WebServiceHostSlim(object serviceInstance, Uri serviceBaseUri)
        {
            if (serviceInstance == null) throw new ArgumentNullException("serviceInstance");
            if (serviceBaseUri == null) throw new ArgumentNullException("serviceBaseUri");
            if (serviceBaseUri.Scheme != Uri.UriSchemeHttp && serviceBaseUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new NotSupportedException("Only http or https scheme supported.");
            }

            // The attribute must be declared on the interface itself; GetInterfaces also returns
            // interfaces inherited through base types.
            var serviceContractTypes = serviceInstance.GetType().GetInterfaces()
                .Where(x => x.GetCustomAttributes(typeof(ServiceContractAttribute), false).Length > 0)
                .ToList();

            if (serviceContractTypes.Count == 0)
            {
                throw new InvalidOperationException("Service '" + serviceInstance.GetType().Name + "' does not implement a ServiceContract type.");
            }

            // multiple operations may have the same uriTemplate
            dispatchers = serviceContractTypes.SelectMany(x => x.GetMethods()).Select(mi => new WebInvokeDispatcher(mi, this)).Where(x => x.UriTemplate != null).ToList();

            // each contract has to have at least one operation
            if (dispatchers.Count == 0)
            {
                throw new InvalidOperationException("ContractDescription '{serviceContract.Name}' has zero operations; a contract must have at least one operation.");
            }

            this.serviceInstance = serviceInstance;
            this.serviceBaseUri = serviceBaseUri;
        }

        /// <summary>
        /// Optional serializer for bodies, results and error messages; when it is null,
        /// DataContractJsonConvert.Default is used.
        /// </summary>
        public IJsonConvert JsonConvert { get; set; }

        /// <summary>
        /// Start the HttpListener and register self for GetContextCallback.
        /// </summary>
        public void Open()
        {
            // Closing first means calling Open again replaces any listener that is already running
            // instead of adding a second one.
            Close();

            var uri = new UriBuilder(serviceBaseUri);
            if (EqualsIgnoreCase(uri.Host, "localhost"))
            {
                uri.Host = "*";
            }
            if (!uri.Path.EndsWith("/")) uri.Path += "/";

            var httpListener = new HttpListener();
            httpListener.Prefixes.Add(uri.ToString());
            try
            {
                httpListener.Start();
                // Assigned before BeginGetContext so the first callback's null check sees the host
                // as open.
                listener = httpListener;
                httpListener.BeginGetContext(GetContextCallback, httpListener);
            }
            catch (HttpListenerException httpListenerException) when (httpListenerException.ErrorCode == 32)
            {
                // Rethrown with a message that names the URL and port; other listener errors
                // propagate unchanged.
                throw new HttpListenerException(httpListenerException.ErrorCode, $"HTTP could not register URL {uri.ToString()} because TCP port {uri.Port} is being used by another application");
            }
            listener = httpListener;
        }

        public void Close()
        {
            // Interlocked.Exchange takes and clears the field in one step, so when Close runs
            // concurrently only one call stops the listener. Errors from Stop are ignored.
            var listenerToClose = Interlocked.Exchange(ref listener, null);
            if (listenerToClose != null)
            {
                try
                {
                    listenerToClose.Stop();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// One pass of the accept loop. Handing work to the thread pool keeps a slow operation from
        /// delaying the next accept.
        /// </summary>
        private void GetContextCallback(IAsyncResult ar)
        {
            // Close has already cleared the field, so the loop ends without calling EndGetContext.
            if (listener == null) return;
            var httpListener = (HttpListener)ar.AsyncState;
            try
            {
                var context = httpListener.EndGetContext(ar);
                ThreadPool.QueueUserWorkItem(DispatchWebRequest, context);
                // Re-arming follows the hand-off; if EndGetContext throws, the catch block re-arms
                // while the listener is still listening.
                httpListener.BeginGetContext(GetContextCallback, httpListener);
            }
            catch (Exception ex)
            {
                string errorMessage = ex.InnerException?.Message ?? ex.Message;
                Logger.LogError("[WebServiceHostSlim.GetContextCallback] Exception occured: " + errorMessage);

                // A null field means Close ran, so the failure is only logged as a stop. A
                // listener that still listens is re-armed; otherwise the loop ends.
                if (listener == null)
                    Logger.Log("HttpListener stopped.");
                else if (httpListener.IsListening)
                {
                    try
                    {
                        httpListener.BeginGetContext(GetContextCallback, httpListener);
                    }
                    catch (Exception rearmEx)
                    {
                        Logger.LogError("[WebServiceHostSlim.GetContextCallback] Exception occured: " + rearmEx.Message);
                    }
                }
            }

        }

        private void DispatchWebRequest(object state)
        {
            var context = (HttpListenerContext)state;
            try
            {
                var uri = context.Request.Url;
                // Checked before routing, so a URL whose last segment is Help always gets the
                // operation list, even when an operation template would also match it.
                if (HandledAsHelp(context))
                {
                    return;
                }

                // find an operation that matches the Url and method request (with the fewest bound uri template variables)
                var match = dispatchers.Select(x => new { Dispatcher = x, Match = x.Match(context.Request) })
                    .Where(x => x.Match != null).ToList().OrderBy(x => x.Match.BoundVariables.Count).FirstOrDefault();

                if (match != null)
                {
                    // make sure client is authenticated first
                    IPrincipal user = null;
                    if (match.Dispatcher.RequireAuthorization)
                    {
                        var authProvider = serviceInstance as IAuthenticationProvider;
                        // Thrown as a WebException with status 500, so the catch block below
                        // reports it as an internal error.
                        if (authProvider == null) throw new WebException(HttpStatusCode.InternalServerError, "IAuthenticationProvider is missing.");

                        user = authProvider.Authenticate(uri, context.Request.Headers);

                        // A null principal means the request is rejected: the response gets the
                        // provider's challenge header and status 401 with no body, and finally
                        // closes it.
                        if (user == null)
                        {
                            var authenticateHeaderValue = authProvider.GetAuthenticateHeaderValue(uri);
                            context.Response.AddHeader("WWW-Authenticate", authenticateHeaderValue);
                            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                            return;
                        }
                    }

                    // execute the operation via the processing pipeline
                    using (new OperationContext(user))
                    {
                        match.Dispatcher.Invoke(context, match.Match);
                    }

                }
                else
                {
                    // not found
                    throw new WebException(HttpStatusCode.NotFound, "Endpoint not found.");
                }
            }
            catch (Exception e)
            {
                try
                {
                    // Starts from the WebException's code, or 500 for other exceptions. Service
                    // exceptions arrive wrapped by MethodInfo.Invoke, so the inner exception
                    // decides the overrides below, e.g. an inner ArgumentException gives 400.
                    int statusCode = (int?)(e as WebException)?.StatusCode ?? (int)HttpStatusCode.InternalServerError;
                    string errorMessage = e.InnerException?.Message ?? e.Message;
                    Logger.Log("[WebServiceHostSlim.DispatchWebRequest] Exception occured: " + errorMessage);
                    Logger.LogError(e.InnerException?.StackTrace ?? e.StackTrace);

                    if (e.InnerException is InvalidOperationException || e.InnerException is ArgumentException)
                    {
                        statusCode = 400;
                    }
                    else if (e.InnerException is UnauthorizedAccessException)
                    {
                        statusCode = 403;
                    }

                    context.Response.StatusCode = statusCode;

                    // return error as json (or just text if not json client)
                    if ((context.Request.AcceptTypes?.Any(x => x == "application/json")) ?? false)
                    {
                        context.Response.ContentType = "application/json; charset=utf-8";
                        // Serializing the string produces a quoted JSON string literal rather than
                        // a bare message.
                        errorMessage = (JsonConvert ?? DataContractJsonConvert.Default).Serialize(errorMessage);
                    }
                    else
                    {
                        context.Response.ContentType = "text/plain";
                    }

                    var bytes = Encoding.UTF8.GetBytes(errorMessage);
                    using (context.Response.OutputStream)
                    {
                        // The length is set before the first write, because HttpListener sends
                        // headers once the body starts.
                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    context.Response.Close();
                }
                catch (Exception responseException)
                {
                    // A failure while writing the error response, for example after the operation
                    // already began writing, is only logged.
                    string responseErrorMessage = responseException.InnerException?.Message ?? responseException.Message;
                    Logger.LogError("[WebServiceHostSlim.DispatchWebRequest] Exception occured: " + responseErrorMessage);
                    Logger.LogError(responseException.InnerException?.StackTrace ?? responseException.StackTrace);
                }
            }
            finally
            {
                try
                {
                    // Closes every response, including the 401 path and successful invocations;
                    // errors are ignored because the response may already be closed.
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        private bool HandledAsHelp(HttpListenerContext context)
        {
            // Compares only the last path segment, ignoring case: "/svc/help" matches, but
            // "/svc/Help/" does not, because its last segment is "Help/".
            if (!EqualsIgnoreCase(context.Request.Url.Segments.Last(), "Help"))
            {
                return false;
            }

            var sb = new StringBuilder();
            sb.Append("<html><head><title>Help</title></head><body>");

            sb.Append("<ul>");
            foreach (var dispatcher in dispatchers)
            {
                // Escapes &, < and > so the method and template text show literally in the HTML
                // list.
                var text = (dispatcher.WebInvoke.Method + " " + dispatcher.WebInvoke.UriTemplate)
                    .Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;");
                sb.Append("<li>" + text + "</li>");
            }
            sb.Append("</ul>");

            sb.Append("</body></html>");

            context.Response.ContentType = "text/html";
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            using (context.Response.OutputStream)
            {
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
            return true;
        }

        /// <summary>
        /// Run a case-insensitive equals based on the invariant culture.
        /// </summary>
        private static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Compare(a, b, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        /// <summary>
        /// Binds one contract method to its URI template. Its constructor checks the signature,
        /// Match filters requests by method and template, and Invoke converts parameters, calls the
        /// method and writes the result.
        /// </summary>
        private class WebInvokeDispatcher
        {
            public readonly UriTemplateSlim UriTemplate;
            public readonly WebInvokeAttribute WebInvoke;
            public readonly MethodInfo MethodInfo;
            public readonly WebServiceHostSlim ServiceHost;
            /// <summary>
            /// True only when the method has a CategoryAttribute whose text is exactly
            /// "RequireAuthorization"; the comparison is case-sensitive.
            /// </summary>
            public readonly bool RequireAuthorization;

            public WebInvokeDispatcher(MethodInfo mi, WebServiceHostSlim serviceHost)
            {
                this.MethodInfo = mi;

                ServiceHost = serviceHost;

                var attributes = mi.GetCustomAttributes(false);

                var attr = attributes.OfType<WebInvokeAttribute>().FirstOrDefault();
                // Without WebInvoke, UriTemplate and WebInvoke stay null and the host discards
                // this dispatcher.
                if (attr != null)
                {
                    WebInvoke = attr;

                    this.UriTemplate = new UriTemplateSlim(attr.UriTemplate);

                    var pis = mi.GetParameters();

                    // validate the path template variables are input parameters with strings
                    foreach (var name in UriTemplate.PathSegmentVariableNames)
                    {
                        var pi = pis.FirstOrDefault(x => EqualsIgnoreCase(x.Name, name));
                        if (pi == null)
                        {
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' has a UriTemplate that expects a parameter named '{name}', but there is no input parameter with that name on the operation.");
                        }
                        if (pi.ParameterType != typeof(string))
                        {
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' has a path variable named '{pi.Name}' which does not have type 'string'.  Variables for UriTemplate path segments must have type 'string'.");
                        }
                    }

                    // validate the query string template variables are input parameters
                    foreach (var name in UriTemplate.QueryValueVariableNames)
                    {
                        var pi = pis.FirstOrDefault(x => EqualsIgnoreCase(x.Name, name));
                        if (pi == null)
                        {
                            throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' has a UriTemplate that expects a parameter named '{name}', but there is no input parameter with that name on the operation.");
                        }
                    }

                    // validate only one body to serialize
                    int numParametersWithoutWrapperElement = 0;
                    // Any parameter not named in the template is a body parameter. GET allows none
                    // and other methods allow one; e.g. POST Save(string id, Item a, Item b) with
                    // template "save/{id}" throws when b is reached.
                    for (int i = 0; i < pis.Length; i++)
                    {
                        var pi = pis[i];
                        bool isPath = UriTemplate.PathSegmentVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name));
                        bool isQuery = UriTemplate.QueryValueVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name));

                        if (!isPath && !isQuery)
                        {
                            if (EqualsIgnoreCase(WebInvoke.Method, "GET"))
                            {
                                throw new InvalidOperationException($"Operation '{mi.Name}' in contract '{mi.DeclaringType.Name}' uses GET, but also has body parameter '{pi.Name}'. GET operations cannot have a body. Either make the parameter '{pi.Name}' a UriTemplate parameter, or switch from WebGetAttribute to WebInvokeAttribute.");
                            }
                            if (++numParametersWithoutWrapperElement > 1)
                            {
                                throw new InvalidOperationException($"Operation '{mi.Name}' of contract '{mi.DeclaringType.Name}' specifies multiple request body parameters to be serialized without any wrapper elements. At most one body parameter can be serialized without wrapper elements. Either remove the extra body parameters or set the BodyStyle property on the WebGetAttribute/WebInvokeAttribute to Wrapped.");
                            }
                        }
                    }

                    var category = attributes.OfType<CategoryAttribute>().FirstOrDefault();
                    RequireAuthorization = category?.Category == "RequireAuthorization";
                }
            }

            public UriTemplateMatchSlim Match(HttpListenerRequest request)
            {
                // The HTTP method is compared first, ignoring case; the template is then matched
                // against the request URL relative to the service base URI.
                if (!EqualsIgnoreCase(request.HttpMethod, WebInvoke.Method)) return null;

                return UriTemplate.Match(ServiceHost.serviceBaseUri, request.Url);
            }

            public void Invoke(HttpListenerContext context, UriTemplateMatchSlim match)
            {
                object[] parameters = null;
                try
                {
                    parameters = PrepareParameters(context.Request, match);
                }
                catch (Exception ex)
                {
                    // A WebException keeps its own status; any other conversion failure, such as a
                    // malformed Guid, becomes 400.
                    if (ex is WebException) throw; // don't wrap any WebExceptions thrown in nested calls
                    throw new WebException(HttpStatusCode.BadRequest, ex.Message);
                }
                // Exceptions thrown by the service method come wrapped by reflection, and
                // DispatchWebRequest maps their status from the inner exception.
                var retVal = MethodInfo.Invoke(ServiceHost.serviceInstance, parameters);

                if (MethodInfo.ReturnType == typeof(void))
                {
                    // A void operation sends an empty body with the default status 200.
                    context.Response.ContentLength64 = 0;
                    return;
                }

                if (MethodInfo.ReturnType == typeof(Stream))
                {
                    context.Response.ContentType = "application/octet-stream";
                    // The returned stream and the output stream are both disposed after the copy,
                    // and the response goes out as octet-stream.
                    using (var zip = (Stream)retVal)
                    using (var output = context.Response.OutputStream)
                        zip.CopyTo(context.Response.OutputStream);
                    return;
                }

                // Every other return type is sent as JSON; with the default converter a null
                // result is sent as the literal null.
                var json = (ServiceHost.JsonConvert ?? DataContractJsonConvert.Default).Serialize(retVal);
                var bytes = Encoding.UTF8.GetBytes(json);

                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;

                using (var output = context.Response.OutputStream)
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Resolves each parameter in order of priority: a bound template value is converted to
            /// the parameter's type, an absent query variable gets the type's default, and anything
            /// else is read from the request body.
            /// </summary>
            private object[] PrepareParameters(HttpListenerRequest request, UriTemplateMatchSlim match)
            {
                var pis = MethodInfo.GetParameters();
                var parameters = new object[pis.Length];
                for (int i = 0; i < pis.Length; i++)
                {
                    var pi = pis[i];
                    // When a variable has several values, only the first one is used.
                    var value = match.BoundVariables.GetValues(pi.Name)?.FirstOrDefault();
                    if (value != null)
                    {
                        if (pi.ParameterType == typeof(TimeSpan))
                        {
                            // Tries the .NET format such as "01:30:00" first, then the XML
                            // duration form such as "PT1H30M".
                            if (!TimeSpan.TryParse(value, out TimeSpan ts))
                            {
                                ts = System.Xml.XmlConvert.ToTimeSpan(value);
                            }
                            parameters[i] = ts;
                        }
                        else if (pi.ParameterType == typeof(Guid))
                        {
                            parameters[i] = System.Xml.XmlConvert.ToGuid(value);
                        }
                        else if (pi.ParameterType == typeof(DateTimeOffset))
                        {
                            // Whitespace is tolerated and RoundtripKind keeps the offset given in
                            // the text.
                            parameters[i] = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind);
                        }
                        else if (pi.ParameterType == typeof(byte[]))
                        {
                            parameters[i] = Convert.FromBase64String(value);
                        }
                        else if (pi.ParameterType == typeof(Uri))
                        {
                            parameters[i] = new Uri(value, UriKind.RelativeOrAbsolute);
                        }
                        else
                        {
                            // Other types go through Convert.ChangeType, which handles primitives
                            // such as int or bool; a failure reaches Invoke and becomes 400.
                            parameters[i] = Convert.ChangeType(value, pi.ParameterType);
                        }
                    }
                    else if (match.Template.QueryValueVariableNames.Any(x => EqualsIgnoreCase(x, pi.Name)))
                    {
                        // it's a named query string variable and is not provided (it's optional)
                        parameters[i] = DefaultValue(pi.ParameterType);
                    }
                    else
                    {
                        // GET and HEAD carry no body, so a parameter that is still unbound here
                        // cannot be filled and the request gets 400.
                        if (EqualsIgnoreCase(WebInvoke.Method, "GET") || EqualsIgnoreCase(WebInvoke.Method, "HEAD"))
                        {
                            throw new WebException(HttpStatusCode.BadRequest, "parameter " + pi.Name + " is missing.");
                        }
                        if (pi.ParameterType == typeof(Stream))
                        {
                            // The raw request stream is passed through unread, and the service
                            // method consumes it.
                            parameters[i] = request.InputStream;
                        }
                        else
                        {
                            // Only an exact "application/xml" content type is rejected; every
                            // other content type is read as JSON.
                            if (request.ContentType == "application/xml") throw new WebException(HttpStatusCode.UnsupportedMediaType, "application/xml content not supported");
                            using (var sr = new StreamReader(request.InputStream, Encoding.UTF8))
                            {
                                var json = sr.ReadToEnd();
                                // An empty body yields the parameter type's default instead of a
                                // deserialization error.
                                if (string.IsNullOrEmpty(json))
                                {
                                    parameters[i] = DefaultValue(pi.ParameterType);
                                    continue;
                                }

                                parameters[i] = (ServiceHost.JsonConvert ?? DataContractJsonConvert.Default).Deserialize(json, pi.ParameterType);
                            }
                        }
                    }
                }
                return parameters;
            }

            private static object DefaultValue(Type t)
            {
                // Reference types get null; value types get their zero-initialized instance
                // through Activator.
                if (!t.IsValueType) return null;
                return Activator.CreateInstance(t);
            }
        }

        [Serializable]
        private class WebException : Exception
        {
            public WebException(HttpStatusCode code, string message) : base(message)
            {
                StatusCode = code;
            }

            public HttpStatusCode StatusCode { get; }
        }

        private class DataContractJsonConvert : IJsonConvert
        {
            /// <summary>
            /// Shared stateless instance that uses Newtonsoft.Json with its default settings.
            /// </summary>
            public static readonly IJsonConvert Default = new DataContractJsonConvert();

            public object Deserialize(string json, Type type)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject(json, type);
            }

            public string Serialize(object obj)
            {
                if (obj == null)
                {
                    // Returns the JSON literal null explicitly for a null object.
                    return "null";
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            }
        }

        /// <summary>
        /// Exposes the authenticated principal to service code while an operation runs. The context
        /// is thread-static, so Current is null outside Invoke and RemoteUser is null for
        /// operations that skip authorization.
        /// </summary>
        public sealed class OperationContext : IDisposable
        {
            [ThreadStatic]
            private static OperationContext current;
            public OperationContext(IPrincipal remoteUser)
            {
                RemoteUser = remoteUser;
                // Constructing a context replaces any current one on this thread; Dispose sets the
                // field to null instead of restoring an earlier context.
                current = this;
            }
            public static OperationContext Current
            {
                get { return current; }
            }
            public IPrincipal RemoteUser { get; }
            public void Dispose()
            {
                current = null;
            }
        }

        /// <summary>
        /// Implemented by the service object when any operation requires authorization.
        /// Authenticate returns null to reject a request, and the header value is sent in
        /// WWW-Authenticate.
        /// </summary>
        public interface IAuthenticationProvider
        {
            string GetAuthenticateHeaderValue(Uri requestUri);
            IPrincipal Authenticate(Uri requestUri, NameValueCollection headers);
        }

        /// <summary>
        /// Pluggable through the host's JsonConvert property; it must handle the string error
        /// messages as well as results and request bodies.
        /// </summary>
        public interface IJsonConvert
        {
            string Serialize(object obj);
            object Deserialize(string json, Type type);
        }
    }
}
