/*
 * Command-line entry point that picks its folders, loads the directory settings, reads switches
 * and then exports, uploads or prints help. When the print agent is installed, output and settings
 * live under its application data folder and logging settings come from the registry; otherwise
 * both sit beside the executable. Export runs before upload, so a fresh export uploads just the
 * file it created, while /uploadonly uploads every matching CSV in the output folder. The process
 * returns 0 in every case, and failures are only logged and printed.
 */
using ElteLix.Library;
using ElteLix.PrintAgent.DirectoryService;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ElteLix.PrintAgent.AdExporter
{
    class Program
    {
        /// <summary>
        /// Static flags set while the arguments are read; with no arguments at all, the defaults
        /// give an export with no upload.
        /// </summary>
        private static bool help;
        private static bool exportFiles = true;
        private static bool uploadFiles = false;

        static int Main(string[] args)
        {
            try
            {
                // If PrintAgent is installed then use this folder etc
                string outputPath = "";
                string activeDirectorySettingsPath = "";
                if (LocalConfig.Current.IsPrintAgentInstalled)
                {
                    outputPath = Path.Combine(LocalConfig.Current.ApplicationDataPath, @"Stores\HrExport");
                    activeDirectorySettingsPath = Path.Combine(LocalConfig.Current.ApplicationDataPath, @"SettingsCache\ActiveDirectorySettings.xml");
                    Log.ReadConfigFromRegistry(@"SOFTWARE\ElteLix\PrintAgent\Utilities\AdExporter\Log");
                }
                else
                {
                    // GetDirectoryName can return null, and the empty-string fallback makes both
                    // paths relative to the current working directory.
                    outputPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    activeDirectorySettingsPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "ActiveDirectorySettings.xml");
                }

                Log.SourceName = "AdExporter";
                // Trace output is echoed to the console as well.
                Trace.Listeners.Add(new ConsoleTraceListener());

                // The output folder is created before the settings are read, so it exists for
                // every mode, help included.
                if (!Directory.Exists(outputPath))
                {
                    Directory.CreateDirectory(outputPath);
                }

                // The settings are read before the switches are parsed, so this happens even for
                // help or upload-only runs.
                ActiveDirectorySettings settings = ActiveDirectorySettings.ReadSettings(activeDirectorySettingsPath);

                ActiveDirectoryQuery adq = new ActiveDirectoryQuery(outputPath, "HrExport", settings);

                // Switches match without regard to case, and any other argument, /help included,
                // turns on help and clears both flags. Help then wins whatever comes later: "/x
                // /upload" still only shows help, while "/uploadonly /upload" gives upload without
                // export.
                foreach (string argument in args)
                {
                    if (string.Compare(argument, "/upload", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Log.ReportDebug(Log.DetailMedium, "Setting Upload flag");
                        uploadFiles = true;
                    }
                    else if (string.Compare(argument, "/uploadonly", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Log.ReportDebug(Log.DetailMedium, "Setting Upload Only flag");
                        exportFiles = false;
                        uploadFiles = true;
                    }
                    else
                    {
                        help = true;
                        exportFiles = false;
                        uploadFiles = false;
                    }
                }

                if (help)
                {
                    Log.ReportDebug(Log.DetailMedium, "Displaying help text");

                    Console.WriteLine("AdExporter.exe");
                    Console.WriteLine();
                    Console.WriteLine(" Command line options:");
                    Console.WriteLine("   /Help                 Show this help");
                    Console.WriteLine("   /Upload               Upload the file to the server once the export finishes");
                    Console.WriteLine("   /UploadOnly           Do not export, upload the existing files to the server");
                    Console.WriteLine();
                    Console.WriteLine(" The Upload options are only available when the GarnoDor is installed on the local machine");
                    Console.WriteLine();
                    Console.WriteLine(" Running this tool with no arguments will export HR data from Active Directory");
                    Console.WriteLine(" according to the configuration in the 'ActiveDirectorySettings.xml' settings file");
                    Console.WriteLine(" The data will be exported to CSV files created at the following location:");
                    Console.WriteLine("   {0}", outputPath);
                    Console.WriteLine();
                }
                else
                {
                    // Stays null when no export ran, which makes UploadFiles scan the output
                    // folder.
                    string outputFilename = null;

                    if (exportFiles)
                    {
                        Log.ReportDebug(Log.DetailMedium, "Exporting HR data to a csv file");
                        Console.WriteLine("Exporting HR data to a csv file");
                        DateTime sTime = DateTime.Now;
                        outputFilename = adq.Export();
                        Console.WriteLine("Export Elapsed time = {0}", (DateTime.Now - sTime));
                    }

                    if (uploadFiles)
                    {
                        // Upload needs an installed print agent; without one, only a message is
                        // shown and the export result is kept.
                        if (LocalConfig.Current.IsPrintAgentInstalled == false)
                        {
                            Log.ReportDebug(Log.DetailMedium, "Cannot upload as a Print Agent installation was not detected on this machine");
                            Console.WriteLine("Cannot upload as a Print Agent installation was not detected on this machine");
                        }
                        else
                        {
                            Log.ReportDebug(Log.DetailMedium, "Uploading HR data to the server");
                            Console.WriteLine("Uploading HR data to the server");
                            DateTime sTime = DateTime.Now;
                            // After an export, only that run's file is uploaded; otherwise null
                            // selects every matching file in the folder.
                            adq.UploadFiles(outputFilename == null ? null : new string[] { outputFilename });
                            Console.WriteLine("Upload Elapsed time = {0}", (DateTime.Now - sTime));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ReportError("An unexpected error has occurred. {0}", ex.Message);
                Console.WriteLine("An unexpected error has occurred. {0}", ex.Message);
            }

            // The exit code is 0 even after an error, so callers cannot detect failure from it.
            return 0;
        }
    }
}
