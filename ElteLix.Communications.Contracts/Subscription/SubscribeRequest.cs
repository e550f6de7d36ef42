using System;
using System.Runtime.Serialization;

namespace ElteLix.Communications.Contracts.Subscription
{
    /// <summary>
    /// A request to subscribe to the events of one callback operation.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class SubscribeRequest : BaseDataContract
    {
        public SubscribeRequest(string operationName)
        {
            this.OperationName = operationName;
        }

        /// <summary>
        /// Gets or sets the name of the callback operation the events are delivered through.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string OperationName { get; set; }
    }
}
