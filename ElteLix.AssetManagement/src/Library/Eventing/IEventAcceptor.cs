/*
 * Decides, as a plain yes or no, whether a given event is accepted.
 */
namespace ElteLix.AssetManagement.Library.Eventing
{
    public interface IEventAcceptor
    {
        bool    Accepted(IEvent e);
    }

}
