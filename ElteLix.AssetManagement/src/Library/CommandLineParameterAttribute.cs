using System;

namespace ElteLix.AssetManagement.Library
{
	/// <summary>
	/// Marks a property as being enabled if a parameter with the given name is supplied on the command line
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CommandLineParameterAttribute : Attribute
	{
		/// <summary>
		/// Stays false when the two-argument constructor is used.
		/// </summary>
		private bool compulsory;
		private string name;
		private string explanation;

		/// <summary>
		/// Determines if the parameter is compulsory
		/// </summary>
		public bool Compulsory
		{
			get { return compulsory; }
		}

		/// <summary>
		/// The name of parameter to look for on the command line, excluding the / mark.
		/// </summary>
		public string Name
		{
			// On the command line the parameter is written as /name:value, and the name is matched
			// ignoring case.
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
		/// Hidden so that every use of the attribute must supply at least a name and an
		/// explanation.
		/// </summary>
		private CommandLineParameterAttribute()
		{
		}

		/// <summary>
		/// Create a new instance of the attribute and initialize it with a name, explanation and compulsory
		/// </summary>
		/// <param name="name">The name of parameter to look for on the command line, excluding the /</param>
		/// <param name="explanation">The help text which accompanies the switch</param>
		/// <param name="compulsory">True if the parameter is compulsory, false otherwise</param>
		public CommandLineParameterAttribute(string name, string explanation, bool compulsory)
		{
			this.name = name;
			this.explanation = explanation;
			this.compulsory = compulsory;
		}

		/// <summary>
		/// Create a new instance of the attribute and initialize it with a name and explanation. The parameter is optional by default.
		/// </summary>
		/// <param name="name">The name of parameter to look for on the command line, excluding the /</param>
		/// <param name="explanation">The help text which accompanies the switch</param>
		public CommandLineParameterAttribute(string name, string explanation)
		{
			// Compulsory is left at false, so a missing parameter is not an error.
			this.name = name;
			this.explanation = explanation;
		}
	}
}
