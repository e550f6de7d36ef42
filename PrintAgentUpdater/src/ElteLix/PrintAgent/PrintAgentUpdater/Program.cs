/*
 * Starts the updater executable beside this assembly, if it exists, and passes on this process's
 * arguments. Each argument is re-quoted so that usual Windows parsing gives the same arguments
 * back. Main does not wait for the child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ElteLix.PrintAgent.PrintAgentUpdater
{
    class Program
    {
        public static string UpdaterExecutable = "PrintAgentUpdater_net4.exe";

        private static string QuoteArgument(string arg)
        {
            // A non-empty argument with no whitespace or quote passes through unchanged, and an
            // empty one becomes "".
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return arg;
            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                // Backslashes before a quote are doubled, plus one to escape the quote. Elsewhere
                // they stay as they are.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they don't escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        static void Main(string[] args)
        {
            // Any failure, including a failed start, is swallowed and Main exits normally.
            try
            {
                //rerun new updater
                string newUpdaterFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), UpdaterExecutable);
                if (File.Exists(newUpdaterFile))
                {                    
                    // Arguments are quoted as needed and joined with single spaces.
                    string parameters = string.Join(" ", Array.ConvertAll(args, QuoteArgument));
                    Process.Start(newUpdaterFile, parameters);
                }
            }
            catch (Exception) { }//unknown error
        }                
    }
}
