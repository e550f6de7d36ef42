using System;
using System.Runtime.Serialization;
using ElteLix.AssetManagement.Library.Communications;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.TaskFramework
{
    /// <summary>
    /// A single action within a task, to be executed either serially or in parallel
    /// </summary>
    [DataContract( Namespace = "http://schemas.vendor.example/ElteLix/TaskFramework" )]
    public class TaskAction : BaseDataContract, IEquatable<TaskAction>
    {
        #region Fields

        private string _identifier;
        private string _type;
        private object _configuration;
        private DateTime _lastModifiedTimeUtc;

        #endregion

        #region Object Comparison

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="T:System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        /// <param name="other">The <see cref="T:System.Object"/> to compare with the current object. </param>
        public override bool Equals( object other )
        {
            // This calls the typed Equals(TaskAction) overload with the converted value, so it
            // compares by Identifier.
            return Equals( other.As<TaskAction>() );
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Hash and equality both depend only on Identifier, so an action must not change its
            // Identifier while it is held in a hash set or used as a dictionary key.
            return Identifier.GetHashCode();
        }

        /// <summary>
        /// Determines whether this instance and the specified other instance are equal. 
        /// </summary>
        /// <param name="other">Other instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified other instance is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals( TaskAction other )
        {
            if( other == null )
            {
                return false;
            }

            // Identifiers are compared by ordinal value, so a different case counts as a different
            // action.
            return Identifier.Equals( other.Identifier );
        }
        #endregion
        #region Properties

        /// <summary>
        /// Identifier for the action
        /// </summary>
        [DataMember( IsRequired = false )]
        public string Identifier
        {
            get { return _identifier; }
            set { SetProperty( "Identifier", ref _identifier, value ); }
        }

        /// <summary>
        /// Type of action to be executed
        /// </summary>
        [DataMember( IsRequired = false )]
        public string Type
        {
            get { return _type; }
            set { SetProperty( "Type", ref _type, value ); }
        }

        /// <summary>
        /// Serialized action configuration
        /// </summary>
        /// <remarks>
        /// This is a hack to get around the way the framework serializes objects, we serialize <see cref="TaskAction.Configuration" /> to string when serializing, and deserialize back to object on deserialization.
        /// </remarks>
        [DataMember( Name = "Configuration", IsRequired = true )]
        private string SerializedConfiguration { get; set; }
        
        /// <summary>
        /// The last modified date and time of the action
        /// </summary>
        [DataMember( IsRequired = false )]
        public DateTime LastModifiedTimeUtc
        {
            get { return _lastModifiedTimeUtc; }
            set { SetProperty( "LastModifiedTimeUtc", ref _lastModifiedTimeUtc, ArgumentValidator.ValidateDateTimeIsUtc( (DateTime?)value ).Value ); }
        }

        /// <summary>
        /// Action configuration (serialized in <see cref="TaskAction.SerializedConfiguration" />)
        /// </summary>
        public object Configuration
        {
            get { return _configuration; }
            set
            {
                // Any earlier text form is discarded so it cannot be written out in place of the
                // new object.
                SerializedConfiguration = null;
                SetProperty( "Configuration", ref _configuration, value );
            }
        }

        #endregion

        #region Serialization Callbacks

        /// <summary>
        /// Before serializing
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext streamingContext)
        {
            // A null Configuration leaves the text as it was, which is normally null because of
            // the setter and OnDeserialized.
            if(Configuration != null)
            {
                // serialize the configuration object into the serialized string configuration before serialization occurs
                SerializedConfiguration = SerializeConfiguration(Configuration);
            }
        }

        /// <summary>
        /// Serialize the configuration object to a string
        /// </summary>
        /// <param name="obj">Configuration object</param>
        /// <returns>The configuration as a string, or null when there is none</returns>
        private static string SerializeConfiguration( object obj )
        {
            if( obj == null )
            {
                return null;
            }

            // A string is passed through as it is, and blank text becomes null so no empty
            // configuration is written.
            if( obj.GetType() == typeof( string ) )
            {
                var text = obj as string;

                return text.IsNullOrWhiteSpace() ? null : text;
            }

            // Any configuration that is neither null nor a string must be a BaseContract, or this
            // cast throws InvalidCastException.
            return ( (BaseContract)obj ).ToXml( obj.GetType() );
        }

        /// <summary>
        /// Configuration resolution
        /// </summary>
        static CustomDataContractTypeResolver TaskActionConfigurationResolver = new CustomDataContractTypeResolver();

        /// <summary>
        /// When deserializing, set a default identifier and modification time
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext streamingContext)
        {
            // Runs before any members are read, so an action whose message omits Identifier or
            // LastModifiedTimeUtc keeps these defaults instead of the type's default values.
            Identifier = Guid.NewGuid().ToString().ToUpper();

            LastModifiedTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// When deserialized
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            // An Identifier sent as empty or whitespace replaces the default set before reading,
            // so it is checked again here.
            if( Identifier.IsNullOrWhiteSpace() )
            {
                Identifier = Guid.NewGuid().ToString().ToUpper();
            }

            // deserialize the configuration that we set during serialization back to its original type
            Configuration = TaskActionConfigurationResolver.Deserialize( SerializedConfiguration );

            // we don't let what we put to string in here escape, so unset it
            SerializedConfiguration = null;
        }

        #endregion

        /// <summary>
        /// Update this action with another actions settings 
        /// </summary>
        /// <remarks>
        /// We copy the distinct information from the source to this action, this is preferable to copying because we don't have to recreate our instance withing any classes which use it.
        /// </remarks>
        public void Update( TaskAction source )
        {
            // Change events are held back while merging, and the modification time is updated only
            // if ResumePropertyEvents reports that a change occurred.
            SuspendPropertyEvents();

            // A null source configuration keeps the current one, so an update can never clear the
            // configuration.
            source.Configuration.IfNotNull( configuration => Configuration = configuration );

            if( ResumePropertyEvents() )
            {
                LastModifiedTimeUtc = DateTime.UtcNow;
            }
        }
    }
}
