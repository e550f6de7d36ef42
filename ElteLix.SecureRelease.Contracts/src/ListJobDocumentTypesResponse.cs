namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the response to a request to list the supported job document types.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class ListJobDocumentTypesResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the ListJobDocumentTypesResponse class.
        /// </summary>
        public ListJobDocumentTypesResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ListJobDocumentTypesResponse class.
        /// </summary>
        /// <param name="jobDocumentTypes">The supported job document types.</param>
        public ListJobDocumentTypesResponse(IList<string> jobDocumentTypes)
        {
            // The list is stored as given and null is accepted. The parameterless constructor
            // leaves JobDocumentTypes null while Warnings is empty.
            JobDocumentTypes = jobDocumentTypes;
        }

        /// <summary>
        /// Gets or sets the supported job document types.
        /// </summary>
        [DataMember(IsRequired = true)]
        public IList<string> JobDocumentTypes { get; set; }
    }
}
