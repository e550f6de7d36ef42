using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ElteLix.PrintAgent.PrintAgentUpdater
{
    class Program
    {
        /// <summary>
        /// Looked up beside this executable, not in the working directory.
        /// </summary>
        public static string UpdaterExecutable = "PrintAgentUpdater_net4.exe";

        static void Main(string[] args)
        {
            try
            {
                //rerun new updater
                string newUpdaterFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), UpdaterExecutable);
                // When the file is absent, the launcher exits without starting anything.
                if (File.Exists(newUpdaterFile))
                {                    
                    // Arguments are joined with single spaces and no added quoting.
                    string parameters = string.Join(" ", args);
                    // The started process is not awaited, so this launcher exits at once.
                    Process.Start(newUpdaterFile, parameters);
                }
            }
            catch (Exception) { }//unknown error
        }                
    }
}
