using System;
using System.Collections.Generic;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater
{
    /// <summary>
    /// Class representing the command line arguments
    /// </summary>
    internal sealed class Usage
    {
        /// <summary>
        /// Keys are stored upper-cased, so option names match regardless of case; a repeated option
        /// keeps its last value.
        /// </summary>
        Dictionary<string, string> options = new Dictionary<string, string>();
        public Usage(string[] args)
        {
            ReadArgs(args);

            InitiatorSessionId = GetInitiatorSessionId();

            RunRollback = options.ContainsKey(Helper.RollbackArg.ToUpper());
            RunProgressUI = options.ContainsKey(Helper.RunProgressUIArg.ToUpper());
            // Update is the default mode, used when neither rollback nor progress UI is requested.
            RunUpdate = !RunRollback && !RunProgressUI;

            ShowBalloon = options.ContainsKey(Helper.ShowBalloon.ToUpper());
        }
        public bool RunRollback { get; private set; }

        public bool RunProgressUI { get; private set; }
        public bool RunUpdate { get; private set; }

        public bool ShowBalloon { get; private set; }

        public bool IsExecutionMode
        {
            get
            {
                return RunRollback || RunUpdate;
            }
        }

        public string ExecutionType
        {
            get
            {
                if (RunRollback) return "Rollback";

                if (RunUpdate) return "Update";

                return "";
            }
        }


        /// <summary>
        /// For Cross session communication mechanism,
        /// The UI will pass event and notification object naming with corresponding sessionID
        /// Base on this sessionID, The RemoteSesssion service are able to response the message.
        /// </summary>
        public int InitiatorSessionId { get; private set; }

        private int GetInitiatorSessionId()
        {
            var sessionId = -1;
            var key = @"/InitiatorSessionId".ToUpper();
            // A missing option and an unparsable value both give -1.
            if (options.ContainsKey(key) && !int.TryParse(options[key], out sessionId))
            {
                sessionId = -1; // Reset in case of an invalid value
            }

            return sessionId;
        }

        private void ReadArgs(string[] args)
        {
            foreach (var arg in args)
            {
                var sep = arg.IndexOf(':');
                var key = sep == -1 ? arg : arg.Substring(0, sep);
                // Without a colon, sep is -1, so the value becomes the whole argument, e.g.
                // "/Rollback" gives key and value "/Rollback".
                var value = arg.Substring(sep + 1);
                // Surrounding quotes are stripped, e.g. "\"5\"" becomes "5". A lone quote
                // character is kept as it is.
                if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    value = value.Substring(1, value.Length - 2);
                }
                options[key.ToUpper()] = value;
            }
        }

        public override string ToString()
        {
            return String.Format(
                "Rollback:{0} ProgressUI={1} Update={2} ShowBalloon={3} Initiator={4}",
                RunRollback, RunProgressUI, RunUpdate, ShowBalloon, InitiatorSessionId
            );
        }
    }
}
