/*
 * Provides a string extension that substitutes a fallback whenever the input is null or has zero
 * length.
 */
namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    internal static class StringExtensions
    {
        internal static string IfNullOrEmptyThen(this string value, string alternative)
        {
            if (string.IsNullOrEmpty(value))
                return alternative;
            return value;
        }
    }
}
