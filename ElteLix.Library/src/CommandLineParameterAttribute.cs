using System;

namespace ElteLix.Library {
	/// <summary>
	/// Defines a command-line parameter property attribute, containing the name of the parameter in the form
	/// /name:type, whether or not it is required, and its explanation.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CommandLineParameterAttribute : Attribute {
		/// <summary>
		/// CommandLineParameterAttribute objects must always be specified with values in the constructor.
		/// </summary>
		private CommandLineParameterAttribute() {}
		
		/// <summary>
		/// Creates a new instance of the CommandLineParameterAttribute class.
		/// </summary>
		/// <param name="name">The name of the command-line parameter.</param>
		/// <param name="explanation">An explanation of the command-line parameter.</param>
		/// <param name="compulsory">Whether or not this parameter is required on the command-line.</param>
		public CommandLineParameterAttribute(string name, string explanation, bool compulsory) {
			// The name is matched as "/name:" by CommandArgs.Parse, so it should not include the
			// slash or colon.
			this.name = name;
			this.explanation = explanation;
			this.compulsory = compulsory;
		}

		/// <summary>
		/// Creates a new instance of the CommandLineParameterAttribute class.
		/// </summary>
		/// <param name="name">The name of the command-line parameter.</param>
		/// <param name="explanation">An explanation of the command-line parameter.</param>
		public CommandLineParameterAttribute(string name, string explanation) {
			// Compulsory keeps its default of false with this overload.
			this.name = name;
			this.explanation = explanation;
		}
		
		/// <summary>
		/// Gets whether or not this parameter is required on the command-line.
		/// </summary>
		public bool Compulsory {
			get { return compulsory; }
		}
		
		/// <summary>
		/// Gets the name of the command-line parameter.
		/// </summary>
		public string Name {
			get { return name; }
		}
		
		/// <summary>
		/// Gets a descriptive explanation of the command-line parameter.
		/// </summary>
		public string Explanation {
			get { return explanation; }
		}

		bool compulsory;
		string name;
		string explanation;
	}
}
