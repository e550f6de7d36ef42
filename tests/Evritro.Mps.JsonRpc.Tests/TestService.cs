// Test service interface served and called over JSON-RPC in the tests.
using System;
using System.Threading;

namespace Evritro.Mps.JsonRpc.Tests
{
    /// <summary>
    /// Covers a returned value, arithmetic, a thrown failure and a void call that can be served
    /// without a reply.
    /// </summary>
    public interface ITestService
    {
        string Ping(string message);
        int Add(int a, int b);
        void Fail(string why);
        void Notify(string text);
    }

    sealed class TestService : ITestService
    {
        /// <summary>
        /// Notify sets this event, so a test can wait until a request that gets no answer has
        /// actually run.
        /// </summary>
        public readonly ManualResetEventSlim Notified = new ManualResetEventSlim();

        public string Ping(string message) => "pong " + message;

        public int Add(int a, int b) => a + b;

        /// <summary>
        /// The exception message is the caller's text, so tests can check that it arrives back at
        /// the caller.
        /// </summary>
        public void Fail(string why) => throw new InvalidOperationException(why);

        public void Notify(string text) => Notified.Set();
    }
}
