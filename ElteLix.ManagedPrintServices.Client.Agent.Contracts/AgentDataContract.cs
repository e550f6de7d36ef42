namespace ElteLix.ManagedPrintServices.Client.Agent.Contracts
{
    /// <summary>
    /// XML namespaces of the agent's service and data contracts.
    /// </summary>
    public static class AgentDataContract
    {
        public const string Namespace = "http://schemas.eltelix.example/ManagedPrintServices/Agent";
    }
}
