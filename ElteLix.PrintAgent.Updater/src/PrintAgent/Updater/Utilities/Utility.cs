using System;
using System.IO;
using System.Threading;

namespace ElteLix.PrintAgent.Updater.Utilities
{
    /// <summary>
    /// Small file, version and event helpers of the updater.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The all-users Start Menu folder, where the installer puts the product shortcuts.
        /// </summary>
        public static string GetCommonStartMenuFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        }

        /// <summary>
        /// Sets the named global event the agent applications wait on, so they exit by themselves.
        /// Nothing is signalled when no application has created the event.
        /// </summary>
        public static void SignalShutDown(string eventName)
        {
            EventWaitHandle shutdownEvent;
            try
            {
                if (!EventWaitHandle.TryOpenExisting(eventName, out shutdownEvent))
                {
                    Logger.Log("[Utility.SignalShutDown] No application listens on '{0}'", eventName);
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("[Utility.SignalShutDown] Cannot open '{0}': {1}", eventName, e.Message);
                return;
            }

            using (shutdownEvent)
            {
                shutdownEvent.Set();
            }
        }

        public static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            return !String.IsNullOrWhiteSpace(text) && Version.TryParse(text.Trim(), out version);
        }

        /// <summary>
        /// Removes the Zone.Identifier stream a download leaves on the file, so it is not blocked.
        /// </summary>
        public static void UnBlockFile(string fileName)
        {
            try
            {
                NativeMethods.DeleteFile(fileName + ":Zone.Identifier");
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No kernel32 file API: the file system keeps no zone stream to remove.
            }
        }
    }
}
