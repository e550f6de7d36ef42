namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Base for editable name/value rules. It keeps one error per property for IDataErrorInfo
    /// binding and raises PropertyChanged on real changes.
    /// </summary>
    public abstract class NameValueBase : INotifyPropertyChanged, IDataErrorInfo
    {
        protected string name;

        protected string val;
        protected Dictionary<string, string> errors;

        public NameValueBase()
        {
            // These are virtual calls made before derived constructors run, so overrides must not
            // rely on fields those constructors set.
            this.ValidateProperty("Name");
            this.ValidateProperty("Value");
        }

        /// <summary>
        /// Gets and sets the name that is assigned
        /// </summary>
        public virtual string Name
        {
            set
            {
                // Assigning the same value does nothing: no validation and no notification.
                if (this.name != value)
                {
                    this.name = value;
                    // Validation runs before notification, so handlers that read Error or the
                    // indexer see the new state.
                    this.ValidateProperty("Name");
                    this.FirePropertyChanged("Name");
                }
            }
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets and sets the value that is assigned
        /// </summary>
        public virtual string Value
        {
            set
            {
                if (this.val != value)
                {
                    this.val = value;
                    // Validation runs before notification, so handlers see the error state of the
                    // new value.
                    this.ValidateProperty("Value");
                    this.FirePropertyChanged("Value");
                }
            }
            get
            {
                return this.val;
            }
        }

        protected virtual void ValidateProperty(string propertyName)
        {
            // Verify and set to valid by default.
            this.SetValidationError(propertyName, null);
        }

        protected void SetValidationError(string propertyName, string error)
        {
            // A null or empty message clears the entry. The dictionary is created on the first
            // error, so it may stay null.
            if (string.IsNullOrEmpty(error))
            {
                if (this.errors != null && this.errors.ContainsKey(propertyName))
                {
                    this.errors.Remove(propertyName);
                }
            }
            else
            {
                if (this.errors == null)
                {
                    this.errors = new Dictionary<string, string>();
                }

                this.errors[propertyName] = error;
            }
        }

        #region IDataErrorInfo Members

        /// <summary>
        ///     Gets a message that describes any validation errors for the object.
        /// </summary>
        /// <returns>
        ///     A message or text that describes any validation errors for the object.
        ///     The default is an empty string ("").
        /// </returns>
        [Browsable(false)]
        public virtual string Error
        {
            get
            {
                // Returns null rather than "" when there are no errors, so callers test with
                // IsNullOrEmpty. Several errors are joined with CRLF.
                return (errors == null || errors.Count == 0) ? null : string.Join("\r\n", errors.Values.ToArray());
            }
        }

        /// <summary>
        ///     Gets the error message for the property with the given name.
        /// </summary>
        /// <returns>
        ///     The error message for the property. The default is an empty string ("").
        /// </returns>
        /// <param name="columnName">
        ///     The name of the property whose error message to get. 
        /// </param>
        [Browsable(false)]
        public virtual string this[string columnName]
        {
            get
            {
                // Unknown property names and properties without errors both give null.
                if (this.errors != null && errors.ContainsKey(columnName)) return errors[columnName];
                return null;
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Registers the event that indicates that the property has changed 
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invokes the method that raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the Property on which the change is occurring</param>
        protected virtual void FirePropertyChanged(string propertyName)
        {
            // Copying the handler first means a subscriber removed after the check cannot cause a
            // null invocation.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
