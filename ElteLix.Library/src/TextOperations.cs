/*
 * Parses a single CSV line into its values, undoing quoting and doubled quotes.
 */
using System.Collections.Generic;
using System.Text;

namespace ElteLix.Library
{
    public static class TextOperations
    {
        /// <summary>
        /// Splits one CSV line into its values, the reverse of CsvWriter: commas separate values,
        /// a value in quotes may hold commas and doubled quotes ("a""b" gives a"b).
        /// </summary>
        public static IList<string> SplitCsvLine(string line)
        {
            var values = new List<string>();
            var value = new StringBuilder();
            var inQuotes = false;
            // Only the inQuotes flag carries state between characters; i is advanced by one more
            // when a doubled quote is consumed.
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (inQuotes)
                {
                    if (ch != '"')
                    {
                        value.Append(ch);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        // Inside quotes, a pair of quotes gives one quote character, and the
                        // second quote is skipped.
                        value.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else if (ch == '"')
                {
                    // A quote also opens quoting in the middle of a value: a"b,c"d gives the
                    // single value ab,cd.
                    inQuotes = true;
                }
                else if (ch == ',')
                {
                    values.Add(value.ToString());
                    value.Length = 0;
                }
                else if (ch != '\r' && ch != '\n')
                {
                    // CR and LF are dropped only outside quotes; inside quotes they are kept.
                    value.Append(ch);
                }
            }
            // The last value is always added, so an empty line gives one empty value and "a,"
            // gives "a" and "".
            values.Add(value.ToString());
            return values;
        }
    }
}
