/*
 * Supplies the PropertyChanged event and a virtual raiser that subclasses override to add
 * notifications.
 */
using System.ComponentModel;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Models
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void FirePropertyChanged(string propertyName)
        {
            // Null names are dropped; the local copy guards against unsubscription between check
            // and call.
            var handler = PropertyChanged;
            if (handler != null && propertyName != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
