using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Dynamic;
using System.Threading;
using ElteLix.AssetManagement.Library;

namespace ElteLix.Library
{
    /// <summary>
    /// A dynamic object whose dynamic members are exposed as properties.
    /// </summary>
    public class DynamicObject : System.Dynamic.DynamicObject, ICustomTypeDescriptor, INotifyPropertySuspendEvents
    {
        /// <summary>
        /// Nesting count of SuspendPropertyEvents calls. Any value other than zero counts as
        /// suspended, including a negative one after an extra resume.
        /// </summary>
        [NonSerialized]
        private long propertySuspendedCount;

        /// <summary>
        /// Holds only names that are not declared properties of the runtime type. GetMember and
        /// SetMember both refuse declared names, so GetProperties never lists a name twice.
        /// </summary>
        private IDictionary<string, object> dynamicObjectValues;

        /// <summary>
        /// The default parameterless constructor.
        /// </summary>
        public DynamicObject()
        {
            dynamicObjectValues = new Dictionary<string, object>();
        }

        #region INotifyPropertyChanging and INotifyPropertyChange support methods

        /// <summary>
        /// Calls nest: three suspends need three resumes before events flow again. Interlocked
        /// keeps the count right across threads.
        /// </summary>
        public void SuspendPropertyEvents()
        {
            Interlocked.Increment(ref this.propertySuspendedCount);
        }

        /// <summary>
        /// Returns true only for the resume that brings the count back to zero, so the caller can
        /// tell it was the outermost one.
        /// </summary>
        public bool ResumePropertyEvents()
        {
            return (Interlocked.Decrement(ref this.propertySuspendedCount) == 0);
        }

        [Browsable(false)]
        public bool PropertyEventsSuspended
        {
            get { return (Interlocked.Read(ref propertySuspendedCount) != 0); }
        }

        /// <summary>
        /// Occurs when a property is changing.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// Occurs when a property has changed.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires of an event that the bound object has changed.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        /// <param name="oldValue">The previous value.</param>
        /// <param name="newValue">The new value.</param>
        public void OnPropertyChanged(string propertyName, object oldValue, object newValue)
        {
            this.OnPropertyChanged(new PropertyNotificationEventArgs(propertyName, oldValue, newValue));
        }

        /// <summary>
        /// Fires of an event that the bound object has changed.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        public void OnPropertyChanged(string propertyName)
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Fires of an event that the bound object has changed.
        /// </summary>
        /// <param name="e">An instance of a <see cref="PropertyChangedEventArgs"/> describing the event.</param>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(this, e);
        }

