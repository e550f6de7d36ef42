using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace ElteLix.Shared.PrintTracker.Library
{
    /// <summary>
    /// Class of Pjl Commands used by HP Eprint
    /// </summary>
    public abstract class PjlCommands
    {
        /// <summary>
        /// Constructor for PjlCommands
        /// </summary>
        /// <param name="stream">Spool file stream</param>
        public PjlCommands(Stream stream)
        {
            // The header is read once here, so later changes to the stream are not seen by
            // CommandValues.
            CommandValues = LoadFileHeader(stream);
        }

        #region Public wrappers

        /// <summary>
        /// Provides a static value command from a Pjl Command
        /// </summary>
        /// <param name="command">Pjl command to extract a value from</param>
        /// <returns>Value provided to the wrapper command</returns>
        public string ExtractCommandValue(string command)
        {
            return ExtractCommandValue(command, arg => arg);
        }

        /// <summary>
        /// Provides a valued command from a Pjl Command
        /// </summary>
        /// <param name="command">Pjl command to extract a value from</param>
        /// <param name="process">Transform to apply to the value of the command</param>
        /// <returns>Processed value from the wrapper command</returns>
        public string ExtractCommandValue(string command, Func<string, string> process)
        {
            return process(Extract(Find(CommandValues, command)));
        }

        #endregion

        #region Get Pjl commands

        /// <summary>
        /// Reads the start of the stream that holds the Pjl based commands
        /// </summary>
        /// <param name="stream">Stream to read Pjl commands from</param>
        /// <returns>Commands from the stream</returns>
        List<string> LoadFileHeader(Stream stream)
        {
            // Only the first 8192 bytes are read; commands past that point are never found. The
            // cast is safe because the value is capped first.
            var streamLenth = (int)Math.Min(stream.Length, 8192);
            var buffer = new byte[streamLenth];
            var offset = 0;
            while (0 < streamLenth)
            {
                // Read may return fewer bytes than asked, so the loop keeps filling the buffer
                // until it is full or the stream ends.
                var readAmount = stream.Read(buffer, offset, streamLenth);
                if (readAmount <= 0)
                {
                    break;
                }
                streamLenth -= readAmount;
                offset += readAmount;
            }
            // If the stream ends early, the rest of the buffer stays zero bytes, which fall after
            // any header text.
            return SplitPjlHeader(buffer);
        }

        /// <summary>
        /// Splits the Pjl Header by new lines into commands
        /// </summary>
        /// <param name="header">Header stream readthrough</param>
        /// <returns>Lines from the Pjl Header</returns>
        List<string> SplitPjlHeader(byte[] header)
        {
            // Buffers of 20 bytes or fewer give an empty list, as does any buffer without the
            // escape sequence or the language switch.
            if (header.Length > 20) //Shortest possible pjl header
            {
                var headerMagic = new byte[] { 0x1b, 0x25, 0x2D, 0x31, 0x32, 0x33, 0x34, 0x35, 0x58 }; //Esc%-12345X
                var isPjlHeader = header.Take(headerMagic.Length).SequenceEqual(headerMagic);
                if (isPjlHeader)
                {
                    var headerString = Encoding.UTF8.GetString(header);
                    // Only the text before the language switch is kept, so print data after it is
                    // never split into commands.
                    var headerEnd = headerString.IndexOf("@PJL ENTER LANGUAGE");
                    if (headerEnd > 0)
                    {
                        // Lines split on '\n' alone keep any trailing '\r', which Extract ignores
                        // because it stops at the closing quote.
                        var headerCommands = headerString.Substring(0, headerEnd).Split('\n');
                        return headerCommands.ToList();
                    }
                }
            }
            return new List<string>();
        }

        #endregion
        
        #region Extract Pjl string

        /// <summary>
        /// Finds a regex match from the available command values
        /// </summary>
        /// <param name="values">Pjl command values</param>
        /// <param name="command">Regex to match to Pjl values</param>
        /// <returns>Matching command value</returns>
        string Find(IEnumerable<string> values, string command)
        {
            // The command is used as a regex pattern, so characters like '.' or '(' in it act as
            // regex syntax. Matching ignores case.
            var commandMatch = new Regex(".*" + command + ".*", RegexOptions.IgnoreCase);
            // The first matching line wins, and no match gives an empty string.
            return values.FirstOrDefault(cmd => commandMatch.IsMatch(cmd)) ?? String.Empty;
        }

        /// <summary>
        /// Extracts the quoted value from a Pjl command
        /// </summary>
        /// <param name="value">Pjl command to extract value from</param>
        /// <returns>Quoted valued as a string</returns>
        string Extract(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var valStart = value.IndexOf('"');
                // If there is no quote, IndexOf gives -1 and this makes it 0, which the next check
                // rejects.
                valStart++;
                if (0 < valStart && valStart < value.Length)
                {
                    var valEnd = value.IndexOf('"', valStart);
                    // An opening quote with no closing quote gives an empty string.
                    if (0 < valEnd)
                    {
                        return value.Substring(valStart, valEnd - valStart);
                    }
                }
            }
            return String.Empty;
        }

        #endregion


        
        #region Public properties

        /// <summary>
        /// Gets the current command values
        /// </summary>
        public IList<string> CommandValues
        {
            get;
            private set;
        }

        #endregion
    }
}
