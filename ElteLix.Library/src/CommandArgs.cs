using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace ElteLix.Library {
	/// <summary>
	/// Code to support command-line interface processing.
	/// </summary>
	/// <remarks>
	/// Effectively, command-line switches (typically with no parameters) are specified as boolean properties 
	/// and any parameters are specified as more generic properties (for which the type will be directly
	/// parsed from the input string by this class). The attributes are used by the ShowHelp method
	/// to print out detailed command-line information along with explanations.
	/// </remarks>
	public sealed class CommandArgs {
		/// <summary>
		/// Keep this class in its lonely corner...
		/// </summary>
		private CommandArgs() {
		}

		/// <summary>
		/// Prints out program command-line help information.
		/// </summary>
		/// <param name="container">The object into which the parameters are read during parsing.</param>
		/// <exception cref="ArgumentNullException">Thrown if the container parameter is null.</exception>
		public static void ShowHelp(object container) {
			// Sanity check...
			if (container == null) {
				throw new ArgumentNullException(nameof(container));
			}

			// Loop through the properties of the container class...
			var type = container.GetType();
			// Only public properties are scanned, in reflection order, so help lines come out in
			// no guaranteed order.
			foreach (var property in type.GetProperties()) {
				// Look for switch attributes...
				var switchAttributes = property.GetCustomAttributes(typeof(CommandLineSwitchAttribute), true);
				foreach (var attribute in switchAttributes) {
					// Print out a switch explanation...
					var switchAttribute = (CommandLineSwitchAttribute)attribute;
					Console.Out.WriteLine("{0,-19} {1,-59}", "/" + switchAttribute.Name, switchAttribute.Explanation);
					// Only the first switch attribute on a property is printed.
					break;
				}
				
				// Look for parameter attributes...
				var parameterAttributes = property.GetCustomAttributes(typeof(CommandLineParameterAttribute), true);
				foreach (var attribute in parameterAttributes) {
					// Print out a parameter explanation...
					var parameterAttribute = (CommandLineParameterAttribute)attribute;
					var required = string.Empty;
					if (parameterAttribute.Compulsory) {
						required = Properties.SR.CommandLineParameterCompulsory;
					}
					// The 19/43/15 column widths keep parameter rows lined up with the 19/59
					// switch rows above. The usage column takes the name and the value's type.
					Console.Out.WriteLine("{0,-19} {1,-43} {2,-15}", string.Format(CultureInfo.CurrentCulture, Properties.SR.CommandLineParameterValueUsageColumn, parameterAttribute.Name, property.PropertyType.Name), parameterAttribute.Explanation, required);
					break;
				}
			}
		}
		
		/// <summary>
		/// Parses the command-line arguments, assigning them to fields in the container object.
		/// </summary>
		/// <param name="arguments">The parameters passed on the command-line.</param>
		/// <param name="container">The object into which the parameters are read during parsing.</param>
		/// <exception cref="ArgumentNullException">Thrown if the container parameter is null.</exception>
		/// <exception cref="FormatException">Thrown if parameters are supplied in an incorrect or unsupported format.</exception>
		/// <exception cref="ArgumentException">Thrown if required parameters are missing from the command-line.</exception>
		public static void Parse(string[] arguments, object container) {
			// Sanity check...
			var supportedArguments = new Dictionary<string, string>();
			if (container == null) {
				throw new ArgumentNullException(nameof(container));
			}

			// Remember whether or not the help parameter was supplied on the command-line...
			var helpParameterFound = false;
			string missingParameter = null;
			
			// Loop through the properties of the container class...
			var type = container.GetType();
			// Each property may carry both a switch and a parameter attribute; the two are handled
			// independently.
			foreach (var property in type.GetProperties()) {
				// Look for switch attributes...
				var switchAttributes = property.GetCustomAttributes(typeof(CommandLineSwitchAttribute), true);
				foreach (var attribute in switchAttributes) {
					// Do we have a switch?
					var switchAttribute = (CommandLineSwitchAttribute)attribute;
					var switchName = switchAttribute.Name;
						
					// Does the switch exist in the list of command-line switches?
					var argument = "/" + switchName;
					foreach (var argValue in arguments) {
						// Switch names match case-insensitively, so "/HELP" and "/help" both set
						// the property.
						if (string.Compare(argValue, argument, true, CultureInfo.InvariantCulture) == 0) {
							// Datatype check...
							if (property.PropertyType != typeof(bool)) {
								// A switch bound to a non-bool property is a declaration error and
								// throws as soon as the switch appears.
								throw new FormatException(string.Format(CultureInfo.InvariantCulture, "The switch property {0} must be of type System.Boolean but is of type {1}.", property.Name, property.PropertyType.ToString()));
							}
							
							// Have we entered what could be the help parameter?
							if (string.Compare(Properties.SR.CommandLineHelpSwitch, switchName, true, CultureInfo.InvariantCulture) == 0) {
								helpParameterFound = true;
							}
							
							// Yep! Switch on the value...
							property.SetValue(container, true, null);
							// Keyed by the exact argument text, so the final unrecognised-argument
							// pass sees it as known.
							supportedArguments[argValue] = property.Name;
						}
					}
					break;
				}
				
				// Look for parameters...
				var parameterAttributes = property.GetCustomAttributes(typeof(CommandLineParameterAttribute), true);
				foreach (var attribute in parameterAttributes) {
					// Do we have a parameter?
					var parameterAttribute = (CommandLineParameterAttribute)attribute;
					var parameterFound = false;
					var parameterName = "/" + parameterAttribute.Name + ":";

					// Does the parameter exist in the list of command-line parameters?
					foreach (var argValue in arguments) {
						// Matches on the "/name:" prefix; a parameter repeated on the command line
						// is applied once per occurrence and the last value wins.
						if (argValue.StartsWith(parameterName, true, CultureInfo.InvariantCulture)) {
							// Yep! Parse out the value...
							var value = argValue.Substring(parameterName.Length, argValue.Length - parameterName.Length);
							try {
								// Try to change the string type to the specified property type...
								object parameter;
								if (property.PropertyType.IsEnum) {
									// Enum.Parse is case-sensitive here, so "/mode:fast" does not
									// match a member named Fast.
									parameter = Enum.Parse(property.PropertyType, value);
								}
								else {
									parameter = Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
								}
								property.SetValue(container, parameter, null);
								parameterFound = true;
								supportedArguments[argValue] = property.Name;
							}
							catch {
								// Any conversion failure, including overflow or an unknown enum
								// name, is reported as a FormatException naming the value and
								// parameter.
								throw new FormatException(string.Format(CultureInfo.InvariantCulture, Properties.SR.ParameterFormatInvalid, value, parameterAttribute.Name));
							}
						}
					}
					
					// Check that we found all compulsory parameters...
					if (parameterAttribute.Compulsory && !parameterFound && missingParameter == null) {
						missingParameter = parameterAttribute.Name;
					}
					
					break;
				}
			}

			if (!helpParameterFound && missingParameter != null) {
				throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Properties.SR.CompulsoryParameterNotSupplied, missingParameter));
			}

			// Check for unsupported switches and parameters...
			if (!helpParameterFound) {
				// Every argument must have matched a switch or parameter; the first unmatched one
				// throws, unless help was requested.
				foreach (var argValue in arguments) {
					var result = string.Empty;
					if (!supportedArguments.TryGetValue(argValue, out result)) {
						throw new ArgumentException(string.Format(Properties.SR.UnrecognisedParameter, argValue));
					}
				}
			}
		}
	}
}
