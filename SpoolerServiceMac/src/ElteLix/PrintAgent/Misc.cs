/*
 * Exposes the machine's host name cut at its first dot.
 */
using System;

namespace ElteLix.PrintAgent
{
    public static class Misc
    {
        public static string MachineName => Environment.MachineName.Split('.')[0];
    }
}
