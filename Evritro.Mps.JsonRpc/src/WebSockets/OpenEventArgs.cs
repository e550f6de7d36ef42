/*
 * Declares an empty EventArgs subclass that carries no data.
 */
using System;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    public class OpenEventArgs : EventArgs
    {
    }
}
