/*
 * Holds the schema namespace for Beacon types as a constant.
 */
namespace ElteLix.PrintAgent.Contracts
{
	/// <summary>
	/// Namespaces for schema.
	/// </summary>
	public static class Namespaces
	{
#pragma warning disable 1591 // no XML comment
        /// <summary>
        /// A const is compiled into its callers, so they need rebuilding if it changes.
        /// </summary>
        public const string Beacon = @"http://www.printvendor.example/Beacon";
#pragma warning restore 1591 // no XML comment
    }
}
