using System;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// Defines an action that the Task Manager will use to execute the task.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/ElteLix/TaskFramework")]
    public class TaskAction : BaseDataContract, IEquatable<TaskAction>
    {
        /// <summary>
        /// Resolves data contract types for serialization and deserialization of TaskConfiguration.
        /// </summary>
        private static CustomDataContractTypeResolver TaskActionConfigurationResolver = new CustomDataContractTypeResolver();

        #region Private Variables

        /// <summary>
        /// The identifier for this task action.
        /// </summary>
        private string _identifier;

        /// <summary>
        /// The type of task action.
        /// </summary>
        private string _type;

        /// <summary>
        /// The configuration object for this task action.
        /// </summary>
        private object _configuration;

        /// <summary>
        /// The last modified time, in UTC, of the task action.
        /// </summary>
        private DateTime _lastModifiedTimeUtc;

        #endregion

        /// <inheritdoc/>
        public override bool Equals(object other)
        {
            return Equals(other.As<TaskAction>());
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Equality and hash depend only on Identifier, so it must be non-null here or this
            // throws. Two actions with the same identifier but different configurations compare
            // equal.
            return Identifier.GetHashCode();
        }

        /// <inheritdoc/>
        public bool Equals(TaskAction other)
        {
            if (other == null)
                return false;

            return Identifier.Equals(other.Identifier);
        }

        /// <summary>
        /// Gets or sets the task action identifier.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Identifier
        {
            get { return _identifier; }
            set { SetProperty("Identifier", ref _identifier, value); }
        }

        /// <summary>
        /// Gets or sets the task action type.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Type
        {
            get { return _type; }
            set { SetProperty("Type", ref _type, value); }
        }

        /// <summary>
        /// The wire member keeps the name "Configuration" but carries the configuration as a
        /// string. It is filled only while serializing and cleared again after deserializing.
        /// Because it is required, it is written even when null.
        /// </summary>
        [DataMember(Name = "Configuration", IsRequired = true)]
        private string SerializedConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the last modified time, in UTC, that the task action was modified.
        /// </summary>
        [DataMember(IsRequired = false)]
        public DateTime LastModifiedTimeUtc
        {
            get { return _lastModifiedTimeUtc; }
            set { SetProperty("LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc(value).Value); }
        }

        /// <summary>
        /// Specifies the configuration object containing information about the task action.
        /// </summary>
        public object Configuration
        {
            get { return _configuration; }
            // Clearing the string form first means a serialized value can never outlive the object
            // it was made from.
            set
            {
                // Nullify the serialized configuration.
                SerializedConfiguration = null;

                SetProperty("Configuration", ref _configuration, value);
            }
        }

        /// <summary>
        /// When Configuration is null, the serialized string is left as it is, which is null after
        /// any assignment to Configuration.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext streamingContext)
        {
            // Serializes the Configuration when serializing and makes it available via the SerializedConfiguration property.
            if (Configuration != null)
                SerializedConfiguration = SerializeConfiguration(Configuration);
        }

        private static string SerializeConfiguration(object obj)
        {
            if (obj == null)
                return null;

            // Exact type match, so only a plain string is passed through, and blank text becomes
            // null. Any other non-null object must derive from BaseContract, or the cast throws
            // InvalidCastException.
            if (obj.GetType() == typeof(string))
                return obj.As<string>().IsNullOrWhiteSpace() ? null : (obj as string);

            return ((BaseContract)obj).ToXml(obj.GetType());
        }

        /// <summary>
        /// The serializer does not run constructors, so these defaults stand only for members
        /// missing from the payload. Values that are present overwrite them.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext streamingContext)
        {
            // Initialize to defaults.
            Identifier = Guid.NewGuid().ToString().ToUpper();
            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// This also catches an identifier sent explicitly as empty or whitespace, which
        /// OnDeserializing cannot prevent.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            // Replaces the Identifier with a GUID if need be.
            if (Identifier.IsNullOrWhiteSpace())
                Identifier = Guid.NewGuid().ToString().ToUpper();

            // Deserializes the Configuration and makes it available via the <Configuration> property.
            Configuration = TaskActionConfigurationResolver.Deserialize(SerializedConfiguration);

            // The serialized form is no longer needed.
            SerializedConfiguration = null;
        }

        /// <summary>
        /// Updates this task action with the configuration of another, potentially modified, configuration.
        /// </summary>
        /// <param name="source">The source TaskAction to create from.</param>
        public void Update(TaskAction source)
        {
            // Only Configuration is copied, and a null source configuration leaves the current one
            // in place. The timestamp moves only when ResumePropertyEvents reports a change.
            SuspendPropertyEvents();

            source.Configuration.IfNotNull(configuration => Configuration = configuration);

            // Save the action schedule if it has changed.
            if (ResumePropertyEvents()) LastModifiedTimeUtc = DateTime.UtcNow;
        }
    }
}
