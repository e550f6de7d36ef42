namespace ElteLix.SecureRelease.Contracts.SecureReleaseService.Notification
{
    #region Using Directives

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel.Web;
    using System.Xml;

    using ElteLix.Communications.Contracts;

    #endregion Using Directives

    /// <summary>
    /// Contains event data related to a Secure Release event.
    /// </summary>
    [KnownType(typeof(ReleaseJobResponse))]
    [KnownType(typeof(JobOperationRequest))]
    [KnownType(typeof(JobOperationResponse))]
    [KnownType(typeof(DeleteJobRequest))]
    [KnownType(typeof(DeleteJobResponse))]
    [KnownType(typeof(ReleaseJobRequest))]
    [KnownType(typeof(JobActivityUpdateStateResponse))]
    [KnownType(typeof(UpdateJobRequest))]
    [KnownType(typeof(UpdateJobResponse))]
    [KnownType(typeof(PluginInformation))]
    [KnownType(typeof(JobActivityUpdateStateRequest))]
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    [Serializable]
    public class SecureReleaseNotificationEventData : BaseContract
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationEventData"/> class.
        /// </summary>
        /// <param name="requestObject">The request message.</param>
        /// <param name="responseObject">The response message.</param>
        public SecureReleaseNotificationEventData(object requestObject, object responseObject)
        {
            // The objects are only stored here. Request and Response stay null until the instance
            // is serialized, when OnSerializing fills them.
            this.RequestObject = requestObject;
            this.ResponseObject = responseObject;
        }

        /// <summary>
        /// Gets or sets the request.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Request { get; set; }

        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Response { get; set; }

        /// <summary>
        /// Gets or sets the request object.
        /// </summary>
        /// <value>The request object.</value>
        public object RequestObject { get; set; }

        /// <summary>
        /// Gets or sets the response object.
        /// </summary>
        /// <value>The response object.</value>
        public object ResponseObject { get; set; }

        /// <summary>
        /// Called when [serializing].
        /// </summary>
        /// <param name="streamingContext">The streaming context.</param>
        [OnSerializing]
        private void OnSerializing(StreamingContext streamingContext)
        {
            // RequestObject and ResponseObject are not data members, so their string forms must be
            // set here, before the serializer reads the members. Both strings are always
            // overwritten, with null when an object is missing or not a BaseContract.
            this.Request = Serialize(this.RequestObject);
            this.Response = Serialize(this.ResponseObject);
        }

        /// <summary>
        /// Serializes the specified object.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>Serialized <see cref="string"/> value.</returns>
        private string Serialize(object obj)
        {
            string result = null;

            if (obj != null)
            {
                // Only a BaseContract can be written; any other object gives null instead of
                // throwing.
                var serializable = obj as BaseContract;
                if (serializable == null)
                {
                    return null;
                }

                // Outside a WCF Web HTTP operation there is no outgoing response format, so XML is
                // used. Inside one, the payload follows the response format, and any format other
                // than JSON gives XML.
                if (WebOperationContext.Current != null)
                {
                    switch (WebOperationContext.Current.OutgoingResponse.Format)
                    {
                        case WebMessageFormat.Json:
                            result = serializable.ToJson();
                            break;
                        case WebMessageFormat.Xml:
                            result = serializable.ToXml();
                            break;
                        default:
                            result = serializable.ToXml();
                            break;
                    }
                }
                else
                {
                    result = serializable.ToXml();
                }
            }

            return result;
        }

        /// <summary>
        /// Called when [deserialized].
        /// </summary>
        /// <param name="streamingContext">The streaming context.</param>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            // Candidate types come from the KnownType attributes, including inherited ones. A
            // payload type that has no KnownType attribute here cannot be read back and ends up as
            // null.
            var knownTypes = GetType().GetCustomAttributes(typeof(KnownTypeAttribute), true).OfType<KnownTypeAttribute>().Select(f => f.Type);
            this.RequestObject = this.Deserialize(this.Request, knownTypes);
            this.ResponseObject = this.Deserialize(this.Response, knownTypes);
        }

        /// <summary>
        /// Deserializes the specified serialized value.
        /// </summary>
        /// <param name="serializedValue">The serialized value.</param>
        /// <param name="knownTypes">The known types.</param>
        /// <returns>Object instance.</returns>
        private object Deserialize(string serializedValue, System.Collections.Generic.IEnumerable<Type> knownTypes)
        {
            // A null or empty string gives null without parsing.
            if (string.IsNullOrEmpty(serializedValue))
            {
                return null;
            }

            try
            {
                using (var reader = new XmlTextReader(new StringReader(serializedValue)))
                {
                    // DTD processing is prohibited, so a DOCTYPE makes the reader throw. With no
                    // resolver, no external resource is fetched.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;

                    // The first node read must be the root element. A leading declaration, comment
                    // or whitespace node has a name that matches no known type, so the result is
                    // null.
                    if (reader.Read())
                    {
                        // Matching uses the short type name only and ignores the XML namespace. If
                        // two known types share a name, the first one listed wins.
                        var concreteType = knownTypes.FirstOrDefault(kt => kt.Name == reader.Name);
                        if (concreteType != null)
                        {
                            var serializer = new DataContractSerializer(concreteType);
                            return serializer.ReadObject(reader);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Parse and contract errors are swallowed; only the message is traced, and the
                // object is left null.
                Trace.WriteLine(exception.Message);
            }

            return null;
        }
    }
}
