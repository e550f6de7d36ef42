/*
 * Extends the standard property-changed event data with old and new values, both fixed after
 * construction. The name-only constructor sets both to null.
 */
using System;
using System.ComponentModel;

namespace ElteLix.AssetManagement.Library
{
    public class PropertyNotificationEventArgs : PropertyChangedEventArgs
    {
        public PropertyNotificationEventArgs(String propertyName) : this(propertyName, null, null) { }

        public PropertyNotificationEventArgs(String propertyName, Object oldValue, Object newValue) : base(propertyName)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public Object NewValue { get; private set; }

        public Object OldValue { get; private set; }
    }
}
