/*
 * Wraps a WCF client proxy so that a using block can end its channel. The proxy is cast to
 * ICommunicationObject when the wrapper is created. Disposal closes the channel, or aborts it when
 * the channel is faulted or when Close throws.
 */
using System;
using System.ServiceModel;

namespace ElteLix.ManagedPrintServices.Client.Agent.Monitor.Helper
{
    sealed class WCFChannel : IDisposable
    {
        ICommunicationObject _channel { get; set; }

        WCFChannel(ICommunicationObject channel)
        {
            _channel = channel;
        }

        /// <summary>
        /// Throws InvalidCastException when the object passed in is not a WCF communication object.
        /// </summary>
        public static IDisposable AsDisposable(object client)
        {
            return new WCFChannel((ICommunicationObject)client);
        }

        #region IDisposable Members

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            bool bClosed = false;
            try
            {
                // Close on a faulted channel throws, so a faulted channel skips Close and is
                // aborted in the finally block.
                if (_channel.State != CommunicationState.Faulted)
                {
                    _channel.Close();
                    bClosed = true;
                }
            }
            finally
            {
                if (!bClosed)
                    _channel.Abort();
            }
        }

        #endregion
    }

}
