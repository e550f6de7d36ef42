/*
 * Adds a writable Cancel flag to property notification data with old and new values, so a handler
 * can stop a pending change.
 */
using System;

namespace ElteLix.AssetManagement.Library
{
    public class CancelPropertyNotificationEventArgs : PropertyNotificationEventArgs
    {
        public CancelPropertyNotificationEventArgs(String propertyName) : this(propertyName, null, null) { }

        public CancelPropertyNotificationEventArgs(String propertyName, Object oldValue, Object newValue) : base(propertyName, oldValue, newValue) { }

        public Boolean Cancel { get; set; }
    }
}
