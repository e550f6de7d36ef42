namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// This is an empty request.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ListJobDocumentTypesRequest : BaseOperationRequestDataContract
    {
        /// <summary>
        /// Initializes a new instance of the ListJobDocumentTypesRequest class
        /// </summary>
        public ListJobDocumentTypesRequest()
        {
        }
    }
}
