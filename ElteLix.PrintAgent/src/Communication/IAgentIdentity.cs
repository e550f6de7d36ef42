namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// The interface does not say whether the ConsumerSecret array is shared, so callers should
    /// treat it as read-only.
    /// </summary>
    public interface IAgentIdentity
    {
        /// <summary>
        /// The customer for whom this agent is registered.
        /// </summary>
        string Customer { get; }

        /// <summary>
        /// The id allocated to this agent.
        /// </summary>
        string AgentId { get; }

        /// <summary>
        /// The version of the agent code.
        /// </summary>
        string AgentVersion { get; }

        /// <summary>
        /// The consumer key.
        /// </summary>
        string ConsumerKey { get; }

        /// <summary>
        /// The consumer secret.
        /// </summary>
        byte[] ConsumerSecret { get;}
    }
}
