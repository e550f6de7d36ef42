namespace ElteLix.ManagedPrintServices.Client.Agent.Common.Utilities
{
    /// <summary>
    /// Branding collection.
    /// </summary>
    public static class Brands
    {
        /// <summary>
        /// Product values
        /// </summary>
        public const string Evritro = "Evritro";

        /// <summary>
        /// Values here are constant strings, compiled into any assembly that uses them.
        /// </summary>
        public const string DradeVio = "DradeVio";
    }
}
