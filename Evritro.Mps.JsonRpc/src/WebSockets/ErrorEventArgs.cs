/*
 * Carries an error's exception and short text; ToString returns only the text, which the exchange
 * client logs.
 */
using System;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }
        public string Message { get; }

        public ErrorEventArgs(Exception exception, string message)
        {
            Exception = exception;
            Message = message;
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
