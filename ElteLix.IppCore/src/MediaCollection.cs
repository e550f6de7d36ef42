/*
 * Describes paper sizes by name, media key and dimensions in hundredths of millimeters, with a
 * built-in table of common sizes plus custom minimum and maximum entries. Static helpers turn the
 * table into media-col collections, list supported keys, and pick the default entry. They also
 * match a measured size to the closest entry and compute dimensions from a key's size part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElteLix.IppCore {
	public class MediaCollection {
		/// <summary>
		/// "For example, "na_letter_8.5x11in" and "iso_a4_210x297mm" are both valid values for the "media" keyword. In this case the "na" and "iso" indicate
		/// the naming registry, "letter" and "a4" are the size names, "8.5x11" and "210x297" are the dimensions, and "in" and "mm" are the units for the 
		/// size's dimensions."
		/// 
		/// https://www.cups.org/doc/spec-ipp.html#appendix_a
		/// </summary>
		/// <param name="name">Size Name</param>
		/// <param name="key">ipp-media-key</param>
		/// <param name="x">x in hundredths of millimeters</param>
		/// <param name="y">y in hundredths of millimeters</param>
		/// <param name="flags">Flags</param>
		public MediaCollection(string name, string key, int x, int y, MediaCollectionFlags flags = default(MediaCollectionFlags)) {
			// Empty strings are rejected like null, and the key must end in its unit, "in" or
			// "mm".
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
			if (string.IsNullOrEmpty(key)) throw new ArgumentNullException("key");
			if (!key.EndsWith("in") && !key.EndsWith("mm")) throw new ArgumentException("media-key should end with 'mm' or 'in'");
			Name = name;
			MediaKey = key;
			MediaSizeX = x;
			MediaSizeY = y;
			Flags = flags;
		}
		public string Name { get; set; }
		public string MediaKey { get; set; }
		public int MediaSizeX { get; set; }
		public int MediaSizeY { get; set; }

		public MediaCollectionFlags Flags { get; set; }

		/// <summary>
		/// A null table means Database, and a null predicate keeps every entry. Each entry becomes
		/// a collection holding its key, a nested media-size with both dimensions, and four margins
		/// fixed at 423 for every entry.
		/// </summary>
		public static Collection[] GetMediaCols(MediaCollection[] database = null, Predicate<MediaCollection> predicate = null) {
			return (database ?? Database).Where(x => predicate == null || predicate(x)).Select(item =>
				new Collection {
					new IppAttribute(IppAttributeTag.Keyword, "media-key", item.MediaKey),
					new IppAttribute(IppAttributeTag.BegCollection, "media-size",
						new Collection {
							new IppAttribute(IppAttributeTag.Integer, "x-dimension", item.MediaSizeX),
							new IppAttribute(IppAttributeTag.Integer, "y-dimension", item.MediaSizeY)}),
					new IppAttribute(IppAttributeTag.Integer, "media-top-margin", 423),
					new IppAttribute(IppAttributeTag.Integer, "media-left-margin", 423),
					new IppAttribute(IppAttributeTag.Integer, "media-right-margin", 423),
					new IppAttribute(IppAttributeTag.Integer, "media-bottom-margin", 423)
		}).ToArray();
		}

		/// <summary>
		/// Lists every Database key, then the custom minimum and maximum keys, which are not in
		/// Database.
		/// </summary>
		internal static string[] GetMediaSupported() {
			return Database.Concat(new[] { CustomMin, CustomMax }).Select(x => x.MediaKey).ToArray();
		}

		internal static string GetMediaDefault() {
			return GetMediaColDefault().MediaKey;
		}

		/// <summary>
		/// A4 is the only Database entry flagged Default; First throws InvalidOperationException if
		/// no entry carries that flag.
		/// </summary>
		internal static MediaCollection GetMediaColDefault() {
			return Database.First(x => x.Flags.HasFlag(MediaCollectionFlags.Default));
		}

		internal static MediaCollection MatchDatabaseBySize(int x, int y) {
			return MatchBySize(Database, x, y);
		}

		/// <summary>
		/// Accepts an entry only when both dimensions lie within 35 of the target, keeping the
		/// lowest dx+dy, with the first found winning ties. For example, 21010 by 29690 matches A4
		/// at distance 20; a size more than 35 off on an axis from every entry returns null.
		/// </summary>
		public static MediaCollection MatchBySize(IEnumerable<MediaCollection> collection, int x, int y) {
			MediaCollection result = null;
			int bestDistance = int.MaxValue;
			foreach (var mediaSize in collection) {
				int dx = Math.Abs(x - mediaSize.MediaSizeX);
				int dy = Math.Abs(y - mediaSize.MediaSizeY);
				// allow some padding
				if (dx <= 35 && dy <= 35 && dx + dy < bestDistance) {
					bestDistance = dx + dy;
					result = mediaSize;
				}
			}

			return result;
		}

		public static bool TryParseSize(string ippMediaKey, out int x, out int y) {
			// Outputs start at 0, so every false return leaves them zeroed.
			x = y = 0;

			if (string.IsNullOrEmpty(ippMediaKey)) {
				return false;
			}

			if (!ippMediaKey.EndsWith("in") && !ippMediaKey.EndsWith("mm")) {
				return false;
			}

			// Takes the text after the last '_', strips trailing 'i', 'n' and 'm' and splits on
			// 'x': "na_letter_8.5x11in" gives "8.5" and "11", parsed with the invariant culture so
			// '.' is the decimal point.
			var dims = ippMediaKey.Substring(ippMediaKey.LastIndexOf('_') + 1).TrimEnd("inm".ToCharArray()).Split('x');
			if (dims.Length != 2 ||
				!float.TryParse(dims[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float width) ||
				!float.TryParse(dims[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float height))

			{
				return false;
			}

			// A millimeter is 100 units and an inch 2540, so 8.5 in gives 8.5*2540+0.5 = 21590.5,
			// truncated to 21590, the Letter width in the table; adding 0.5 rounds to nearest.
			int units = ippMediaKey.EndsWith("mm") ? 100 : 2540;

			x = (int)(0.5f + width * units);
			y = (int)(0.5f + height * units);
			return true;
		}

		/// <summary>
		/// These entries come first in Database, so they are listed first and win ties in
		/// MatchBySize.
		/// </summary>
		public static readonly MediaCollection[] CommonMedia = {
			new MediaCollection("Executive",            "na_executive_7.25x10.5in",18415, 26670, 0),
			new MediaCollection("Letter",               "na_letter_8.5x11in",      21590, 27940, 0),
			new MediaCollection("Legal",                "na_legal_8.5x14in",       21590, 35560, 0),
			new MediaCollection("Tabloid",              "na_ledger_11x17in",       27940, 43180, 0),
			new MediaCollection("A5",                   "iso_a5_148x210mm",        14800, 21000, 0),
			new MediaCollection("A4",                   "iso_a4_210x297mm",        21000, 29700,
				MediaCollectionFlags.Default),
			new MediaCollection("A3",                   "iso_a3_297x420mm",        29700, 42000, 0),
		};

		/// <summary>
		/// Static fields initialize in declaration order, so CommonMedia must stay above this field
		/// or it would still be null when concatenated.
		/// </summary>
		public static readonly MediaCollection[] Database = CommonMedia.Concat(new []{
			// some common media also found at 
			// https://github.com/apple/cups/blob/master/cups/media-private.h
			new MediaCollection("Statement",                "na_invoice_5.5x8.5in", 13970, 21590, 0),
			new MediaCollection("Executive",                "na_executive_7.25x10.5in", 18415, 26670, 0),
			new MediaCollection("B4",                       "jis_b4_257x364mm", 25700, 36400, 0),
			new MediaCollection("B5",                       "jis_b5_182x257mm", 18200, 25700, 0),
			new MediaCollection("11x17",                    "na_ledger_11x17in", 27940, 43180, 0),
			new MediaCollection("Env9",                     "na_number-9_3.875x8.875in", 9843, 22543, 0),
			new MediaCollection("Env10",                    "na_number-10_4.125x9.5in", 10478, 24130, 0),
			new MediaCollection("EnvDL",                    "iso_dl_110x220mm", 11000, 22000, 0),
			new MediaCollection("EnvC5",                    "iso_c5_162x229mm", 16200, 22900, 0),
			new MediaCollection("EnvC6",                    "iso_c6_114x162mm", 11400, 16200, 0),
			new MediaCollection("EnvISOB5",                 "iso_b5_176x250mm", 17600, 25000, 0),
			new MediaCollection("EnvMonarch",               "na_monarch_3.875x7.5in", 9843, 19050, 0),
			new MediaCollection("Postcard",                 "jpn_hagaki_100x148mm", 10000, 14800, 0),
			new MediaCollection("A6",                       "iso_a6_105x148mm", 10500, 14800, 0),
			new MediaCollection("DoublePostcardRotated",    "jpn_oufuku_148x200mm", 14800, 20000, 0),
			new MediaCollection("B6",                       "jis_b6_128x182mm", 12800, 18200, 0),
			new MediaCollection("Oficio",                   "na_oficio_8.5x13.4in", 21590, 34036, 0),
			new MediaCollection("ARCHB"    ,                "na_arch-b_12x18in", 30480, 45720, 0),
			new MediaCollection("4x6",                      "na_index-4x6_4x6in", 10160, 15240, 0),
			new MediaCollection("5x7",                      "na_5x7_5x7in", 12700, 17780, 0),
			new MediaCollection("5x8",                      "na_index-5x8_5x8in", 12700, 20320, 0),
			new MediaCollection("RA3",                      "iso_ra3_305x430mm", 30500, 43000, 0),
			new MediaCollection("SRA3",                     "iso_sra3_320x450mm", 32000, 45000, 0),
			new MediaCollection("RA4",                      "iso_ra4_215x305mm", 21500, 30500, 0),
			new MediaCollection("SRA4",                     "iso_sra4_225x320mm", 22500, 32000, 0),
			new MediaCollection("100x150mm",                "om_small-photo_100x150mm", 10000, 15000, 0),
			new MediaCollection("216x340mm",                "na_oficio_8.5x13.4in", 21590, 34036, 0),
			new MediaCollection("270x390mm",                "om_8k_270x390mm", 27000, 39000, 0),
			new MediaCollection("195x270mm",                "om_16k_195x270mm", 19500, 27000, 0),
			new MediaCollection("260x368mm",                "om_8k_260x368mm", 26000, 36800, 0),
			new MediaCollection("184x260mm",                "om_16k_184x260mm", 18400, 26000, 0),
			new MediaCollection("273x394mm",                "roc_8k_10.75x15.5in", 27305, 39370, 0),
			new MediaCollection("197x273mm",                "roc_16k_7.75x10.75in", 19685, 27305, 0),
		}).ToArray();

		/// <summary>
		/// Kept out of Database, so matching and the default never pick these; they appear only in
		/// GetMediaSupported.
		/// </summary>
		public static readonly MediaCollection CustomMin = new MediaCollection("Min", "custom_min_3x5in", 7620, 12700, MediaCollectionFlags.MinMax);
		public static readonly MediaCollection CustomMax = new MediaCollection("Max", "custom_max_11.7x17in", 29700, 43180, MediaCollectionFlags.MinMax);
	}
}
