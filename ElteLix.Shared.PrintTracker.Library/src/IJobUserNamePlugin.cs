using System.Linq;
using System.IO;

namespace ElteLix.Shared.PrintTracker.Library
{
    /// <summary>
    /// Print job username plugin
    /// </summary>
    public interface IJobUserNamePlugin
    {
        /// <summary>
        /// Gets the username from the file system for the spool file provided
        /// </summary>
        /// <param name="spoolfile">Print job spool file</param>
        /// <returns>User name proccessed from file system</returns>
        string GetUserName(Stream spoolfile);
    }
}
