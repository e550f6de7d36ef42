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
    /// Represents a Secure Release notification event
    /// </summary>
    [KnownType(typeof(JobStateChangeEvent))]
    [KnownType(typeof(SecureReleaseNotificationEventData))]
    [DataContract(Namespace = "http://schemas.printvendor.example/SecureRelease/Contracts")]
    [Serializable]
    public class SecureReleaseNotificationEvent : BasePropertyStorageDataContract
    {
        /// <summary>
        /// Notification operation to describe a job add
        /// </summary>
        public const string JobAddOperation = "AddJob";

        /// <summary>
        /// Notification operation to describe a job delete
        /// </summary>
        public const string JobDeleteOperation = "DeleteJob";

        /// <summary>
        /// Notification operation to describe a job update
        /// </summary>
        public const string JobUpdateOperation = "UpdateJob";

        /// <summary>
        /// Notification operation to describe a job state change
        /// </summary>
        public const string JobStateChangedOperation = "StateChanged";

        /// <summary>
        /// Notification operation to describe a job activity update
        /// </summary>
        public const string JobActivityUpdateOperation = "ActivityUpdate";

        /// <summary>
        /// Notification operation to describe when a plugin is installed.
        /// </summary>
        public const string PluginInstalledOperation = "PluginInstalled";

        /// <summary>
        /// Notification operation to describe when a plugin is uninstalled.
        /// </summary>
        public const string PluginUninstalledOperation = "PluginUninstalled";

        /// <summary>
        /// The event time in UTC
        /// </summary>
        private DateTime eventTimeUtc;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureReleaseNotificationEvent"/> class. 
        /// </summary>
        public SecureReleaseNotificationEvent()
        {
            // A new instance gets a fresh id and the current UTC time. DataContractSerializer does
            // not run constructors, so a deserialized event keeps the id and time from the
            // message.
            this.EventId = Guid.NewGuid();
            this.EventTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets or sets the operation.
        /// </summary>
        /// <value>The operation.</value>
        [DataMember(IsRequired = true)]
        public string Operation { get; set; }

        /// <summary>
        /// Gets or sets the event id.
        /// </summary>
        /// <value>The event id.</value>
        [DataMember(IsRequired = true)]
        public Guid EventId { get; set; }

        /// <summary>
        /// Gets the event time in the current time zone
        /// </summary>
        public DateTime EventTimeLocalInCurrentTimeZone
        {
            // The conversion uses the local time zone of the machine reading the value. This
            // property is not a data member and is never sent.
            get { return this.eventTimeUtc.ToLocalTime(); }
        }

        /// <summary>
        /// Gets or sets the event time in UTC
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime EventTimeUtc
        {
            get
            {
                return this.eventTimeUtc;
            }

            set
            {
                // Every assignment goes through ValidateDateTimeIsUtc, including the one made
                // while deserializing. DateTime.UtcNow in the constructor already has Kind Utc.
                this.eventTimeUtc = ArgumentValidator.ValidateDateTimeIsUtc(value).Value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the event succeeded.
        /// </summary>
        /// <value>The success.</value>
        [DataMember(IsRequired = true)]
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the event data
        /// </summary>
        /// <value>The event data.</value>
        [DataMember(IsRequired = true)]
        public string EventData { get; set; }

        /// <summary>
        /// Gets or sets the event data object.
        /// </summary>
        /// <value>The event data object.</value>
        public object EventDataObject { get; set; }

        /// <summary>
        /// Called when [serializing].
        /// </summary>
        /// <param name="streamingContext">The streaming context.</param>
        [OnSerializing]
        private void OnSerializing(StreamingContext streamingContext)
        {
            // EventData is replaced only when an object is present, so a string assigned directly
            // to EventData is sent unchanged while EventDataObject is null.
            if (this.EventDataObject != null)
            {
                this.EventData = Serialize(this.EventDataObject);
            }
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
                // A non-BaseContract object gives null here, which clears any EventData string
                // that was set before.
                var serializable = obj as BaseContract;
                if (serializable == null)
                {
                    return null;
                }

                // The payload follows the outgoing Web HTTP response format. Without a
                // WebOperationContext, or for any format other than JSON, XML is written.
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
            // EventDataObject is always replaced after deserializing. It becomes null when
            // EventData is empty, fails to parse, or has a root name that matches no KnownType on
            // this class.
            var knownTypes = GetType().GetCustomAttributes(typeof(KnownTypeAttribute), true).OfType<KnownTypeAttribute>().Select(f => f.Type);
            this.EventDataObject = this.Deserialize(this.EventData, knownTypes);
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
                    // DTD processing is prohibited, so a DOCTYPE throws. A null resolver stops
                    // external resources from being fetched.
                    reader.DtdProcessing = DtdProcessing.Prohibit;
                    reader.XmlResolver = null;

                    // The first node must be the root element. A leading declaration, comment or
                    // whitespace has a name that matches no type, which yields null.
                    if (reader.Read())
                    {
                        // Only the short type name is compared, not the namespace. The first known
                        // type with that name is used.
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
                // Errors are swallowed and only the message is traced, so a bad payload leaves
                // EventDataObject null.
                Trace.WriteLine(exception.Message);
            }

            return null;
        }
    }
}
