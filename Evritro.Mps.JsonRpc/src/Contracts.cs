// Contracts of the JSON-RPC library: the interfaces and enums its classes and callers (the CloudConnector) use.
using System.Collections.Generic;

namespace Evritro.Mps.JsonRpc
{
    /// <summary>
    /// Exchanges JSON-RPC messages with the peer node
    /// </summary>
    public interface IJsonRpcExchange
    {
        JsonRpcResponse SendToRemote(JsonRpcRequest request);
        void AddRemoteRequestHandler(IJsonRequestHandler handler);
    }

    /// <summary>
    /// Handles a request from the peer node; returns null when the method is not its own
    /// </summary>
    public interface IJsonRequestHandler
    {
        JsonRpcResponse Process(JsonRpcRequest request);
    }

    /// <summary>
    /// A client that keeps a WebSocket connection to the server and serves its requests
    /// </summary>
    public interface IWebSocketExchangeClient
    {
        void AddRemoteRequestHandler(IJsonRequestHandler handler);
        void Start();
        void Stop();
    }

    /// <summary>
    /// Gives the authorization sent with the routing key
    /// </summary>
    public interface IAuthorizationProvider
    {
        string GetAuthorization(string tag);
    }

    /// <summary>
    /// Holds the sessions of connected clients by routing key
    /// </summary>
    public interface IConnectionSessionHost
    {
        IJsonRpcExchange GetJsonRpcExchange(string routingKey, RouteSelection routeSelection);
        bool ContainsSession(string routingKey);
        IEnumerable<string> ListSessions();
    }

    public interface IConnectionSession
    {
    }

    public enum SessionRejectionReason
    {
    }

    public enum RouteSelection
    {
        Exact,
        AnyMatched
    }

    /// <summary>
    /// JSON-RPC 2.0 error codes; the default (0) means no error
    /// </summary>
    public enum JsonRpcErrorCode
    {
        ServerError = -32000,
        MethodNotFound = -32601,
        InvalidParams = -32602
    }

    public interface IJsonRpcError
    {
    }

    public interface IJsonRpcLogger
    {
        void Log(LogData logData);
    }

    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }
}
