using System.ComponentModel;

namespace ElteLix.AssetManagement.Library
{
    /// <summary>
    /// The args type allows a handler to cancel the change.
    /// </summary>
    public delegate void PropertyChangingEventHandler(object sender, CancelPropertyNotificationEventArgs e);

    /// <summary>
    /// Adds a pre-change event to the standard PropertyChanged notification.
    /// </summary>
    public interface INotifyPropertyChanging : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value is changing.
        /// </summary>
        event PropertyChangingEventHandler  PropertyChanging;
    }
}