        /// <summary>
        /// While suspended, the notice is dropped rather than queued.
        /// </summary>
        public void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.PropertyEventsSuspended)
                return;

            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(sender, e);
            }
        }

        public bool OnPropertyChanging(string propertyName, object oldValue, object newValue)
        {
            return this.OnPropertyChanging(new CancelPropertyNotificationEventArgs(propertyName, oldValue, newValue));
        }

        /// <summary>
        /// Fires of an event that the bound is about to changed. Event provides two values - old and new.
        /// </summary>
        /// <param name="e">An instance of a <see cref="CancelPropertyNotificationEventArgs"/> describing the event.</param>
        /// <returns><c>true</c> when the event can be processed by a bound object; <c>false</c> otherwise.</returns>
        public bool OnPropertyChanging(CancelPropertyNotificationEventArgs e)
        {
            return this.OnPropertyChanging(this, e);
        }

        /// <summary>
        /// Fires of an event that the bound is about to changed. Event provides two values - old and new.
        /// </summary>
        /// <param name="e">An instance of a <see cref="CancelPropertyNotificationEventArgs"/> describing the event.</param>
        /// <returns><c>true</c> when the event can be processed by a bound object; <c>false</c> otherwise.</returns>
        public bool OnPropertyChanging(object sender, CancelPropertyNotificationEventArgs e)
        {
            // While suspended, no handler is asked and the change is always allowed.
            if (this.PropertyEventsSuspended)
                return true;

            if (this.PropertyChanging != null)
            {
                PropertyChanging(sender, e);
            }
            // A handler vetoes by setting Cancel; true means the change may go ahead.
            return !e.Cancel;
        }

        #endregion

        #region Support methods for derived objects

        /// <summary>
        /// Returns whether this dynamic object has a dynamic property.
        /// </summary>
        protected bool HasMember(string memberName)
        {
            return this.dynamicObjectValues.ContainsKey(memberName);
        }

        private PropertyInfo GetConcreteProperty(string memberName)
        {
            return this.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Returns the value of a dynamic property.
        /// </summary>
        protected bool GetMember(string memberName, out object result)
        {
            result = null;
            // Reading a missing name that is not a declared property adds an empty nested
            // DynamicObject and returns it, so chained reads such as obj.a.b work. This adds a
            // member without raising PropertyChanged.
            if (!this.HasMember(memberName))
            {
                // Declared properties, public or not, are never stored here. Returning false
                // leaves the runtime binder to report the failure.
                if (this.GetConcreteProperty(memberName) != null)
                {
                    return false;
                }
                else
                {
                    this.dynamicObjectValues.Add(memberName, new DynamicObject());
                }
            }

            result = this.dynamicObjectValues[memberName];
            return true;
        }

        protected bool SetMember(string memberName, object value)
        {
            // A declared name reports success but stores nothing, so a dynamic value never shadows
            // a declared property.
            if (GetConcreteProperty(memberName) != null)
            {
                return true;
            }

            if (this.HasMember(memberName))
            {
                var oldValue = this.dynamicObjectValues[memberName];

                // Equal values raise no events. PropertyChanging may veto; the store and
                // PropertyChanged happen only after it allows the change.
                if (!object.Equals(oldValue, value) && this.OnPropertyChanging(memberName, oldValue, value))
                {
                    this.dynamicObjectValues[memberName] = value;
                    this.OnPropertyChanged(memberName, oldValue, value);
                }
            }
            else
            {
                // A new member raises only PropertyChanged, with null as the old value. No
                // PropertyChanging is raised, so adding cannot be vetoed.
                this.dynamicObjectValues.Add(memberName, value);
                this.OnPropertyChanged(memberName, null, value);
            }

            return true;
        }

        /// <summary>
        /// Gets the dynamic property value
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return this.GetMember(binder.Name, out result);
        }

        /// <summary>
        /// Sets the dynamic property value
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            return this.SetMember(binder.Name, value);
        }

        /// <summary>
        /// Gets the names of all dynamic properties
        /// </summary>
        public override IEnumerable<string> GetDynamicMemberNames()
        {
            // This is the dictionary's live key view, so later additions show up in it.
            return this.dynamicObjectValues.Keys;
        }

        #endregion

        #region ICustomTypeDescriptor explicit implementation

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return new AttributeCollection(null);
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return null;
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return null;
        }

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return null;
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return null;
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return null;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return null;
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return new EventDescriptorCollection(null);
        }

        public EventDescriptorCollection GetEvents(Attribute[] arr)
        {
            return new EventDescriptorCollection(null);
        }


        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            IList<PropertyDescriptor> propDescs = new List<PropertyDescriptor>();
            // Dynamic members come first, then declared ones. The attribute filter applies only to
            // the declared ones.
            foreach (var item in this.dynamicObjectValues)
            {
                propDescs.Add(new DynamicObjectPropertyDescriptor(item));
            }

            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(this.GetType(), attributes);
            foreach (PropertyDescriptor prop in props)
            {
                propDescs.Add(prop);
            }

            return new PropertyDescriptorCollection(propDescs.ToArray());
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        #endregion

        /// <summary>
        /// Exposes one dictionary entry to a property grid. The type is fixed from the value when
        /// the descriptor is built; a null value gives object.
        /// </summary>
        protected class DynamicObjectPropertyDescriptor : PropertyDescriptor
        {
            private Type propertyType;

            public DynamicObjectPropertyDescriptor(KeyValuePair<string, object> keyValuePair)
                : base(keyValuePair.Key, null)
            {
                this.propertyType = (keyValuePair.Value != null ? keyValuePair.Value.GetType() : typeof(object));
            }

            public override Type ComponentType
            {
                get { return typeof(DynamicObject); }
            }

            public override bool IsReadOnly
            {
                get { return false; }
            }

            public override Type PropertyType
            {
                get { return this.propertyType; }
            }

            public override bool CanResetValue(object component)
            {
                return true;
            }

            public override object GetValue(object component)
            {
                object result;

                ((DynamicObject)component).GetMember(this.Name, out result);
                // For a name that was never set, GetMember creates and returns a nested
                // DynamicObject.
                return result;
            }

            /// <summary>
            /// Value types reset to their default instance, for example an int to 0; reference
            /// types reset to null.
            /// </summary>
            public override void ResetValue(object component)
            {
                ((DynamicObject)component).SetMember(this.Name,
                    (this.PropertyType.IsValueType ? Activator.CreateInstance(this.PropertyType) : null));
            }

            public override void SetValue(object component, object value)
            {
                ((DynamicObject)component).SetMember(this.Name, value);
            }

            /// <summary>
            /// Designers never persist dynamic members.
            /// </summary>
            public override bool ShouldSerializeValue(object component)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets a value along a dotted path. For "a.b.c", a and b are read or created as nested
        /// objects and c is set on b.
        /// </summary>
        public static void SetValue(DynamicObject dynamicObject, string memberPath, object memberValue)
        {
            ArgumentValidator.ValidateArgumentNotNull("dynamicObject", dynamicObject);

            Action<string, object> setValueMethod = (memberName, value) => { dynamicObject.SetMember(memberName, value); };

            var members = memberPath.Split(new char[] { '.' });
            if (members.Length == 1)
            {
                setValueMethod(members[0], memberValue);
            }
            else if (members.Length > 1)
            {
                object targetObject = null;
                // If the first segment is a declared property, GetMember returns false and nothing
                // is set. If it holds a value that is not a DynamicObject, null is passed to the
                // argument check.
                if (dynamicObject.GetMember(members[0], out targetObject))
                {
                    DynamicObject.SetValue(targetObject as DynamicObject, string.Join(".", members.Skip(1).ToArray()), memberValue);
                }
            }
        }
    }
}
