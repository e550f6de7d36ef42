namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// The XML namespace of the agent's data contracts (the others write the same literal).
    /// </summary>
    public static class PrintAgentDataContract
    {
        public const string Namespace = "http://www.evritro.com/Beacon";
    }
}
