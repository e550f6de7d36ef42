using ElteLix.PrintAgent.Contracts;

namespace ElteLix.PrintAgent.AgentStatus
{
    public class RemoteLogTransferAction : IAction
    {
        private IServiceLifetimeEvents lifetimeEvents;
        public RemoteLogTransferAction(IServiceLifetimeEvents lifetimeEvents)
        {
            // A null value falls back to a new ServiceLifetimeEvents, so Execute always has a
            // non-null instance.
            this.lifetimeEvents = lifetimeEvents ?? new ServiceLifetimeEvents();
        }

        public string Name => "RemoteLogTransfer";

        public bool Execute(object arg)
        {
            // A server action (ActionProcessor) hands in no settings object: the action itself is the request.
            RemoteLogTransferer.Initiate((arg as Contracts.AgentSettings.RemoteLogTransfer) ?? new Contracts.AgentSettings.RemoteLogTransfer(), lifetimeEvents);
            // False means no service stop is pending, so the caller goes on to process downloads.
            return false;
        }
    }
}
