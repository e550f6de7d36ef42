namespace ElteLix.PrintAgent.Updater.Notification
{
    /// <summary>
    /// A server that sends notification messages to a client.
    /// </summary>
    public interface INotificationServer
    {

        /// <summary>
        /// Wait for client to report it's ready to receive notification messages.
        /// </summary>
        /// <param name="timeoutInMilliseconds">Time in milliseconds to wait.</param>
        /// <returns></returns>
        bool WaitForClientReady(int timeoutInMilliseconds);

        /// <summary>
        /// Notify the client that progress is being made
        /// </summary>
        /// <param name="description">a description of the operation that is being reported</param>
        /// <param name="current">the number of files processed so far</param>
        /// <param name="total">the number of files that will be processed</param>
        void NotifyProgress(string description, int current, int total);

        /// <summary>
        /// Opens a message box at the client, and waits for a response.
        /// </summary>
        /// <param name="question">the question to ask</param>
        /// <param name="messageBoxStyle">style of message box to present</param>
        /// <returns>the value supplied by the end-user</returns>
        string ShowMessageBox(string question, int messageBoxStyle);

        /// <summary>
        /// Ask the client to close the progress dialog
        /// </summary>
        /// <param name="extraInformation">any extra information to send</param>
        void PostCloseMessage(string extraInformation);
    }
}
