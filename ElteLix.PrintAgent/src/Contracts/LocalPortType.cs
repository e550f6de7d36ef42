namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Identifies the local port type.
	/// </summary>
    public enum LocalPortType
    {
		/// <summary>
		/// Undefined port type
		/// </summary>
        Unknown,

		/// <summary>
		/// USB
		/// </summary>
        USB,

		/// <summary>
		/// Parallel - FILE, LPTx
		/// </summary>
        Parallel,

		/// <summary>
		/// Serial - COMx.
		/// </summary>
        Serial
    }
}
