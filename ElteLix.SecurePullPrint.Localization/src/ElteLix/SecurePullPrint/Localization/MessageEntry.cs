/*
 * A message key with helpers that format it through the Default LocalizationManager in its
 * DefaultLanguage.
 */
using System.Collections.Generic;
using System.Reflection;

namespace ElteLix.SecurePullPrint.Localization
{
    public class MessageEntry
    {
        public string Key { get; }

        public MessageEntry(string key)
        {
            Key = key;
        }

        public string String(IDictionary<string, string> parameters = null)
        {
            return LocalizationManager.Default.FormatMessage(Key, parameters);
        }

        public string String(object anonymous)
        {
            return LocalizationManager.Default.FormatMessage(Key, ToDictionary(anonymous));
        }

        /// <summary>
        /// Only readable, non-indexed string properties are copied: new { file = "a.pdf", pages = 3
        /// } yields just {file: "a.pdf"}. A null object gives null, so no substitution happens.
        /// </summary>
        public static IDictionary<string, string> ToDictionary(object anonymous)
        {
            if (anonymous == null)
            {
                return null;
            }

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            foreach (PropertyInfo p in anonymous.GetType().GetProperties())
            {
                if (p.CanRead && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)
                {
                    dictionary[p.Name] = p.GetValue(anonymous) as string;
                }
            }

            return dictionary;
        }
    }
}
