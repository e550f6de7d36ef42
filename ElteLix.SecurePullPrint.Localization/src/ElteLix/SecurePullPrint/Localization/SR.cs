/*
 * Serves string resources from embedded key=value text files. The static constructor loads the
 * invariant file and then the file for the current UI culture. GetString checks the culture
 * strings first, then the invariant ones. Setting Culture reloads only the culture dictionary; the
 * invariant one is loaded once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace ElteLix.SecurePullPrint.Localization
{
	/// <summary>
	/// Interactive string resources
	/// </summary>
	public class SR
	{
		/// <summary>
		/// These branding values are plain settable properties and are not looked up in the loaded
		/// files.
		/// </summary>
		public static string CompanyName { get; set; } = "Fabrikam";

		public static string SecurePrinterName { get; set; } = "Fabrikam Secure Printer";

		public static string SecureReleaseApp { get; set; } = "Fabrikam Secure Print";

		public static string SecureReleaseFeature { get; set; } = "Advanced Secure Print";

		public static string SecureReleaseFeatureShort { get; set; } = "Secure Print";

		private static CultureInfo culture;
		private static Dictionary<string, string> invariantDict;
		private static Dictionary<string, string> localizedDict;

		static SR()
		{
			invariantDict = new Dictionary<string, string>();
			localizedDict = new Dictionary<string, string>();

			LoadCulturalStrings(CultureInfo.InvariantCulture, invariantDict);

			// Goes through the setter, so the culture dictionary is loaded here.
			Culture = CultureInfo.CurrentUICulture;
		}

		/// <summary>
		/// Get or set the culture.
		/// Defaults to CultureInfo.CurrentUICulture.
		/// The dictionary is reloaded when the culture changes.
		/// </summary>
		public static CultureInfo Culture
		{
			get
			{
				return culture;
			}
			set
			{
				// Reloads only when the value differs from the current one.
				if (culture != value)
				{
					culture = value;
					LoadCulturalStrings(culture, localizedDict);
				}
			}
		}

		/// <summary>
		/// Load localized strings from the EmbeddedResource files.
		/// - Resources.strings-"culture.specific".txt e.g. Resources.strings-en-US.txt for en-US.
		/// - Resources.strings-"culture.neutral".txt. e.g. Resources.strings-en.txt
		/// CultureInfo.InvariantCulture is also supported, e.g. Resources.strings.txt.
		/// </summary>
		private static void LoadCulturalStrings(CultureInfo cultureInfo, Dictionary<string, string> dict)
		{
			dict.Clear();

			var names = Assembly.GetExecutingAssembly().GetManifestResourceNames();
			// For "fr-FR" the candidates are "fr-FR" and then "fr".
			var cultures = new[]
			{
				cultureInfo?.Name,
				cultureInfo?.Name.Split('-')?.FirstOrDefault()
			};

			foreach (var culture in cultures)
			{
				try
				{
					// For the invariant culture the name is empty, so "Resources.strings-.txt"
					// becomes "Resources.strings.txt".
					var fileName = string.Format("Resources.strings-{0}.txt", culture).Replace("-.", ".");
					var item = names.FirstOrDefault(x => x.EndsWith(fileName, StringComparison.InvariantCultureIgnoreCase));
					if (string.IsNullOrEmpty(item))
					{
						continue;
					}

					using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(item)))
					{
						LoadStrings(dict, reader);
						// Loads only the first file found, so a neutral file is not merged over a
						// culture-specific one.
						break;
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Load raw strings from the specified file.
		/// </summary>
		private static void LoadStrings(Dictionary<string, string> dict, StreamReader reader)
		{
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
				{
					// Key = Value
					var separatorIndex = line.IndexOf('=');
					// A line that starts with '=' has an empty key and is skipped.
					if (separatorIndex >= 1)
					{
						var id = line.Substring(0, separatorIndex).Trim();
						var value = line.Substring(separatorIndex + 1);
						// The value is not trimmed, so `A="Hi"` gives Hi but `A = "Hi"` keeps the
						// leading space and the quotes. A repeated key overwrites the earlier
						// value.
						if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
						{
							value = value.Substring(1, value.Length - 2);
						}
						// Turns the two-character sequences \r and \n into real CR and LF
						// characters.
						dict[id] = value.Replace("\\r", "\r").Replace("\\n", "\n");
					}
				}
			}
		}

		public static string GetString(string id, bool noThrow = false)
		{
			string localized;
			if (localizedDict.TryGetValue(id, out localized))
			{
				return localized;
			}

			string invariant;
			if (invariantDict.TryGetValue(id, out invariant))
			{
				return invariant;
			}

			// With noThrow set, a missing id comes back as the id itself.
			if (noThrow) {
				return id;
			}
			throw new KeyNotFoundException("Resource '" + id + "' not found");
		}

		/// <summary>
		/// Substitutes localized content for any argument placeholders in the current dictionary.
		/// </summary>
		public static string GetString(string id, params object[] args)
		{
			// Uses the throwing lookup, so a missing id raises KeyNotFoundException. For example,
			// "Hello {0}" with "Ann" gives "Hello Ann".
			return string.Format(GetString(id), args);
		}
	}
}
