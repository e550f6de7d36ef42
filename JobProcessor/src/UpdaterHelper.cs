using System.Threading;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public static class UpdaterHelper
    {
        /// <summary>
        /// Reports true while any process holds the global mutex with this name.
        /// </summary>
        public static bool IsKnownUpdaterRunning()
        {
            try
            {
                // Try to open existing mutexes.
                using (Mutex updaterMutex = Mutex.OpenExisting("Global\\ED9E4A56-PrintAgentUpdater"))
                {
                    return true;
                }      
            }
            catch (System.UnauthorizedAccessException)
            {
                // Mutex exists but is held under other access rights.
                return true;
            }
            catch
            {
                // Mutex does not exist. Nothing to do.
                return false;
            }

        }
    }
}
