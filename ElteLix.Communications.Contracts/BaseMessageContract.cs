using System;
using System.ServiceModel;

namespace ElteLix.Communications.Contracts
{
    /// <summary>
    /// Base of the message contracts (streamed requests and responses). Disposing releases what
    /// the derived contract holds, e.g. its stream.
    /// </summary>
    [MessageContract(WrapperNamespace = Constants.Namespace)]
    [Serializable]
    public abstract class BaseMessageContract : IDisposable
    {
        protected BaseMessageContract()
        {
            this.ContractVersion = Constants.InterfaceVersion10;
        }

        ~BaseMessageContract()
        {
            Dispose(false);
        }

        /// <summary>
        /// Gets or sets the version of the contract the message was written with.
        /// </summary>
        [MessageHeader]
        public Version ContractVersion { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
