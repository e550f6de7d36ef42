namespace SecurePullPrint.Service
{
    /// <summary>
    /// Contract for finding a user's desktop session and starting a program inside it, so a process
    /// can launch UI in that user's session.
    /// </summary>
    public interface IUsersElectronSupport
    {
        /// <summary>
        /// Locate user session ID.
        /// </summary>
        /// <param name="userName">User name.</param>
        /// <param name="userDomain">User domain.</param>
        /// <param name="isLocal">Whether the user accound is local to the server or machine (TRUE); or whether it exists on the ActiveDirectory (FALSE).</param>
        /// <returns>Returns user session ID. If this value is negative, then an error has occured; and the absolute value is the HRESULT.</returns>
        int FindUserSession(string userName, string userDomain, bool? isLocal = null);

        /// <summary>
        /// Start Electron application.
        /// </summary>
        /// <param name="userSessionId">User session ID.</param>
        /// <param name="appName">Application name.</param>
        /// <param name="args">Arguments</param>
        void StartElectronApp(int userSessionId, string appName, string args = "");

        /// <summary>
        /// Start user program.
        /// </summary>
        /// <param name="userSessionId">User session ID.</param>
        /// <param name="exePath">Path to the executabel file.</param>
        /// <param name="args">Arguments</param>
        void StartUserProgram(int userSessionId, string exePath, string args = "");
    }
}
