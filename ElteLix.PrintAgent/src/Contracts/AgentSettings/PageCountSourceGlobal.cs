namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
    /// <summary>
    /// Page count source preference
    /// </summary>
    public enum PageCountSourceGlobal
    {
		/// <summary>
		/// Agent will use its own heuristics to decide which page count to believe
		/// </summary>
        UseHeuristics,

		/// <summary>
		/// Agent always believes the page counter count
		/// </summary>
        UsePageCountAlways,

		/// <summary>
		/// Agent always believing the Windows spooler page count
		/// </summary>
        UseWindowsAlways
    }
}
