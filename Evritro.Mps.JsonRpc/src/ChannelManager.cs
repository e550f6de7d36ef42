/*
 * Carries method calls between processes as JSON-RPC messages. On the client, JsonRpcClientChannel
 * hands out a Remoting transparent proxy. Each call on it becomes a JsonRpcRequest holding the
 * method name and named in-arguments, goes out through an IJsonRpcExchange, and comes back as a
 * return value or a thrown JsonRpcException. On the server, JsonRpcServiceHost finds the method by
 * name, converts the arguments and invokes the service, packing any failure into an error that
 * carries a base64 exception image. Logger, Defaults, SessionSelector and Utilities supply
 * logging, JSON settings, route-based session choice and IPv4 helpers.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Proxies = System.Runtime.Remoting.Proxies;
using Messaging = System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace Evritro.Mps.JsonRpc
{
    /// <summary>
    /// The context for a channel operation
    /// </summary>
    public sealed class ChannelOperationContext : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own current context, so hooks are seen only by proxy
        /// calls made on the thread that created the context.
        /// </summary>
        [ThreadStatic]
        static ChannelOperationContext _current;

        /// <summary>
        /// Creating a context makes it current for this thread at once and replaces any context
        /// already current; a using block limits it to the calls inside.
        /// </summary>
        public ChannelOperationContext()
        {
            _current = this;
        }

        public static ChannelOperationContext Current => _current;

        /// <summary>
        /// Invoked before sending a request to the peer node
        /// </summary>
        public Action<JsonRpcRequest> BeforeSendingRequest { get; set; }

        /// <summary>
        /// Invoked after receiving a response from the peer node
        /// </summary>
        public Action<JsonRpcResponse> AfterReceivingResponse { get; set; }

        public void Dispose()
        {
            // Clears Current outright rather than restoring an earlier context, so with nested
            // contexts, disposing the inner one leaves the thread with none.
            _current = null;
        }
    }

    /// <summary>
    /// JsonRpcBase message acts as the super-class of all messages exchanging
    /// </summary>
    public abstract class JsonRpcBase
    {
        static int _runningId;

        public static int NextId()
        {
            int id;
            // Interlocked.Increment wraps from int.MaxValue to int.MinValue and climbs back
            // through the negatives. When it reaches 0 the loop increments again, so 0 is never
            // handed out; for example, -1 is followed by 1.
            do
            {
                id = Interlocked.Increment(ref _runningId);
            } while (id == 0);
            return id;
        }
     
        public int Id { get; set; }
    }

    /// <summary>
    /// Represents a JSON RPC request
    /// </summary>
    public class JsonRpcRequest : JsonRpcBase
    {                
        public JsonRpcRequest()
        {
            Id = NextId();
        }

        public string Method { get; set; }
        /// <summary>
        /// Arguments are keyed by parameter name, not by position; the host matches them by name
        /// and ignores extra keys.
        /// </summary>
        public Dictionary<string, object> Params { get; set; }        
    }
        

    /// <summary>
    /// Represents a JSON RPC response
    /// </summary>
    public class JsonRpcResponse<T> : JsonRpcBase, IJsonRpcError
    {        
        public T Result { get; set; }        
        public JsonRpcError Error { get; set; }
    }

    /// <summary>
    /// The untyped message both ends work with: the host fills Error or Result, and the client
    /// proxy reads both.
    /// </summary>
    public class JsonRpcResponse : JsonRpcBase
    {
        public object Result { get; set; }
        public JsonRpcError Error { get; set; }
    }
        

    public class JsonRpcError
    {
        /// <summary>
        /// The client treats an error as real only if Code differs from the enum default or Message
        /// is non-empty.
        /// </summary>
        public JsonRpcErrorCode Code { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// For ServerError responses, the host puts a base64 BinaryFormatter image of the thrown
        /// exception here, or null when it could not be serialized.
        /// </summary>
        public object Data { get; set; }
    }    
    
    [Serializable]
    public class JsonRpcException : Exception
    {
        public const int ErrorCodeNoClientSession = 1;

        /// <summary>
        /// Holds the numeric error code of the response; GetObjectData and the serialization
        /// constructor keep it across binary round trips.
        /// </summary>
        public int Code { get; set; }

        public JsonRpcException()
        {
        }

        public JsonRpcException(string message) : base(message)
        {
        }

        public JsonRpcException(string message, Exception inner) : base(message, inner)
        {
        }

        protected JsonRpcException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            // Reads back the "Code" entry written by GetObjectData; the two names must match or
            // deserialization throws.
            this.Code = info.GetInt32("Code");
        }

        public override void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Code", this.Code);
        }

        internal static string TrySerializeException(Exception e)
        {
            // Serializes the exception graph, inner exceptions included, to base64 so it can
            // travel as a JSON string. Any failure, such as a non-serializable member, yields null
            // instead of an exception.
            var f = new BinaryFormatter();
            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    f.Serialize(ms, e);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch
            {
                //ignore any serialization error
            }
            return null;
        }

        internal static Exception TryDeserializeException(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return null;

            // The binder rejects any type outside its list while the graph is read, so an image
            // that holds other types fails and ends in the catch below.
            var f = new BinaryFormatter { Binder = new ExceptionSerializationBinder() };
            try
            {
                using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(base64)))
                {
                    return f.Deserialize(ms) as Exception;
                }
            }
            catch
            {
                //ignore any deserialization error
            }
            // Null leaves the client's JsonRpcException without an inner exception; its message
            // and code still come from the response.
            return null;
        }

        /// <summary>
        /// Restricts deserialization to exception types and the simple types they carry
        /// </summary>
        sealed class ExceptionSerializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the type without throwing on a miss. An unknown or disallowed type then
                // raises SerializationException, which aborts the whole Deserialize call.
                var type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || IsAllowed(type) == false)
                    throw new SerializationException("Type '" + typeName + "' is not allowed.");
                return type;
            }

            static bool IsAllowed(Type type)
            {
                // Arrays are judged by their element type, recursively, so string[] and int[][]
                // pass while object[] does not.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());

                // Allows exception types, primitives, enums, string, decimal and DateTime, plus
                // the one dictionary type named by full name, which backs Exception.Data on the
                // .NET Framework.
                return typeof(Exception).IsAssignableFrom(type)
                    || type.IsPrimitive || type.IsEnum
                    || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                    || type.FullName == "System.Collections.ListDictionaryInternal";
            }
        }
    }
        
    public class ConnectionSessionEventArgs : EventArgs
    {
        public ConnectionSessionEventArgs(IConnectionSession session)
        {
            Session = session;
        }

        public IConnectionSession Session { get; private set; }
    }

    public class SessionRejectedEventArgs : EventArgs
    {
        public SessionRejectedEventArgs(SessionRejectionReason reason)
        {
            Reason = reason;
        }

        public SessionRejectionReason Reason { get; }
    }

    /// <summary>
    /// Creates the proxy of Json RPC channel that marshals calls through Remoting
    /// </summary>
    /// <typeparam name="T">The type of JSON-RPC service interface</typeparam>
    public sealed class JsonRpcClientChannel<T> where T : class
    {
        public JsonRpcClientChannel(IJsonRpcExchange jsonRpcExchange)
        {
            // The check runs on every construction and throws before the proxy is created.
            if (typeof(T).IsInterface == false)
                throw new ArgumentException("T must be an interface of the service");

            JsonRpcExchange = jsonRpcExchange ?? throw new ArgumentNullException(nameof(jsonRpcExchange));
            // GetChannel hands out this proxy's transparent proxy, so every call made through it
            // uses this exchange.
            ChannelProxyInstance = new ChannelProxy(this);
        }

        /// <summary>
        /// Asks the session host for an exchange bound to the routing key, with AnyMatched as the
        /// default selection rule.
        /// </summary>
        public JsonRpcClientChannel(
            IConnectionSessionHost sessionHost,
            string routingKey,
            RouteSelection routeSelection = RouteSelection.AnyMatched)
            : this(sessionHost.GetJsonRpcExchange(routingKey, routeSelection))
        {
        }

        ChannelProxy ChannelProxyInstance { get; }

        IJsonRpcExchange JsonRpcExchange { get; }

        /// <summary>
        /// Gets an instance of <typeparamref name="T"/> that encapsulates the remote-calling to the service
        /// </summary>
        /// <returns></returns>
        public T GetChannel()
        {
            // Each member call on the returned object reaches ChannelProxy.Invoke on the calling
            // thread and waits for SendToRemote to return.
            return (T)ChannelProxyInstance.GetTransparentProxy();
        }

        class ChannelProxy : Proxies.RealProxy
        {
            readonly JsonRpcClientChannel<T> _channelManager;

            public ChannelProxy(JsonRpcClientChannel<T> channelManager) : base(typeof(T))
            {
                _channelManager = channelManager;
            }

            public override Messaging.IMessage Invoke(Messaging.IMessage msg)
            {
                try
                {
                    var mc = (Messaging.IMethodCallMessage)msg;                    
                    var req = new JsonRpcRequest()  { Method = mc.MethodName, Params = GetArguments(mc)};
                    // Both hooks come from the context current on this thread; an exception thrown
                    // by a hook aborts the call and reaches the caller.
                    OnBeforeSendingRequest(req);             

                    var resp = _channelManager.JsonRpcExchange.SendToRemote(req);

                    OnAfterReceivingResponse(resp);

                    // Out arguments are passed as null with a count of 0, so only the return value
                    // comes back to the caller.
                    return new Messaging.ReturnMessage(GetResult(resp, mc), null, 0, null, mc);
                }
                catch (Exception e)
                {
                    // Wrapping the exception in a ReturnMessage makes the transparent proxy
                    // rethrow it from the caller's own call. Failures in sending, in the hooks or
                    // in GetResult all surface this way.
                    return new Messaging.ReturnMessage(e, msg as Messaging.IMethodCallMessage);
                }
            }
            
            void OnBeforeSendingRequest(JsonRpcRequest request)
            {
                ChannelOperationContext.Current?.BeforeSendingRequest?.Invoke(request);
            }

            void OnAfterReceivingResponse(JsonRpcResponse response)
            {
                ChannelOperationContext.Current?.AfterReceivingResponse?.Invoke(response);
            }

            static object GetResult(JsonRpcResponse response, Messaging.IMethodCallMessage methodCall)
            {
                if (response.Error != null)
                {
                    // An Error with the default Code and a null or empty Message counts as success
                    // and falls through to the result conversion.
                    if (response.Error.Code != default(JsonRpcErrorCode) || string.IsNullOrEmpty(response.Error.Message) == false)
                    {
                        // Rebuilds the server's exception from the base64 Data where possible and
                        // attaches it as the inner exception. The thrown exception carries the
                        // server message, or empty text, and the numeric code.
                        var e = JsonRpcException.TryDeserializeException(response.Error.Data as string);
                        throw new JsonRpcException(response.Error.Message ?? "", e)
                        {
                            Code = (int)response.Error.Code
                        };
                    }
                }

                var returnType = GetReturnType(methodCall);
                // Void methods, and calls whose MethodBase is not a MethodInfo, return null
                // without reading Result.
                if (returnType != typeof(void) && returnType != null)
                {
                    var r = response.Result;
                    // a primitive result is read from JSON as long, double or string: convert it as a token
                    if (r != null && !(r is JToken) && !returnType.IsInstanceOfType(r))
                        r = JToken.FromObject(r);
                    // Anything not already of the return type ends up as a JToken here and goes
                    // through ToObject. For example, a Result read as long 5 for an int method
                    // becomes JToken 5, then int 5.
                    if(r is JToken jt)
                    {
                        r = jt.ToObject(returnType);
                    }
                    if (returnType == typeof(JToken) && r != null)  // this allows JsonRpcClientChannel.GetChannel().Function<JToken> accept type-less object
                        return JToken.FromObject(r);

                    return r;
                }

                return null;
            }

            static Type GetReturnType(Messaging.IMethodCallMessage methodCall)
            {
                if (methodCall.MethodBase is MethodInfo mi)
                    return mi.ReturnType;

                return null;
            }

            static Dictionary<string, object> GetArguments(Messaging.IMethodCallMessage methodCall)
            {
                var args = new Dictionary<string, object>();
                // Only in-arguments are sent, keyed by their parameter names; out parameters get
                // no entry.
                for (var i = 0; i < methodCall.InArgCount; i++)
                {
                    var arg = methodCall.GetInArg(i);
                    args[methodCall.GetInArgName(i)] = arg;
                }

                return args;
            }
        }
    }

    /// <summary>
    /// Handles request and response message over Json RPC protocol
    /// </summary>
    public sealed class JsonRpcServiceHost<T> : IJsonRequestHandler
    {
        readonly T _service;

        /// <summary>
        /// Built once per T from T and every interface it inherits, keyed by method name. Overloads
        /// share a name, so only the first method found for each name can be called remotely.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> DispatchMap = new[] { typeof(T) }
            .Union(typeof(T).GetInterfaces())
            .SelectMany(iface => iface.GetMethods())
            .GroupBy(m => m.Name)
            .ToDictionary(g => g.Key, g => g.First());

        static JsonRpcServiceHost()
        {
            // A non-interface T makes this throw, so the first use of JsonRpcServiceHost<T> fails
            // with TypeInitializationException.
            if (typeof(T).IsInterface == false)
                throw new ArgumentException("T must be an interface of the service");
        }

        public JsonRpcServiceHost(T server)
        {
            _service = server;
        }

        JsonRpcResponse IJsonRequestHandler.Process(JsonRpcRequest request)
        {
            // An unknown or null method name yields null rather than an error response, leaving
            // the reply to whoever called Process.
            if (DispatchMap.TryGetValue(request.Method ?? "", out var mi) == false)
            {
                return null;
            }

            var response = new JsonRpcResponse() { Id = request.Id };
            object[] args;
            try
            {
                args = GetArguments(mi, request.Params);
            }
            catch(Exception e)
            {
                // Any failure to find or convert arguments, including a missing name, becomes
                // InvalidParams, and the service is never called.
                response.Error = new JsonRpcError()
                {
                    Code = JsonRpcErrorCode.InvalidParams,
                    Message = "Rpc argument names/types not matched - " + e.Message,
                };
                return response;
            }

            try
            {
                response.Result = mi.Invoke(_service, args);
            }
            catch (Exception e)
            {
                // pick up inner exception inside TargetInvocationException, if availble
                if (e is TargetInvocationException) e = e.InnerException ?? e;
                // TargetInvocationException is unwrapped first, so the message and the serialized
                // exception are the ones thrown by the service itself; the client rebuilds them in
                // GetResult.
                response.Error = new JsonRpcError()
                {
                    Code = JsonRpcErrorCode.ServerError,
                    Message = e.Message,
                    Data = JsonRpcException.TrySerializeException(e)
                };
            }

            return response;
        }

        object[] GetArguments(MethodInfo mi, Dictionary<string, object> parameters)
        {
            // The shared DeserializationSettings, with TypeNameHandling None, drive every token
            // conversion below.
            var serializer = Newtonsoft.Json.JsonSerializer.Create(Defaults.DeserializationSettings);

            var actualParameters = new List<object>();
            object param = null;

            foreach (var p in mi.GetParameters())
            {
                // A null Params dictionary or a missing name throws, so only parameterless methods
                // can be called without arguments.
                if (parameters?.TryGetValue(p.Name, out param) != true)
                {
                    throw new KeyNotFoundException("argument '" + p.Name + "' not found.");
                }

                // Objects and arrays arrive as JSON tokens and are deserialized straight into the
                // parameter type.
                if (param is JObject jo)
                {
                    param = jo.ToObject(p.ParameterType, serializer);
                    actualParameters.Add(param);
                    continue;
                }
                else if (param is JArray jaOrigin)
                {
                    param = jaOrigin.ToObject(p.ParameterType, serializer);
                    actualParameters.Add(param);
                    continue;
                }
                else if (param != null)
                {
                    // handle primitive, value type and custom converter
                    var paramType = param.GetType();
                    if (p.ParameterType.IsInstanceOfType(param) == false)
                    {
                        // Three converters are tried in turn, each only if the one before it
                        // threw: a JValue conversion (for example long 5 to int 5), then
                        // Convert.ChangeType, then the parameter type's TypeConverter.
                        try
                        {
                            // JToken supports primitive, value type and enum with implicit converters
                            param = new JValue(param).ToObject(p.ParameterType, serializer);
                        }
                        catch
                        {
                            // as param type is of value type, Convert.ChangeType can cover more type gap
                            try
                            {
                                param = Convert.ChangeType(param, p.ParameterType);
                            }
                            catch
                            {
                                // try with custom-defined converter
                                var converter = TypeDescriptor.GetConverter(p.ParameterType);

                                // If no converter applies, param keeps its original value and
                                // type. mi.Invoke then throws, and the caller sees ServerError
                                // rather than InvalidParams.
                                if (param != null && converter.CanConvertFrom(paramType))
                                {
                                    param = converter.ConvertFrom(param);
                                }
                            }
                        }
                    }
                }

                actualParameters.Add(param);
            }

            return actualParameters.ToArray();
        }
    }

    public class LogData
    {
        public LogData(LogLevel level, string message)
        {
            // Date is the local time with offset at construction, not when the entry is written.
            Date = DateTimeOffset.Now;
            Level = level;
            Message = message;
        }

        /// <summary>
        /// Gets the date of the log
        /// </summary>
        public DateTimeOffset Date { get; private set; }

        /// <summary>
        /// Gets the level of the log
        /// </summary>
        public LogLevel Level { get; private set; }

        /// <summary>
        /// Gets the message of the log
        /// </summary>
        public string Message { get; private set; }
    }

    public sealed class Logger : IJsonRpcLogger
    {        
        /// <summary>
        /// The single Logger instance; the static Info, Warning and Error helpers all write through
        /// it.
        /// </summary>
        public static readonly IJsonRpcLogger Current = new Logger();

        /// <summary>
        /// Redirect the log to some external function
        /// </summary>
        public static Action<LogData> Redirect { get; set; }

        void IJsonRpcLogger.Log(LogData logData)
        {
            // When Redirect is set it receives every entry and trace output gets none; otherwise
            // the entry goes to the trace logger, which writes only if its switch is on.
            if (Redirect != null)
            {
                Redirect(logData);
                return;
            }

            _traceLogger.Log(logData);
        }

        private readonly TraceLogger _traceLogger = new TraceLogger();

        static void Log(LogLevel level, string format, params object[] args)
        {
            try
            {
                // With no arguments the format is used verbatim, so text containing braces logs
                // without string.Format throwing. With arguments, a bad format throws and is
                // reported below.
                var msg = args.Length == 0 ? format : string.Format(format, args);
                Current.Log(new LogData(level, msg));
            }
            catch(Exception c)
            {
                // Failures in formatting or in the Redirect delegate go to a fresh TraceLogger,
                // which bypasses Redirect.
                new TraceLogger().Log(new LogData(LogLevel.Error, "Exception in logging: " + c.Message));
            }
        }

        public static void Info(string format, params object[] args)
        {
            Log(LogLevel.Info, format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Log(LogLevel.Warn, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Log(LogLevel.Error, format, args);
        }
    }

    sealed internal class TraceLogger : IJsonRpcLogger
    {
        /// <summary>
        /// The default value "0" keeps tracing off unless the application configuration enables the
        /// "jsonrpc" switch.
        /// </summary>
        static readonly System.Diagnostics.BooleanSwitch Switch = new System.Diagnostics.BooleanSwitch("jsonrpc", string.Empty, "0");

        public const string Category = "jsonrpc";

        public void Log(LogData logData)
        {
            if (Switch.Enabled)
            {
                System.Diagnostics.Trace.WriteLine("[" + logData.Level + "] " + logData.Message, Category);
            }
        }
    }

    /// <summary>
    /// Global default for JSON RPC
    /// </summary>
    public static class Defaults
    {                
        /// <summary>
        /// Output settings: indented, ISO dates in UTC, null members left out, and reference loops
        /// cut instead of throwing.
        /// </summary>
        public static JsonSerializerSettings SerializationSettings { get; set; } = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,                                                  
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore                             
        };

        /// <summary>
        /// Read by JsonRpcServiceHost for every argument conversion; replacing the object affects
        /// all later calls in the process.
        /// </summary>
        public static JsonSerializerSettings DeserializationSettings { get; set; } = new JsonSerializerSettings()
        {                        
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            TypeNameHandling = TypeNameHandling.None,            
        };
    }

    /// <summary>
    /// Provides support to select a session by route
    /// </summary>
    public class SessionSelector
    {
        public SessionSelector()
        {
            // Environment.TickCount is the default source of the number SelectSession uses to pick
            // among several matches; the setter lets another source, such as a fixed sequence,
            // replace it.
            NextNumberGenerator = () => Environment.TickCount;
        }
        public Func<int> NextNumberGenerator { private get; set; }

        public string SelectSession(IConnectionSessionHost sessionHost, string route, RouteSelection routeSelection)
        {
            // A null, empty or whitespace route never selects a session.
            if (string.IsNullOrWhiteSpace(route))
                return null;

            if (routeSelection == RouteSelection.Exact)
            {
                if (sessionHost.ContainsSession(route) == false)
                    return null;

                return route;
            }

            // Other modes take every session name that starts with the route, ignoring case, in
            // the order ListSessions returns them. For example, route "printer" matches
            // "Printer-01" and "printer-02".
            var candidates = sessionHost.ListSessions().Where(x => x.StartsWith(route, StringComparison.OrdinalIgnoreCase)).ToList();

            // For AnyMatched with several candidates, the index is the absolute value of the
            // number modulo the count. For example, tick 1003 with 3 candidates gives index 1, and
            // a tick of -7 gives -1 and then 1.
            if (routeSelection == RouteSelection.AnyMatched && candidates.Count > 1)
            {
                // round-robin selection
                var chosenIndex = Math.Abs(NextNumberGenerator() % candidates.Count);
                return candidates[chosenIndex];

            }

            // A single candidate, or any other selection mode, takes the first match; no match
            // gives null.
            return candidates.FirstOrDefault();
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// Gets an IP address from any of network interfaces as long as it matches the local address
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static IPAddress GetIPv4FromNetworkInterfaces(IPAddress ip)
        {
            // Null and IPv4 addresses come back unchanged, and an IPv4-mapped IPv6 address is
            // unwrapped directly.
            if (ip == null || ip.AddressFamily == AddressFamily.InterNetwork)
                return ip;

            if (ip.IsIPv4MappedToIPv6)
            {
                return ip.MapToIPv4();
            }

            // For other IPv6 addresses, the first up interface that owns the address supplies its
            // first IPv4 unicast address. The result is null when that interface has none or no
            // interface owns the address.
            foreach (var i in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
            {
                var ips = i.GetIPProperties().UnicastAddresses.Select(x => x.Address).ToList();

                if (ips.Contains(ip))
                {
                    return ips.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a cidr-formatted subnet (e.g. 192.168.0.0/24) , calculated from local address
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static string GetSubnetFromLocalAddress(IPAddress ip)
        {
            foreach (var i in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up))
            {
                foreach (var a in i.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var ipNetwork = GetNetworkAddress(ip, a.IPv4Mask);
                        var localNetwork = GetNetworkAddress(a.Address, a.IPv4Mask);
                        if (ipNetwork.Equals(localNetwork))
                        {
                            return localNetwork + "/" + GetSubnetPrefixBits(a.IPv4Mask);
                        }
                    }
                }
            }

            return null;
        }

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            // Both must be of the same family, 4 or 16 bytes, so mixing IPv4 and IPv6 throws.
            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddressBytes = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkAddressBytes.Length; i++)
            {
                networkAddressBytes[i] = (byte)(ipAdressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddressBytes);
        }

        /// <summary>
        /// Gets the count of prefixed bits (ie. count of 1s) from given subnet mask
        /// </summary>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static int GetSubnetPrefixBits(IPAddress mask)
        {
            var bytes = mask.GetAddressBytes();
            var count = 0;
            foreach (byte b in bytes)
            {
                var currentMask = 0x80;
                while (true) // for each bit in the byte we're considering
                {
                    if ((currentMask & b)==0) // stop when we encounter the first bit that is 0
                        return count;

                    count++;
                    // move the current bit over one for the next comparison
                    currentMask >>= 1;
                    if (currentMask == 0) // (did the bit just move out of the byte?)
                        break;
                }
            }

            return count;
        }

        public static IPAddress FromSubnetPrefixBits(int bits)
        {
            if (bits < 0 || bits > 32)
                throw new ArgumentException("bits must be in the range of [0,32]");

            // Sets the top bits of a 32-bit pattern, e.g. 20 bits give 0xFFFFF000; with 32 bits
            // the value is negative as an int but holds the same bits.
            var rawAddress = 0;
            for (var i = 0; i < bits; i++)
                rawAddress |= 1 << (31 - i);

            // HostToNetworkOrder makes the value big-endian and GetBytes writes it out in host
            // order, so on either endianness 20 bits yield the bytes 255.255.240.0.
            return new IPAddress(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(rawAddress)));
        }

        /// <summary>
        /// Determines if the ip is presented in subnet that is described in CIDR string
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="cidr">The subnet address is cidr-formatted (e.g. 192.168.0.0/24)</param>
        /// <returns></returns>
        public static bool IsIpInSubnet(IPAddress ip, string cidr)
        {
            var parts = cidr.Split('/');
            var subnet = TryParseIPv4(parts[0]);
            // The part before the slash must parse as IPv4 and the part after as a prefix from 0
            // to 32; otherwise, including when the slash is missing, the result is false.
            if (subnet == null || parts.Length < 2 || int.TryParse(parts[1], out var bits) == false || bits < 0 || bits > 32)
                return false;

            // IPv4-mapped IPv6 addresses are compared as IPv4, and other IPv6 addresses never
            // match.
            if (ip.IsIPv4MappedToIPv6)
                ip = ip.MapToIPv4();
            if (ip.AddressFamily != AddressFamily.InterNetwork)
                return false;

            var mask = FromSubnetPrefixBits(bits);
            return GetNetworkAddress(ip, mask).Equals(subnet);
        }

        public static IPAddress TryParseIPv4(string ipv4)
        {
            if (IPAddress.TryParse(ipv4, out var address) && address.AddressFamily == AddressFamily.InterNetwork)
                return address;

            return null;
        }        

        /// <summary>
        /// Gets the local endpoint from a target URI by creating a socket to it then resolving the local endpoint
        /// </summary>
        /// <param name="targetUri">e.g. "http://www.google.com" to retrive local endpoint on accessing Google service</param>
        /// <param name="timeoutMilliseconds">The timeout for the operation</param>
        /// <returns>An returned IP address that is the local endpoint of the socket accessing the target URI. If an error occurs, null</returns>
        public static IPAddress GetLocalEndpoint(string targetUri, int timeoutMilliseconds=2000)
        {
            if (string.IsNullOrEmpty(targetUri))
                return null;

            if (!Uri.TryCreate(targetUri, UriKind.Absolute, out Uri uri))
                return null;

            try
            {
                string targetHost = uri.DnsSafeHost;
                string scheme = uri.Scheme.ToLower();
                // Uri.Port is -1 only for schemes with no known default port; then https and wss
                // fall back to 443 and anything else to 80.
                int port = (uri.Port > 0) ? uri.Port : ((scheme == "https" || scheme == "wss") ? 443 : 80);
                using (var tc = new TcpClient())
                {
                    var t = tc.ConnectAsync(targetHost, port);
                    // Blocks until either the connect or the delay finishes. A connect that
                    // finished but failed leaves Connected false and takes the log branch.
                    if(Task.WhenAny(t, Task.Delay(timeoutMilliseconds)).Result == t && tc.Connected)
                    {
                        return (tc.Client.LocalEndPoint as IPEndPoint)?.Address;
                    }
                    else
                    {
                        Logger.Info($"[Utilities.GetLocalEndpoint] Cannot connect to {targetHost}:{port} in {timeoutMilliseconds}ms");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("[Utilities.GetLocalEndpoint] Return null. Unable to connect to " + targetUri + ", " + e.Message);
            }

            // A bad URI, a timeout, a failed connect or an exception all end in null.
            return null;
        }

        /// <summary>
        /// Gets an IP address of the local machine.  Takes a best guess in cases where there are multiple network interfaces
        /// </summary>
        /// <returns>
        /// Attemps to return the first NIC with a gateway address, using the first unicast address associated with that NIC
        /// if unable to determine a viable NIC, returns the first unicast address associated with the localhost DNS name.
        /// as a last resort, returns the loopback address
        /// </returns>
        public static IPAddress GetLocalIpAddress()
        {
            try
            {
                // Up interfaces are tried non-wireless first and Wireless80211 last; OrderBy is
                // stable, so enumeration order holds within each group.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(x => x.OperationalStatus == OperationalStatus.Up)
                    .OrderBy(x => x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 2 : 1))
                {
                    if (nic.GetIPProperties().GatewayAddresses.Count > 0)
                    {
                        // Only an interface with at least one gateway qualifies; from it, IPv4
                        // addresses are preferred over others and the first one is returned.
                        var firstUnicastAddress = nic.GetIPProperties().UnicastAddresses
                            .Select(x => x.Address)
                            .OrderBy(x => x.AddressFamily == AddressFamily.InterNetwork ? 1 : 2)
                            .FirstOrDefault();
                        if (firstUnicastAddress != null)
                        {
                            Logger.Info($"[Utilities.GetLocalIpAddress] Return {firstUnicastAddress} from network {nic.Name}");
                            return firstUnicastAddress;
                        }
                    }
                }

                // With no qualifying interface, the first address resolved for the host name is
                // used, or loopback when that list is empty.
                return Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault() ?? IPAddress.Loopback;
            }
            catch (Exception e)
            {
                Logger.Info("[Utilities.GetLocalIpAddress] Return local loopback due to exception " + e.Message);
            }

            return IPAddress.Loopback;
        }
    }
}
