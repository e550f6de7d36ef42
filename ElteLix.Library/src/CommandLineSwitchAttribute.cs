using System;

namespace ElteLix.Library {
	/// <summary>
	/// Defines a command-line switch property attribute, containing the name of the switch and its explanation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CommandLineSwitchAttribute : Attribute {
		/// <summary>
		/// CommandLineSwitchAttribute objects must always be specified with values in the constructor.
		/// </summary>
		private CommandLineSwitchAttribute() {}
		
		/// <summary>
		/// Creates a new instance of the CommandLineSwitchAttribute class.
		/// </summary>
		/// <param name="name">The name of the command-line switch.</param>
		/// <param name="explanation">An explanation of the command-line switch.</param>
		public CommandLineSwitchAttribute(string name, string explanation) {
			// Name and explanation are stored as given, without validation, so a null name gives
			// the switch "/".
			this.name = name;
			this.explanation = explanation;
		}
		
		/// <summary>
		/// Gets the name of the command-line switch.
		/// </summary>
		public string Name {
			get { return name; }
		}

		/// <summary>
		/// Gets a descriptive explanation of the command-line switch.
		/// </summary>
		public string Explanation {
			get { return explanation; }
		}

		string name;
		string explanation;
	}
}
