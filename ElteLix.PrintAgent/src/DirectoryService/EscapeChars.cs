using System;

namespace ElteLix.PrintAgent.DirectoryService
{
	/// <summary>
	/// The type of characters to escape.
	/// </summary>
	[Flags]
    public enum EscapeChars
	{
// ReSharper disable once UnusedMember.Global
		/// <summary>
		/// No special characters
		/// </summary>
		None			= 0x00,

		/// <summary>
		/// Control characters (0-31)
		/// </summary>
		ControlChars	= 0x01,

		/// <summary>
		/// Special characters, eg. ,+"\&lt;&gt;;
		/// </summary>
		SpecialChars	= 0x02,

		/// <summary>
		/// Multiple byte characters.
		/// </summary>
		MultibyteChars	= 0x04//escape multibyte ie non-ASCII
	}
}
