/*
 * Holds the shared data contract namespace and interface version 1.0.
 */
using System;

namespace ElteLix.AssetManagement.Library.Communications
{
    public static class Constants
    {
        public const string Namespace = "http://schemas.evritro.com/Communications/Contracts";
        public static readonly Version InterfaceVersion10 = new Version(1, 0);
    }
}
