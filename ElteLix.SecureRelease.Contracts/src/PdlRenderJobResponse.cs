namespace ElteLix.SecureRelease.Contracts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents the response to a request to render a job.
    /// </summary>
    [DataContract(Namespace = Constants.Namespace)]
    [Serializable]
    public class PdlRenderJobResponse : BaseOperationResponseDataContract
    {
        /// <summary>
        /// Initializes a new instance of the PdlRenderJobResponse class.
        /// </summary>
        public PdlRenderJobResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the PdlRenderJobResponse class.
        /// </summary>
        /// <param name="pdlFilePath">The path to the files to be rendered.</param>
        public PdlRenderJobResponse(string pdlFilePath)
        {
            // The path is stored unchecked. The parameterless constructor leaves it null while
            // Warnings is an empty list.
            PdlFilePath = pdlFilePath;
        }

        /// <summary>
        /// Gets or sets the path to the PDL files returned.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string PdlFilePath { get; set; }
    }
}
