/*
 * Pauses and restarts property events; resuming returns a boolean, and the suspension state can be
 * read.
 */
namespace ElteLix.AssetManagement.Library
{
    public interface INotifyPropertySuspendEvents
    {
        void    SuspendPropertyEvents();
        bool    ResumePropertyEvents();

        bool    PropertyEventsSuspended { get; }
    }
}
