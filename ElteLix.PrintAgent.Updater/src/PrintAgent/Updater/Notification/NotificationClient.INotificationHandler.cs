namespace ElteLix.PrintAgent.Updater.Notification
{
    /// <summary>
    /// Handler of notification messages received by a client.
    /// </summary>
    public interface INotificationHandler
    {
        /// <summary>
        /// Callback 
        /// </summary>
        void OnNotifyProgress(string description, int current, int total);

        /// <summary>
        /// Callback
        /// </summary>
        string OnShowMessageBox(string message, int messageBoxStyle);

        /// <summary>
        /// Callback
        /// </summary>
        void OnCloseMessage(string extraInformation);
    }
}
