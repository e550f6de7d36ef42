using System;

namespace ElteLix.AssetManagement.Library
{
	/// <summary>
	/// Marks a property as being enabled if a switch with the given name is supplied on the command line
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CommandLineSwitchAttribute : Attribute
	{
		/// <summary>
		/// Both fields are set only by the public constructor and are read-only afterwards.
		/// </summary>
		private string name;
		private string explanation;

		/// <summary>
		/// The name of switch to look for on the command line, excluding the / mark.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// The help text which accompanies the switch
		/// </summary>
		public string Explanation
		{
			get { return explanation; }
		}

		/// <summary>
		/// Hidden so that every use of the attribute must supply a name and an explanation.
		/// </summary>
		private CommandLineSwitchAttribute()
		{
		}

		/// <summary>
		/// Create a new instance of the attribute and initialize it with a name and explanation
		/// </summary>
		/// <param name="name">The name of switch to look for on the command line, excluding the /</param>
		/// <param name="explanation">The help text which accompanies the switch</param>
		public CommandLineSwitchAttribute(string name, string explanation)
		{
			this.name = name;
			this.explanation = explanation;
		}
	}
}
