namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// MFD Transaction types.
	/// </summary>
	public enum TransactionType
	{
		/// <summary>
		/// Undefined job type.
		/// </summary>
		Unknown,
	
		/// <summary>
		/// Direct print.
		/// </summary>
		Direct,

		/// <summary>
		/// Normal secureprint
		/// </summary>
		SecureReleased,

		/// <summary>
		/// Secure job deleted by time limit
		/// </summary>
		SecureDeleted,

		/// <summary>
		/// Copied a job
		/// </summary>
		Copy,

		/// <summary>
		/// Printed a fax
		/// </summary>
		Fax,

		/// <summary>
		/// Scanning for email or share, etc.
		/// </summary>
		Scan,
	
		/// <summary>
		/// Job deleted by user cancel.
		/// </summary>
		SecurePurged,

		/// <summary>
		/// Job failed over from home to office and then released.
		/// </summary>
		FailoverReleased
	}
}
