/*
 * Turns command-line switches of the form /Name or /Name:value into the mode flags the updater
 * runs with. ReadArgs first splits each argument into an upper-cased option and a value, then the
 * constructor maps the known options onto properties. Any other option turns on ShowHelp and is
 * kept as UnknownArg. Update mode is the default unless /ROLLBACK or /RUNPROGRESSUI is given.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.PrintAgent.Updater
{
    /// <summary>
    /// Data holder for descriptive option -> argument pairs.
    /// </summary>
    public sealed class Usage
    {
		/// <summary>
		/// Keys are upper-cased, so /rollback and /ROLLBACK collapse into one entry and the later
		/// argument's value wins.
		/// </summary>
		private Dictionary<string, string> options = new Dictionary<string, string>();

		/// <summary>
		/// Parses the command-line arguments.
		/// </summary>
		/// <param name="args">The command-line arguments to parse.</param>
        public Usage(string[] args)
        {
			ReadArgs(args);
            ShowHelp = false;
            UnknownArg = "";
            // -1 stays when the option is missing or its value is not an integer, as with
            // /InitiatorSessionId:abc.
            InitiatorSessionId = -1;

            foreach (var pair in options)
            {
                switch (pair.Key.ToUpper())
                {
                    case "/INITIATORSESSIONID":
                        int getId;
                        if (int.TryParse(pair.Value, out getId))
                            InitiatorSessionId = getId;
                        break;
                    case "/ROLLBACK":
                        RunRollback = true;
                        break;
                    case "/RUNPROGRESSUI":
                        RunProgressUI = true;
                        break;
                    case "/SHOWBALLOON":
                        ShowBalloon = true;
                        break;
                    case "/?":
                    case "/HELP":
                        ShowHelp = true;
                        break;
                    // If several unknown options appear, UnknownArg keeps whichever one the loop
                    // reaches last.
                    default:
                        ShowHelp = true;
                        UnknownArg = pair.Key;
                        break;
                }
            }

            // No arguments at all gives update mode; /RunProgressUI alone gives neither update nor
            // rollback, so IsExecutionMode is false.
            RunUpdate = !RunRollback && !RunProgressUI;
        }

        public bool ShowHelp { get; private set; }
		public string UnknownArg { get; private set; }

        public bool RunRollback { get; private set; }
		public bool RunProgressUI { get; private set; }
		public bool RunUpdate { get; private set; }
		public bool ShowBalloon { get; private set; }

		public bool IsExecutionMode { get { return RunRollback || RunUpdate;}}
		public string ExecutionType { get { return RunRollback ? "Rollback" : RunUpdate ? "Update" : ""; } }

        public int InitiatorSessionId { get; private set; }

        private void ReadArgs(string[] args)
		{
			foreach (string arg in args)
			{
				// "/InitiatorSessionId:5" gives option "/InitiatorSessionId" and value "5". With
				// no colon, separatorIndex is -1 and the value is the whole argument.
				int separatorIndex = arg.IndexOf(':');

				string option = (separatorIndex == -1) ? arg : arg.Substring(0, separatorIndex);
				string value = arg.Substring(separatorIndex + 1);

				// Strips one pair of surrounding quotes, so /X:"a b" gives a b; a value that is
				// just one quote character is left as it is.
				if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
					value = value.Substring(1, value.Length - 2);

				options[option.ToUpper()] = value;
			}
		}

		public override string ToString()
		{
			return $"Rollback:{RunRollback} ProgressUI={RunProgressUI} Update={RunUpdate} ShowBalloon={ShowBalloon} Initiator={InitiatorSessionId}";
		}
    }
}
