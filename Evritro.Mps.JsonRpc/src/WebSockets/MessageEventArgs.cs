/*
 * Wraps one received message's bytes with a binary flag; IsText is its negation, and ReadAsString
 * decodes UTF-8 on every call.
 */
using System;
using System.Text;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class MessageEventArgs : EventArgs
    {
        public bool IsText => !IsBinary;

        public bool IsBinary { get; }
        public byte[] RawData { get; }

        public MessageEventArgs(bool isBinary, byte[] rawData)
        {
            IsBinary = isBinary;
            RawData = rawData;
        }

        public string ReadAsString()
        {
            return Encoding.UTF8.GetString(RawData);
        }
    }
}
