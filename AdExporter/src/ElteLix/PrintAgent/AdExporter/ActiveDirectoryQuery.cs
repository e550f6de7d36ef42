/*
 * Exports directory entries to a timestamped UTF-8 CSV file and can upload CSV files afterwards.
 * Export checks the settings, opens the writer and writes a header row from the configured output
 * fields. It then walks either the configured LDAP search paths or every domain found by forest
 * and domain discovery, running a subtree search on each one. Each search result is turned into a
 * field map by the settings' field extractor and written as one row in output-field order. A
 * running total shared by all searches enforces an overall cap and a per-search count enforces a
 * per-directory cap, while a failure in one path, domain or directory is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using ElteLix.PrintAgent.DirectoryService;
using ElteLix.Library;


namespace ElteLix.PrintAgent.AdExporter
{
    class ActiveDirectoryQuery
    {
        /// <summary>
        /// Running total over every directory searched by this instance; nothing resets it, so it
        /// carries over if Export is called again on the same object.
        /// </summary>
        int numEntriesExported;
        /// <summary>
        /// Holds the result count of the latest directory search only and is used just for progress
        /// messages.
        /// </summary>
        int numEntriesToExport;
        /// <summary>
        /// Set when the object is constructed, so the file name carries the construction time in
        /// UTC rather than the moment Export starts.
        /// </summary>
        DateTime runTime = DateTime.UtcNow;
        string OutputPath;
        string OutputFilename;
        ActiveDirectorySettings Settings;

        public ActiveDirectoryQuery(string outputPath, string outputFilename, ActiveDirectorySettings settings)
        {
            Settings = settings;
            OutputPath = outputPath;
            OutputFilename = outputFilename;
        }

        public string Export()
        {
            if (Settings == null)
            {
                throw new ArgumentException("Settings empty");
            }

            if (Settings.LdapConfiguration == null)
            {
                throw new ArgumentException("Ldap Configuration Settings empty");
            }

            string outputFileName = GetOutputFileName();
            // The using block closes the file even if ExportTo throws, and the header has to be
            // written before any rows.
            using (CsvWriter csvWriter = new CsvWriter(outputFileName, false, System.Text.Encoding.UTF8))
            {
                Log.ReportInfo("Creating csv file '{0}'", outputFileName);

                OutputHeader(csvWriter);
                ExportTo(csvWriter);
            }

            return outputFileName;
        }

        void ExportTo(CsvWriter csvWriter)
        {
            // Configured search paths take precedence; forest and domain discovery runs only when
            // the list is null or empty.
            if (Settings.LdapConfiguration.SearchPaths != null && Settings.LdapConfiguration.SearchPaths.Length > 0)
            {
                Log.ReportDebug(Log.DetailMedium, "Using ldap search paths");

                foreach (var searchPath in Settings.LdapConfiguration.SearchPaths)
                {
                    try
                    {
                        Log.ReportDebug(Log.DetailMedium, "Using ldap search path '{0}'", searchPath);

                        DirectoryEntry directoryEntry;
                        // With no Authentication section, the entry binds using the security
                        // context of the running process.
                        if (Settings.LdapConfiguration.Authentication == null)
                        {
                            directoryEntry = new DirectoryEntry(searchPath);
                        }
                        else
                        {
                            directoryEntry = new DirectoryEntry(searchPath, Settings.LdapConfiguration.Authentication.UserName,
                                                                            Settings.LdapConfiguration.Authentication.Password,
                                                                            Settings.LdapConfiguration.Authentication.AuthenticationTypeAsEnum);
                        }

                        using (directoryEntry)
                        {
                            SearchDirectoryEntry(directoryEntry, csvWriter);
                        }

                        // A MaxEntriesToExport of zero or less means no limit; checking after each
                        // path stops the remaining paths once the search has reached the cap.
                        if (numEntriesExported >= Settings.ExportSettings.MaxEntriesToExport && Settings.ExportSettings.MaxEntriesToExport > 0)
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one path is logged and the loop goes on to the next path.
                        Log.ReportError("Exception thrown, could not search ldap path {0} - {1}", searchPath, ex.Message);
                    }
                }
            }
            else
            {
                Log.ReportDebug(Log.DetailMedium, "Searching for forests and domains");

                ForestSearcher forestSearcher = new ForestSearcher(Settings);
                var forests = forestSearcher.FindForests(null);

                DomainSearcher domainSearcher = new DomainSearcher(Settings);
                var domains = domainSearcher.FindDomains(forests, null);

                Log.ReportInfo("All found forests:");
                foreach (var forest in forests)
                {
                    Log.ReportInfo(" Forest:{0}", forest.Name);
                }

                Log.ReportInfo("All found domains:");
                foreach (var domain in domains)
                {
                    Log.ReportInfo(" Domain:{0}", domain.Name);
                }

                // Domains are searched in the order discovery returned them, with the same overall
                // cap check after each one.
                foreach (var domain in domains)
                {
                    try
                    {
                        Log.ReportInfo("Searching Domain:{0}", domain.Name);

                        using (DirectoryEntry directoryEntry = domain.GetDirectoryEntry())
                        {
                            SearchDirectoryEntry(directoryEntry, csvWriter);
                        }

                        if (numEntriesExported >= Settings.ExportSettings.MaxEntriesToExport && Settings.ExportSettings.MaxEntriesToExport > 0)
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ReportError("Exception thrown, skipping domain {0} - {1}", domain.Name, ex.Message);
                    }
                }
            }

            // Reached only when no cap stopped the export, because the early returns skip this
            // summary.
            Log.ReportInfo("Completed export with {0} entries exported", numEntriesExported);
        }

        public void UploadFiles(string[] filenames=null)
        {
            Log.ReportDebug(Log.DetailMedium, "Uploading files");

            // Without explicit names, every HrExport_*.csv in the output folder is uploaded,
            // including files from earlier runs, whatever OutputFilename is.
            filenames = filenames ?? Directory.GetFiles(OutputPath, "HrExport_*.csv");

            foreach (var filename in filenames)
            {
                Log.ReportInfo("Uploading '{0}'...", filename);

                if (FileOperations.UploadFile(filename) != FileOperations.Status.Succeeded)
                {
                    Log.ReportError("Upload of '{0}' failed, aborting.", filename);
                    // The first failed upload stops the loop, so later files are not attempted.
                    break;
                }
            }
        }

        string GetOutputFileName()
        {
            // For OutputFilename "HrExport", this yields OutputPath\HrExport_yyyyMMdd-HHmmss.csv,
            // with the digits filled from runTime in 24-hour time.
            return Path.Combine(OutputPath, string.Format("{0}_{1}.csv", OutputFilename, runTime.ToString("yyyyMMdd-HHmmss")));
        }

        void SearchDirectoryEntry(DirectoryEntry directoryEntry, CsvWriter csvWriter)
        {
            try
            {
                Log.ReportInfo("Searching directory:{0}", directoryEntry.Name);

                // Per-directory row count, which starts at zero on each call and drives both the
                // per-directory cap and the progress messages.
                int idirectory = 0;
                using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
                {
                    directorySearcher.Filter = Settings.LdapConfiguration.ListUsersFilter;
                    directorySearcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;

                    // A span of minus one second, which DirectorySearcher treats as no time limit,
                    // for the client wait, the server search and each server page.
                    directorySearcher.ClientTimeout = new TimeSpan(0, 0, -1);
                    directorySearcher.ServerTimeLimit = new TimeSpan(0, 0, -1);
                    directorySearcher.ServerPageTimeLimit = new TimeSpan(0, 0, -1);
                    // Setting a page size makes the searcher fetch results in pages of 1000 so a
                    // search can run past a single page; it stays unset for servers flagged as
                    // basic LDAP.
                    if (!Settings.LdapConfiguration.BasicLdapServer)
                    {
                        directorySearcher.PageSize = 1000;
                    }

                    // Clearing first means only the configured attributes are requested, rather
                    // than the searcher's default set.
                    directorySearcher.PropertiesToLoad.Clear();
                    directorySearcher.PropertiesToLoad.AddRange(Settings.PropertyList);

                    using (SearchResultCollection searchResultCollection = directorySearcher.FindAll())
                    {
                        numEntriesToExport = searchResultCollection.Count;

                        Log.ReportInfo("Search results for {0} contains {1} entries", directoryEntry.Name, searchResultCollection.Count);

                        foreach (SearchResult searchResult in searchResultCollection)
                        {
                            Dictionary<string, string> outputList = Settings.FieldExtractor.AssembleOutput(searchResult.Properties, false);

                            foreach (var outputField in this.Settings.OutputFields)
                            {
                                // A null output field still takes a column, just as it does in the
                                // header, so every row stays aligned with the header.
                                if (outputField == null)
                                {
                                    csvWriter.WriteRawString(null);
                                }
                                else
                                {
                                    // AssembleOutput keys by the field name as configured; a
                                    // missing key throws and skips the directory.
                                    csvWriter.Write(outputList[outputField]);
                                }
                            }

                            csvWriter.WriteNewLine();

                            numEntriesExported++;
                            // The overall cap is checked before the per-directory cap; for
                            // example, with a cap of 5 and 3 rows already written, this directory
                            // stops after 2 more rows and ExportTo then stops too.
                            if (numEntriesExported >= Settings.ExportSettings.MaxEntriesToExport && Settings.ExportSettings.MaxEntriesToExport > 0)
                            {
                                Log.ReportInfo("Max of {0} entries exported", numEntriesExported);
                                return;
                            }

                            ++idirectory;
                            if (idirectory >= Settings.ExportSettings.MaxEntriesPerDirectory && Settings.ExportSettings.MaxEntriesPerDirectory > 0)
                            {
                                Log.ReportInfo("Max of {0} entries for this directory exported", idirectory);
                                return;
                            }

                            // Progress is logged at 10, 20 … 90, then at 100, 200 … 900, then at
                            // every multiple of 1000.
                            if ((idirectory < 100 && (idirectory % 10) == 0) ||
                                (idirectory < 1000 && (idirectory % 100) == 0) ||
                                (idirectory % 1000) == 0)
                            {
                                Log.ReportInfo("{0} of {1} exported", idirectory, numEntriesToExport);
                            }
                        }

                        Log.ReportInfo("Total of {0} entries exported)", numEntriesExported);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows written before the failure stay in the file and count toward the total, and
                // the caller carries on with the next path or domain.
                Log.ReportError("Exception thrown, skipping directory {0} - {1}", directoryEntry.Name, ex.Message);
            }
        }

        /// <summary>
        /// The header uses the same OutputFields order as the rows, so the column names line up
        /// with the values below them.
        /// </summary>
        void OutputHeader(CsvWriter csvWriter)
        {
            foreach (var item in this.Settings.OutputFields)
            {
                csvWriter.WriteRawString(item);
            }

            csvWriter.WriteNewLine();
        }
    }
}
