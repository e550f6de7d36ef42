namespace ElteLix.PrintAgent.Communication
{
    /// <summary>
    /// Interface that that models the agent's identity, to authenticate with the server.
    /// </summary>
    public interface IAgentIdentity
    {
        /// <summary>
        /// Gets the customer code
        /// </summary>
        string Customer { get; }

        /// <summary>
        /// Gets the agent Id
        /// </summary>
        string AgentId { get; }

        /// <summary>
        /// Gets the agent version in a four-part dot-delimited string
        /// </summary>
        string AgentVersion { get; }

        /// <summary>
        /// Gets the consumer key
        /// </summary>
        string ConsumerKey { get; }

        /// <summary>
        /// Gets the consumer secret
        /// </summary>
        byte[] ConsumerSecret { get; }
    }
}
