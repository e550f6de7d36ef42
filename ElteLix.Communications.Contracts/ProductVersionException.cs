using System;
using System.Runtime.Serialization;

namespace ElteLix.Communications.Contracts
{
    /// <summary>
    /// Fault detail for a call made with a contract version the service does not support.
    /// </summary>
    [Serializable]
    public class ProductVersionException : Exception
    {
        public ProductVersionException()
        {
        }

        public ProductVersionException(string message)
            : base(message)
        {
        }

        protected ProductVersionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
