/*
 * Handles one event and returns nothing, so its whole effect is through side effects.
 */
namespace ElteLix.AssetManagement.Library.Eventing
{
    public interface IEventProcessor
    {
        void    Process(IEvent e);
    }
}
