using System;
using System.Linq;
using System.Text;

using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.PrintAgentConfiguration
{
    public class Options
    {
        public bool runSilent { get; set; }
		public bool showHelp { get; set; }
		public bool register { get; set; }
		public string configFolder { get; set; }
        public string stashReg { get; set; }                // Stash and revert registration
		public string switchReg { get; set; }				// Save registration and switch
		public bool clearReg { get; set; }                  // Clear registration for a fresh start
		public bool dontStartServices { get; set; }         // Don't start services on application exit

		/// <summary>
		/// Available arguments
		/// <code>
		/// -Silent
		/// -Register
		/// -configFolder:
		/// -ClearRegistration
		/// -StashRegion:
		/// -SwitchRegion:
		/// -DontStartServices
		///	-Help
		/// </code>
		/// </summary>
		private const string helpArg1 = "-Help";
		private const string helpArg2 = "-?";
		private const string silentArg = "-Silent";
		private const string folderArg = "-configFolder:";
		private const string registerArg = "-Register";
        private const string clearRegArg = "-ClearRegistration";
        private const string stashRegArg = "-StashRegion:";
		private const string switchRegArg = "-SwitchRegion:";
		private const string dontStartServicesArg = "-DontStartServices";

        /// <summary>
        /// Flags match only whole arguments, ignoring case; value options match by prefix.
        /// </summary>
        public static Options ParseArgs(string[] args)
		{
			DumpArgs(args);
			return new Options
			{
				runSilent = HasFlag(args, silentArg),
				register = HasFlag(args, registerArg),
				stashReg = GetValue(args, stashRegArg),
				switchReg = GetValue(args, switchRegArg),
				clearReg = HasFlag(args, clearRegArg),
				configFolder = GetValue(args, folderArg),
				dontStartServices = HasFlag(args, dontStartServicesArg),
				showHelp = HasFlag(args, helpArg1) || HasFlag(args, helpArg2)
			};
		}

		#region Utilities for processing args.

		private static bool HasFlag (string[] args, string variable)
		{
			foreach (var arg in args)
			{
				// Uses the current culture for the case-insensitive comparison, unlike GetValue
				// which is ordinal.
				if (String.Compare(arg, variable, StringComparison.CurrentCultureIgnoreCase) == 0)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Get argument values from the command line.
		/// Expecting argument format <code>-arg:"value"</code> to be supplied endingly, and comparison is not case sensitive.
		/// </summary>
		private static string GetValue (string[] args, string variable)
		{
			foreach (var arg in args)
			{
				// The first matching argument wins; later repeats are ignored.
				if (arg.StartsWith(variable, StringComparison.OrdinalIgnoreCase))
				{
					// Only the surrounding quotes are removed, e.g. -StashRegion:"EU" gives EU; a
					// bare prefix gives an empty string, not null.
					return arg.Substring(variable.Length).Trim('\"');
				}
			}
			return null;
		}

        /// <summary>
        /// Dump all arguments and execution context to log
        /// </summary>
        private static void DumpArgs(string[] args)
        {
            var builder = new StringBuilder();
            foreach (var arg in args)
            {
                builder.Append(arg);
                builder.Append(" ");
            }
            Logger.Log("Command line args = " + builder.ToString());
        }
        #endregion

        public static void ShowHelp()
		{
			var sb = new StringBuilder();

			sb.AppendLine("Usage: Configuration.exe [options]");
			sb.AppendLine("");
			sb.AppendLine("The options are:");
			sb.AppendLine("  -Silent                        Avoid showing any dialogs");
			sb.AppendLine("  -Register                      One time registration of scout");
			sb.AppendLine("  -configFolder:<folder>  Location of configuration files");
            sb.AppendLine("Multi region registration options:");
            sb.AppendLine("  -StashRegion:<name>      Save machine registration, reverting machine to clean state");
            sb.AppendLine("  -SwitchRegion:<name>      Save machine registration, switch to another region");
            sb.AppendLine("  -ClearRegistration             Remove registration files from machine");
            sb.AppendLine("  -DontStartServices             Don't start services on exit");
			sb.AppendLine("");
			
			Console.WriteLine(sb);
		}
		
	}
}
