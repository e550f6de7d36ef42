/*
 * Static helpers for the discovery window. They bulk-add to a BindingList, resolve relative result
 * filenames under the configured diagnostics directory, and prove a filename writable. They also
 * turn a filtered-reason value into localized lines, indent compact JSON, and run a save dialog.
 * VerifyScanResultFilename calls GetFullFilename, which reads DataDirectory from
 * AgentConfiguration at call time. A relative name is therefore checked under the same directory
 * that later save code resolves it against.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ElteLix.ManagedPrintServices.Client.Agent.Common;
using ElteLix.ManagedPrintServices.Client.Agent.Common.AgentConfiguration;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Logging;
using ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities;
using ElteLix.ManagedPrintServices.Client.Agent.Discovery.Properties;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery
{
    public static class Utilities
    {
        /// <summary>
        /// Add a batch of items into a binding list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="bindingList"></param>
        /// <param name="range"></param>
        public static void AddRange<T>(this System.ComponentModel.BindingList<T> bindingList, System.Collections.Generic.IEnumerable<T> range)
        {
            // A null list or range is a no-op; otherwise each item is added with its own Add call,
            // in enumeration order.
            if (bindingList != null && range != null)
            {
                foreach (T item in range)
                {
                    bindingList.Add(item);
                }
            }
        }

        /// <summary>
        /// Get full filename
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static string GetFullFilename(string filename)
        {
            // Despite its name, this ends up true when the name is relative, which is when the
            // data directory gets prefixed.
            bool isFilenameRooted = false;
            try
            {
                // If IsPathRooted throws ArgumentException, the flag stays false and the name is
                // returned unchanged. For example, "scan.xml" becomes DataDirectory\scan.xml,
                // while "C:\scan.xml" is returned as given.
                isFilenameRooted = !Path.IsPathRooted(filename);
            }
            catch (System.ArgumentException)
            {
            }

            if (isFilenameRooted)
            {
                filename = Path.Combine(DataDirectory, filename);
            }

            return filename;
        }

        /// <summary>
        /// Verify the given filename for discovery result when doing Save or Export
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool VerifyScanResultFilename(string filename, out string message)
        {
            bool isValid = false;
            message = "";

            // A null or empty name yields false with an empty message.
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    string fullFilename = GetFullFilename(filename);
                    // The name is proven usable by writing an empty file at the resolved path and
                    // deleting it. Any exception, such as a bad path or denied access, becomes the
                    // message and the result stays false.
                    File.WriteAllText(fullFilename, "");
                    Common.Utility.DeleteFile(fullFilename);
                    isValid = true;
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                }
            }
            return isValid;
        }

        /// <summary>
        /// Format filter reasons message
        /// </summary>
        /// <param name="filteredReasons"></param>
        /// <returns></returns>
        public static string FormFilteredReasonMessage(Agent.Common.DeviceProcessing.DeviceFilteredReason? filteredReasons)
        {
            StringBuilder reasonMsg = new StringBuilder();
            // A null value gives an empty string; otherwise the text starts with the general
            // explanation.
            if (filteredReasons.HasValue)
            {
                reasonMsg.Append(Resources.DeviceFilteredReasonExplanation);

                // When the value's ToString lists several names separated by commas, as a flags
                // enum does, each name is handled separately after trimming.
                string[] reasons = filteredReasons.ToString().Split(new char[] { ',' });
                foreach (string reason in reasons)
                {
                    string resourceKey = string.Concat("DeviceFilteredReason", reason.Trim());
                    // A name X is looked up under the resource key "DeviceFilteredReasonX". A
                    // missing or empty resource falls back to the unknown-reason text, so every
                    // name still produces a line.
                    string message = Resources.ResourceManager.GetString(resourceKey);

                    string infoMsg = !string.IsNullOrEmpty(message) ? message : Resources.DeviceFilteredReasonUnknown;
                    // Each reason goes on its own line, indented four spaces beneath the
                    // explanation.
                    reasonMsg.AppendFormat(System.Globalization.CultureInfo.CurrentUICulture,
                        "{0}    {1}", Environment.NewLine, infoMsg);
                }
            }

            return reasonMsg.ToString();
        }

        #region File Process

        /// <summary>
        /// Data directory for saving result
        /// </summary>
        public static string DataDirectory
        {
            // Read on every access, so a change to the configured diagnostics path affects later
            // resolutions immediately.
            get { return AgentConfiguration.Instance.Product.DiagnosticsPath; }
        }

        /// <summary>
        /// Format the passed string as indented json.
        /// </summary>
        /// <param name="str">The string to format as indented json.</param>
        /// <returns>Return a formatted json string.</returns>
        public static string IndentJson(string str)
        {
            bool quoted = false;            // are we inside quotes
            bool escapedQuote = false;      // last char was an escape character
            char prev = '\0';               // previous char
            int indent = 0;                 // indent level
            StringBuilder output = new StringBuilder();
            foreach (char c in str)
            {
                // ignore all whitespace characters unless we are quoted
                if (quoted || !" \t\r\n".Contains(c))
                {
                    if (quoted)
                    {
                        output.Append(c);
                        // Inside a string, a quote ends it unless an unescaped backslash came just
                        // before. For a\"b, the backslash sets escapedQuote and the quote keeps
                        // the string open. For "\\" the second backslash clears escapedQuote, so
                        // the next quote closes the string.
                        quoted = c != '"' || escapedQuote;
                        escapedQuote = c == '\\' && !escapedQuote;
                    }
                    else
                    {
                        switch (c)
                        {
                            case '[':
                            case '{':
                                // An opener starts a new line at the current indent, except at the
                                // very start of the output, and then raises the indent by two.
                                output.Append((output.Length > 0 ? "\r\n" : "") + new string(' ', indent) + c);
                                indent += 2;
                                break;
                            case ']':
                            case '}':
                                // The indent is lowered before writing, so the closer lines up
                                // with its opener. Compact {"a":1} becomes "{", then a line with
                                // two spaces and "a" : 1, then "}".
                                indent -= 2;
                                output.Append("\r\n" + new string(' ', indent) + c);
                                break;
                            case ':':
                                output.Append(" : ");
                                break;
                            case '"':
                                // A string right after a colon is a value and stays on the key's
                                // line; any other string starts a new line.
                                if (prev != ':')
                                {
                                    output.Append("\r\n" + new string(' ', indent));
                                }
                                output.Append(c);
                                quoted = true;
                                break;
                            default:
                                // Commas attach to the end of the current line. A number, true,
                                // false or null after an opener or comma starts a new line, while
                                // one after a colon stays on the key's line.
                                if ("[{,".Contains(prev))
                                {
                                    output.Append("\r\n" + new string(' ', indent));
                                }
                                output.Append(c);
                                break;
                        }
                    }
                    // Skipped whitespace never updates prev, so the opener, comma or colon checks
                    // above see the last meaningful character.
                    prev = c;
                }
            }
            return output.ToString();
        }

        #endregion File Process

        #region SaveFileDialog
        public static bool GetSaveFilename(Microsoft.Win32.SaveFileDialog dlg, string defaultFilename, string initialDirectory,
            string defaultExt, string defaultFilter, out string filename,
            bool restoreDirectory = true, bool checkPathExist = true, bool checkFileExist = false)
        {
            // The out value stays empty unless the user confirms the dialog.
            filename = "";

            // Configure save file dialog box
            dlg.FileName = defaultFilename; // Default file name
            dlg.InitialDirectory = initialDirectory;    // Default path
            dlg.DefaultExt = defaultExt; // Default file extension
            // defaultFilter must be a description|pattern pair, such as "XML files (*.xml)|*.xml";
            // an all-files entry is appended as the second choice.
            dlg.Filter = string.Format("{0}|All files (*.*)|*.*", defaultFilter); // Filter files by extension
            dlg.RestoreDirectory = restoreDirectory;
            dlg.CheckPathExists = checkPathExist;
            dlg.CheckFileExists = checkFileExist;

            // Show save file dialog box
            bool? result = dlg.ShowDialog();

            // Get selected filename 
            if (result == true)
            {
                filename = dlg.FileName;
            }

            return result == true;
        }
        #endregion
    }
}
