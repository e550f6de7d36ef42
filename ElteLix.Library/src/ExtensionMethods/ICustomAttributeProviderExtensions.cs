/*
 * Typed wrappers over ICustomAttributeProvider that pass typeof(T) and the inherit flag through.
 * GetAttributes casts the returned array to T[], and IsAttributeDefined reports whether any such
 * attribute is present.
 */
using System.Reflection;

namespace ElteLix.Library.ExtensionMethods
{
	public static class ICustomAttributeProviderExtensions
	{
		public static T[] GetAttributes<T>(this ICustomAttributeProvider customAttributeProvider, bool inherit = false) where T : class
		{
			var attributes = customAttributeProvider.GetCustomAttributes(typeof(T), inherit);
			return (T[])attributes;
		}

		public static bool IsAttributeDefined<T>(this ICustomAttributeProvider customAttributeProvider, bool inherit = false) where T : class
		{
			return customAttributeProvider.IsDefined(typeof(T), inherit);
		}
	}
}
