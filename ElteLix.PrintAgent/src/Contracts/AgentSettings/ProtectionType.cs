namespace ElteLix.PrintAgent.Contracts.AgentSettings
{
	/// <summary>
	/// Content protection type
	/// </summary>
	public enum ProtectionType
	{
		/// <summary>
		/// No protection
		/// </summary>
		None,

		/// <summary>
		/// Document content is replaced by a hash value.
		/// </summary>
		Hashed,

		/// <summary>
		/// Document content is omitted (removed).
		/// </summary>
		Omitted
	}
}
