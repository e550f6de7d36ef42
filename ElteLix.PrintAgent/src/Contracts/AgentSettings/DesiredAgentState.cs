namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// Specifies the state that the agent should be in.
    /// </summary>
    public enum DesiredAgentState
    {
        /// <summary>
        /// The backspool is enabled and being populated.
        /// </summary>
        Enabled,

		/// <summary>
		/// The backspool is disabled, but data will still be collected and saved.
		/// </summary>
        Disabled,

		/// <summary>
		/// The backspool is disabled and all data collected has been uninstalled.
		/// </summary>
        Uninstalled,

        /// <summary>
        /// JobPosting reads the enabled state under this name.
        /// </summary>
        Available = Enabled
    }
}
