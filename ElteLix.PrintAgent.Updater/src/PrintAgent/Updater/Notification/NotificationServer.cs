
namespace ElteLix.PrintAgent.Updater.Notification
{
    /// <summary>
    /// A server that can send notification messages.
    /// </summary>
    public class NotificationServer : NotificationChannel, INotificationServer
    {
        /// <summary>
        /// Wait for the client to report that it's ready to handle notification messages.
        /// </summary>
        /// <param name="timeoutInMilliseconds">Time in milliseconds to wait.</param>
        /// <returns></returns>
        public bool WaitForClientReady(int timeoutInMilliseconds)
        {
            var response = ReceiveFeedback(-1, timeoutInMilliseconds);
            return response != null;
        }

        /// <summary>
        /// Notify the client that progress is being made
        /// </summary>
        /// <param name="description">a description of the operation that is being reported</param>
        /// <param name="current">the number of files processed so far</param>
        /// <param name="total">the number of files that will be processed</param>
        public void NotifyProgress(string description, int current, int total)
        {
            var notification = new ProgressNotification
            {
                Message = description,
                Current = current,
                Total = total,
            };
            PostNotification(notification);
        }

        /// <summary>
        /// Opens a message box at the client, and waits for a response.
        /// </summary>
        /// <param name="question">the question to ask</param>
        /// <param name="messageBoxStyle">style of message box to present</param>
        /// <returns>the value supplied by the end-user</returns>
        public string ShowMessageBox(string question, int messageBoxStyle)
        {
            string answer = null;

            var messageBox = new ProgressNotification
            {
                Type = ProgressNotification.NotificationType.Question,
                Message = question,
                MessageBoxButtons = messageBoxStyle
            };
            PostNotification(messageBox);

            if (ClientAcknowledged(messageBox.Id)) // give the client a chance to respond
            {
                ProgressNotification response = ReceiveFeedback(messageBox.Id, 120000); // wait longer for the client to respond
                if (response != null)
                {
                    answer = response.Message;
                }
            }
            return answer;
        }

        /// <summary>
        /// Ask the client to close the progress dialog
        /// </summary>
        /// <param name="extraInformation">any extra information to send</param>
        public void PostCloseMessage(string extraInformation)
        {
            var notification = new ProgressNotification(ProgressNotification.NotificationType.Close, extraInformation);
            PostNotification(notification);
        }

        private bool ClientAcknowledged(int notificationId)
        {
            var response = ReceiveFeedback(notificationId);
            return (response != null) && (response.Id == notificationId) && (response.Type == ProgressNotification.NotificationType.Acknowledge);
        }
    }
}
