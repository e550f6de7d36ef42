/*
 * Lets the tests call the Print Agent's own internal service client through reflection. The
 * constructor installs a storage factory that answers only ApplicationDataPath, checks that
 * LocalConfig now reports the test's folder, and takes the client's static Instance. Call then
 * invokes a public method on that instance by name.
 */
using System;
using System.Reflection;
using ElteLix.PrintAgent;

namespace WinSpoolerService.Tests
{
    /// <summary>
    /// The Print Agent's SecurePrintServiceClient (internal to JobProcessor), called as the agent
    /// calls it, with the agent's data folder pointed at the test's.
    /// </summary>
    internal sealed class PrintAgentClient
    {
        private readonly object client;

        /// <summary>
        /// Returns the test's folder for the ApplicationDataPath key in any storage type and null
        /// for every other key; writes are dropped.
        /// </summary>
        private sealed class Storage : IKeyValueStorage
        {
            private readonly string folder;
            public Storage(string folder) { this.folder = folder; }
            public string ReadString(StorageType storageType, string key, bool throwOnError = false) => key == "ApplicationDataPath" ? this.folder : null;
            public void WriteString(StorageType storageType, string key, string value) { }
        }

        public PrintAgentClient(string applicationDataPath)
        {
            // The factory is static, so it stays in force for all later LocalConfig use in this
            // process.
            LocalConfigImpl.KeyValueStorageFactory = () => new Storage(applicationDataPath);
            Assert(LocalConfig.Current.ApplicationDataPath == applicationDataPath);
            var type = typeof(LocalConfig).Assembly.GetType("ElteLix.PrintAgent.Communication.SecurePrintServiceClient", true);
            this.client = type.GetField("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null);
        }

        private static void Assert(bool condition)
        {
            if (!condition) throw new InvalidOperationException("The Print Agent's data folder is not the test's.");
        }

        public object Call(string method, params object[] args)
        {
            try
            {
                // GetMethod looks up by name alone, so the method must be public and not
                // overloaded, and the arguments must match its parameters in order.
                return this.client.GetType().GetMethod(method).Invoke(this.client, args);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever the method throws; rethrowing the inner exception lets
                // tests see the client's own exception type.
                throw ex.InnerException;
            }
        }
    }
}
