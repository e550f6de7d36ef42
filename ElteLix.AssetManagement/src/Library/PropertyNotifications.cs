using System;
using System.ComponentModel;
using System.Threading;

namespace ElteLix.AssetManagement.Library
{
    /// <summary>
    /// The counters and events are not serialized, so a deserialized instance starts unsuspended
    /// and with no subscribers.
    /// </summary>
    [Serializable]
    public class PropertyNotifications : INotifyPropertySuspendEvents, INotifyPropertyChanging, INotifyPropertyChanged
    {
        [NonSerialized]
        private Int64 propertySuspendedCount = 0;

        [NonSerialized]
        private Int64 propertiesChangedDuringSuspensions = 0;

        /// <summary>
        /// Suspends the firing of property change events
        /// </summary>
        public void SuspendPropertyEvents()
        {
            Interlocked.Increment(ref propertySuspendedCount);
        }

        /// <summary>
        /// Resumes the firing of property change events
        /// </summary>
        /// <returns>True if changes have been applied while suspended, false otherwise</returns>
        public Boolean ResumePropertyEvents()
        {
            // The depth is tested against zero, so an extra Resume leaves it at -1, which also
            // reads as suspended.
            Interlocked.Decrement(ref propertySuspendedCount);

            // Only the outermost Resume clears the counter and can return true. For example,
            // Suspend, Suspend, one change, then Resume returns false and the next Resume returns
            // true. Swallowed events are not replayed.
            return !PropertyEventsSuspended && Interlocked.Exchange(ref propertiesChangedDuringSuspensions, 0) != 0;
        }

        /// <summary>
        /// Determines if the firing of property change events is currently suspended
        /// </summary>
        [Browsable(false)]
        public Boolean PropertyEventsSuspended
        {
            get { return Interlocked.Read(ref propertySuspendedCount) != 0; }
        }

        [field: NonSerialized()]
        public event PropertyChangingEventHandler PropertyChanging;

        [field: NonSerialized()]
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Signals the firing of the property changed event including property name, old and new values.
        /// </summary>
        /// <param name="propertyName">The name of the property which has changed</param>
        /// <param name="oldValue">The property's old value</param>
        /// <param name="newValue">The property's new value</param>
        public void OnPropertyChanged(String propertyName, Object oldValue, Object newValue)
        {
            OnPropertyChanged(new PropertyNotificationEventArgs(propertyName, oldValue, newValue));
        }

        /// <summary>
        /// Signals the firing of the property changed event including property name only.
        /// </summary>
        /// <param name="propertyName">The name of the property which has changed</param>
        public void OnPropertyChanged(String propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Signals the firing of the property changed event.
        /// </summary>
        /// <param name="e">The precompiled <see cref="PropertyNotificationEventArgs" /> object whcih includes property name, old and new values</param>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            OnPropertyChanged(this, e);
        }

        /// <summary>
        /// Signals the firing of the property changed event with an explicit sender.
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="e">The <see cref="PropertyNotificationEventArgs" />, which includes the property name, old and new values</param>
        public void OnPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // While suspended, changes are only counted and nothing is raised.
            if (PropertyEventsSuspended)
            {
                Interlocked.Increment(ref propertiesChangedDuringSuspensions);
                return;
            }

            if (PropertyChanged != null)
                PropertyChanged(sender, e);
        }

        /// <summary>
        /// Fires the property changing event, allowing handlers to cancel the change.
        /// </summary>
        /// <param name="propertyName">The name of the property which is about to change</param>
        /// <param name="oldValue">The property's current value</param>
        /// <param name="newValue">The property's proposed value</param>
        /// <returns>True if the change may proceed, false if it was cancelled</returns>
        public Boolean OnPropertyChanging(String propertyName, Object oldValue, Object newValue)
        {
            return OnPropertyChanging(new CancelPropertyNotificationEventArgs(propertyName, oldValue, newValue));
        }

        public Boolean OnPropertyChanging(CancelPropertyNotificationEventArgs e)
        {
            return OnPropertyChanging(this, e);
        }

        public Boolean OnPropertyChanging(Object sender, CancelPropertyNotificationEventArgs e)
        {
            // While suspended, a change is always allowed and no handler is asked.
            if (PropertyEventsSuspended) return true;

            if (PropertyChanging != null)
                PropertyChanging(sender, e);

            // Returns false only when a handler left Cancel set to true.
            return !e.Cancel;
        }

        /// <summary>
        /// Only objects implementing INotifyPropertyChanging are hooked, and null is ignored. Their
        /// events are raised again through this object with the child as sender.
        /// </summary>
        protected void AddPropertyEventHandlers(Object obj)
        {
            var notifyObj = (obj as INotifyPropertyChanging);
            if (notifyObj != null)
            {
                notifyObj.PropertyChanged += property_PropertyChanged;
                notifyObj.PropertyChanging += property_PropertyChanging;
            }
        }

        protected void RemovePropertyEventHandlers(Object obj)
        {
            var notifyObj = (obj as INotifyPropertyChanging);
            if (notifyObj != null)
            {
                notifyObj.PropertyChanged -= property_PropertyChanged;
                notifyObj.PropertyChanging -= property_PropertyChanging;
            }
        }

        protected void SetProperty<T>(String propertyName, ref T propertyField, T value)
        {
            // An equal value raises no events. A veto from a changing handler leaves the field
            // unchanged and suppresses the changed event.
            if (!Object.Equals(value, propertyField) && OnPropertyChanging(propertyName, propertyField, value))
            {
                var oldValue = propertyField;
                propertyField = value;

                // Handlers move from the old value to the new one, so only the current child's
                // events are passed on.
                RemovePropertyEventHandlers(oldValue);
                AddPropertyEventHandlers(propertyField);

                // The changed event is raised after the field already holds the new value.
                OnPropertyChanged(propertyName, oldValue, propertyField);
            }
        }

        protected void property_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(sender, e);
        }

        protected void property_PropertyChanging(Object sender, CancelPropertyNotificationEventArgs e)
        {
            // The result is ignored, but e is the child's own object, so a Cancel set here is
            // visible to the child.
            OnPropertyChanging(sender, e);
        }
    }
}
