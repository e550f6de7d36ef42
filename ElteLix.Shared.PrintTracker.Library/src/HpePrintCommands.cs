/*
 * Derives a print job's user name from PJL header lines that the base constructor has already
 * loaded, trying the NT account value first, then the user name, then the email value, taking each
 * fallback only when the previous result is blank.
 */
using System;
using System.Linq;
using System.IO;

namespace ElteLix.Shared.PrintTracker.Library
{
    public class HpePrintCommands : PjlCommands
    {
        #region Constructor

        /// <summary>
        /// Constructor for PJL commands
        /// </summary>
        /// <param name="stream">Spool stream to load Pjl commands from</param>
        public HpePrintCommands(Stream stream)
            : base(stream)
        {
            ExtractUserName();
        }

        void ExtractUserName()
        {
            UserName = ExtractCommandValue("@PJL SET ePrintNTAccount", v => {
                if (!string.IsNullOrWhiteSpace(v))
                {
                    var domainStart = v.IndexOf('\\');
                    if (0 <= domainStart && domainStart < v.Length - 1)
                    {
                        return v.Substring(domainStart + 1);
                    }
                    else
                    {
                        return v;
                    }
                }
                else
                {
                    // Null marks the value as missing so the fallbacks below run.
                    return null;
                }
            });
            if(string.IsNullOrWhiteSpace(UserName))
            {
                UserName = ExtractCommandValue("@PJL SET ePrintUsername");
            }
            if (string.IsNullOrWhiteSpace(UserName))
            {
                // If all three are blank, UserName ends as an empty string, since Extract returns
                // empty when no header line matches.
                UserName = ExtractCommandValue("@PJL SET ePrintEmail");
            }
        }

        #endregion


        #region Public properties

        /// <summary>
        /// Gets or sets the user name load from the PjlCommand values
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        #endregion
    }
}
