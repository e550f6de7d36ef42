/*
 * Checks the JSON-RPC client channel and service host against each other without a network.
 * LoopbackExchange serializes each request with the default settings and passes the deserialized
 * copy to a JsonRpcServiceHost over TestService. It then serializes the response back in the same
 * way, so the proxy from GetChannel is checked through the same JSON round trips a wire would
 * impose. Further tests show that a remote exception comes back as a JsonRpcException carrying the
 * ServerError code and a rebuilt inner exception, and that the host accepts an interface with
 * overloaded methods.
 */
using System;
using Newtonsoft.Json;
using Xunit;

namespace Evritro.Mps.JsonRpc.Tests
{
    public class JsonRpcClientChannelTests
    {
        /// <summary>Carries each request as JSON to a service host and the response back, as the wire does.</summary>
        sealed class LoopbackExchange : IJsonRpcExchange
        {
            readonly IJsonRequestHandler handler = new JsonRpcServiceHost<ITestService>(new TestService());

            public JsonRpcResponse SendToRemote(JsonRpcRequest request)
            {
                // The request is serialized and deserialized before the host sees it, so only what
                // survives JSON reaches the service, and the response makes the same trip back.
                var received = JsonConvert.DeserializeObject<JsonRpcRequest>(JsonConvert.SerializeObject(request, Defaults.SerializationSettings));
                var response = handler.Process(received);
                return JsonConvert.DeserializeObject<JsonRpcResponse>(JsonConvert.SerializeObject(response, Defaults.SerializationSettings));
            }

            /// <summary>
            /// This loopback only carries requests out; registering a remote request handler on it
            /// throws.
            /// </summary>
            public void AddRemoteRequestHandler(IJsonRequestHandler h) => throw new NotSupportedException();
        }

        [Fact]
        public void ChannelCallsGoThroughTheExchangeAndReturnTheRemoteResult()
        {
            var service = new JsonRpcClientChannel<ITestService>(new LoopbackExchange()).GetChannel();
            string sent = null;
            // The context's BeforeSendingRequest hook records the method name of the outgoing
            // request. The context is disposed right after Add, so sent stays "Add" and the later
            // Ping call runs outside it.
            using (new ChannelOperationContext { BeforeSendingRequest = r => sent = r.Method })
                Assert.Equal(7, service.Add(3, 4));
            Assert.Equal("Add", sent);
            Assert.Equal("pong hi", service.Ping("hi"));
        }

        [Fact]
        public void RemoteFailure_ThrowsJsonRpcExceptionWithTheRemoteException()
        {
            var service = new JsonRpcClientChannel<ITestService>(new LoopbackExchange()).GetChannel();
            // Fail throws InvalidOperationException("boom") in the service; the caller gets a
            // JsonRpcException whose InnerException has that same type and message.
            var e = Assert.Throws<JsonRpcException>(() => service.Fail("boom"));
            Assert.Equal((int)JsonRpcErrorCode.ServerError, e.Code);
            Assert.IsType<InvalidOperationException>(e.InnerException);
            Assert.Equal("boom", e.InnerException.Message);
        }

        /// <summary>
        /// Sum has two overloads that differ only in parameter count, so the host has to build its
        /// method table without failing on duplicate names.
        /// </summary>
        public interface IOverloadedService
        {
            string Echo(string text);
            int Sum(int a, int b);
            int Sum(int a, int b, int c);
        }

        sealed class OverloadedService : IOverloadedService
        {
            public string Echo(string text) => text;
            public int Sum(int a, int b) => a + b;
            public int Sum(int a, int b, int c) => a + b + c;
        }

        [Fact]
        public void ServiceHostServesAnInterfaceWithOverloadedMethods()
        {
            IJsonRequestHandler host = new JsonRpcServiceHost<IOverloadedService>(new OverloadedService());
            // Params are keyed by parameter name; "text" maps to Echo's argument, giving the
            // result "hi" and no error.
            var response = host.Process(new JsonRpcRequest { Method = "Echo", Params = new System.Collections.Generic.Dictionary<string, object> { { "text", "hi" } } });
            Assert.Null(response.Error);
            Assert.Equal("hi", response.Result);
        }
    }
}
