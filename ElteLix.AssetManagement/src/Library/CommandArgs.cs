/*
 * Fills a settings object's properties from command-line arguments by reflection, and prints a
 * usage table from the same attributes. A property marked with a switch attribute becomes true
 * when "/name" appears. A property marked with a parameter attribute takes the text after
 * "/name:", converted to the property's type. Names match without regard to case. Parse checks
 * compulsory parameters only after every property is processed, so a help switch anywhere on the
 * line suppresses the missing-parameter error.
 */
using System;
using System.Globalization;
using System.Reflection;
using ElteLix.AssetManagement.Library.Resources;

namespace ElteLix.AssetManagement.Library
{
	/// <summary>
	/// Enables a Windows application to parse arguments from the command line provided arguments of the form: /switch or /parameter:value
	/// </summary>
	public sealed class CommandArgs
	{
		/// <summary>
		/// The class has only static members, and the private constructor keeps it from being
		/// instantiated.
		/// </summary>
		private CommandArgs()
		{
		}

		/// <summary>
		/// Writes one row per marked property. A switch row has "/name" padded to 19 characters,
		/// then the explanation. A parameter row has the resource-formatted usage column, the
		/// explanation and a compulsory marker when set. A property with both attributes yields two
		/// rows.
		/// </summary>
		public static void ShowHelp(object container)
		{
		    if (container == null)
		    {
		        throw new ArgumentNullException("container");
		    }

		    foreach (PropertyInfo property in container.GetType().GetProperties())
		    {
		        object[] switchAttributes = property.GetCustomAttributes(typeof (CommandLineSwitchAttribute), true);

		        // Only the first attribute of each kind on a property is used, because the break
		        // stops after it.
		        foreach (CommandLineSwitchAttribute switchAttribute in switchAttributes)
		        {
		            Console.Out.WriteLine("{0,-19} {1,-59}", "/" + switchAttribute.Name, switchAttribute.Explanation);
		            break;
		        }

		        switchAttributes = property.GetCustomAttributes(typeof (CommandLineParameterAttribute), true);

		        foreach (CommandLineParameterAttribute valueAttribute in switchAttributes)
		        {
		            string compulsory = string.Empty;
		            if (valueAttribute.Compulsory)
		            {
		                compulsory = Strings.CommandLineParameterCompulsory;
		            }

		            Console.Out.WriteLine("{0,-19} {1,-43} {2,-15}",
		                                  string.Format(CultureInfo.CurrentCulture, Strings.CommandLineParameterValueUsageColumn, valueAttribute.Name),
		                                  valueAttribute.Explanation,
		                                  compulsory);

		            break;
		        }
		    }
		}

		/// <summary>
		/// Properties with no matching argument keep their current value. A bad switch type or an
		/// unconvertible value throws FormatException at once. A missing compulsory parameter
		/// throws ArgumentException at the end.
		/// </summary>
		public static void Parse(string[] arguments, object container)
		{
		    if (container == null)
		    {
		        throw new ArgumentNullException("container");
		    }

		    bool displayHelp = false;
		    string missingParameter = null;

		    foreach (PropertyInfo property in container.GetType().GetProperties())
		    {
		        object[] switchAttributes = property.GetCustomAttributes(typeof (CommandLineSwitchAttribute), true);

		        foreach (CommandLineSwitchAttribute switchAttribute in switchAttributes)
		        {
		            string switchName = switchAttribute.Name;
		            string switchArgument = "/" + switchName;

		            foreach (string argument in arguments)
		            {
		                // The whole argument must equal "/name", so "/verbose:true" does not set a
		                // switch named verbose. Every argument is scanned, so a repeated switch
		                // just sets true again.
		                if (string.Compare(argument, switchArgument, true, CultureInfo.InvariantCulture) == 0)
		                {
		                    // The type is checked only when the switch is actually present on the
		                    // line.
		                    if (property.PropertyType != typeof (bool))
		                    {
		                        throw new FormatException(string.Format(CultureInfo.InvariantCulture, "The switch property {0} must be of type System.Boolean but is of type {1}.", property.Name, property.PropertyType.ToString()));
		                    }

		                    // The help flag lifts the compulsory checks, which run after all
		                    // properties are processed.
		                    if (string.Compare(Strings.CommandLineHelpSwitch, switchName, true, CultureInfo.InvariantCulture) == 0)
		                    {
		                        displayHelp = true;
		                    }

		                    property.SetValue(container, true, null);
		                }
		            }

		            break;
		        }

		        switchAttributes = property.GetCustomAttributes(typeof (CommandLineParameterAttribute), true);

		        foreach (CommandLineParameterAttribute valueAttribute in switchAttributes)
		        {
		            bool valueAttained = false;

		            string prefix = "/" + valueAttribute.Name + ":";

		            foreach (string argument in arguments)
		            {
		                // For example, name "port" matches "/PORT:80", and "80" is converted to
		                // the property type with the invariant culture. If the parameter appears
		                // twice, each match overwrites the previous one, so the last one wins.
		                // "/port:" yields an empty value, which fails conversion to a numeric
		                // type.
		                if (argument.StartsWith(prefix, true, CultureInfo.InvariantCulture))
		                {
		                    string value = argument.Substring(prefix.Length, argument.Length - prefix.Length);

		                    try
		                    {
		                        object v = Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
		                        property.SetValue(container, v, null);

		                        valueAttained = true;
		                    }
		                    catch
		                    {
		                        throw new FormatException(string.Format(CultureInfo.InvariantCulture, Strings.ErrorParameterFormatInvalid, value, valueAttribute.Name));
		                    }
		                }
		            }

		            // The first missing compulsory parameter is reported after the loop, unless
		            // the help switch has been seen.
		            if (valueAttribute.Compulsory && !valueAttained && missingParameter == null)
		            {
		                missingParameter = valueAttribute.Name;
		            }

		            break;
		        }
		    }

		    if (!displayHelp && missingParameter != null)
		    {
		        throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Strings.ErrorCompulsoryParameterNotSupplied, missingParameter));
		    }
		}
	}
}
