using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace ElteLix.ManagedPrintServices.Client.Agent.Updater.Notification
{
    /// <summary>
    /// A notification that can be sent between two processes
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Type}: {Message}")]
    public sealed class ProgressNotification
    {
        /// <summary>
        /// Serial number for generating unique identities for instances of this class
        /// </summary>
        private static int SerialNumber;

       
        /// <summary>
        /// The maximum length of value that can be stored in a <see cref="Message"/> property.
        /// </summary>
        public const int MaxLengthInBytes = 2048;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public ProgressNotification()
        {
            Id = Interlocked.Increment(ref SerialNumber);
            Type = NotificationType.Display;
        }

        /// <summary>
        /// An alternative constructor for building a notification from known properties
        /// </summary>
        /// <param name="type">message type</param>
        /// <param name="message">text to display</param>
        public ProgressNotification(NotificationType type, string message) : this()
        {
            Type = type;
            Message = message;
        }

        /// <summary>
        /// notification message Id. For a response that corresponds to a request, this value
        /// will be the same as that of the request.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Type of notification 
        /// </summary>
        public NotificationType Type{ get; set; }
        /// <summary>
        /// Current value of progress bar; i.e. the number of files being processed
        /// </summary>
        public int Current { get; set; }

        /// <summary>
        /// Total value of progress bar; i.e. the number of files that will be processed
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Style of message box desired
        /// </summary>
        public int MessageBoxButtons { get; set; }
        /// <summary>
        /// the notification message. This value is limited to <see cref="MaxLengthInBytes"/> bytes.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Read the entire extent of a MemoryMappedFile
        /// </summary>
        /// <param name="mappedFile">file to read</param>
        public void ReadFrom(MemoryMappedFile mappedFile)
        {
            using (var reader = new BinaryReader(mappedFile.CreateViewStream(), System.Text.Encoding.UTF8))
            {
                Id = reader.ReadInt32();
                Type = (NotificationType)(reader.ReadInt32());
                Current = reader.ReadInt32();
                Total = reader.ReadInt32();
                MessageBoxButtons = reader.ReadInt32();
                Message = reader.ReadString();
            }
        }

        /// <summary>
        /// Write the this class to a memory mapped file.
        /// </summary>
        /// <param name="mappedFile">file to write</param>
        public void WriteTo(MemoryMappedFile mappedFile)
        {
            using (var writer = new BinaryWriter(mappedFile.CreateViewStream(), System.Text.Encoding.UTF8))
            {
                writer.Write(Id);
                writer.Write((int)(Type));
                writer.Write(Current);
                writer.Write(Total);
                writer.Write(MessageBoxButtons);
                writer.Write(Message ?? "");
            }
        }

        /// <summary>
        /// Create a new notification that is read from a memory mapped file.
        /// </summary>
        /// <param name="mappedFile">file to read</param>
        /// <returns>the notification read</returns>
        public static ProgressNotification CreateFrom(MemoryMappedFile mappedFile)
        {
            var notification = new ProgressNotification();
            notification.ReadFrom(mappedFile);
            return notification;
        }

        /// <summary>
        /// Kind of notification
        /// </summary>
        public enum NotificationType
        {
            Acknowledge,    // Response from Client
            Display,        // Set progress bar
            Question,       // Ask the user a question
            Answer,         // Provide an answer from user
            Close,          // Close a message box at the client, and quit the process there
        }
    }
}
