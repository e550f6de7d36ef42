/*
 * Turns ipptool-format text into IPP attributes. A tokenizer splits the text into words, quoted
 * strings and single-character comma and brace tokens, dropping '#' comments. The parser reads
 * only ATTR lines, picks each tag from its type word, expands values from the variable table or
 * the environment, and reads collections recursively from MEMBER groups. Peek and Next share one
 * pending-token slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace ElteLix.IppCore {
	/// <summary>
	/// Parses files in "ipptool" format
	/// https://www.cups.org/doc/man-ipptool.html#EXAMPLES
	/// </summary>
	public class IppToolFileParser {
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="variables">A dictionary of variables to replace, e.g. {"$filetype", "application/pdf" }</param>
		public IppToolFileParser(IDictionary<string, string> variables = null) {
			// Copies the caller's dictionary, so the added defaults and later outside changes stay
			// separate; keys include the leading '$'.
			Variables = variables == null
				? new Dictionary<string, string>()
				: new Dictionary<string, string>(variables);

			if (!Variables.ContainsKey("$uri"))
				Variables["$uri"] = "ipp://example.com/ipp/print";
			if (!Variables.ContainsKey("$user"))
				Variables["$user"] = Environment.UserName;
			if (!Variables.ContainsKey("$filetype"))
				Variables["$filetype"] = "application/pdf";
		}

		public IDictionary<string, string> Variables { get; }

		/// <summary>
		/// Parses a TextReader into IppAttribtues
		/// </summary>
		/// <param name="reader">Text reader</param>
		/// <returns>IppAttributes</returns>
		public IEnumerable<IppAttribute> Parse(TextReader reader) {
			// Runs lazily as an iterator, so the reader must stay open while enumerating, and
			// parse errors surface during enumeration.
			var tokenizer = new IppToolFileTokenizer(reader);
			while (tokenizer.Peek() != null) {
				if (tokenizer.Next() != "ATTR") {
					tokenizer.SkipToNextLine();
					continue;
				}

				var valueType = tokenizer.Next();
				var name = tokenizer.Next();

				var tag = ParseTag(valueType);
				if (tag == IppAttributeTag.BegCollection) {
					var colByAttribute = ReadCollection(tokenizer);
					yield return new IppAttribute(tag, name, colByAttribute);
				} else {
					yield return ReadAttribute(tag, name, tokenizer);
				}
			}
		}

		/// <summary>
		/// Maps the four short type words onto their tags. Any other word must name an
		/// IppAttributeTag member, ignoring case (Enum.TryParse also accepts a numeric string), and
		/// its byte value must be 18 to 74 inclusive.
		/// </summary>
		private static IppAttributeTag ParseTag(string str) {
			switch (str) {
				case "language": return IppAttributeTag.NaturalLanguage;
				case "collection": return IppAttributeTag.BegCollection;
				case "text": return IppAttributeTag.TextWithoutLanguage;
				case "name": return IppAttributeTag.NameWithoutLanguage;
			}

			IppAttributeTag tag;
			if (!Enum.TryParse(str, true, out tag))
				throw new InvalidOperationException("Unrecognized ipp-attribute-tag '" + str + "'");
			if ((byte)tag < 18 || (byte)tag > 74)
				throw new InvalidOperationException("Invalid ipp-attribute-tag '" + str + "'");
			return tag;
		}

		/// <summary>
		/// Expands only a token that is wholly a variable: "$user" maps through Variables, and
		/// "$ENV[HOME]" cuts "HOME]" at the first ']' and expands "%HOME%", which stays "%HOME%" if
		/// unset; "x$user" is returned unchanged.
		/// </summary>
		private string ExpandVariable(string str) {
			string value;
			// support $var
			if (Variables.TryGetValue(str, out value))
				return value;
			// support $ENV[PATH]
			if (str.StartsWith("$ENV[")) {
				var varName = str.Substring(5).Split("]".ToCharArray(), 2).FirstOrDefault();
				return Environment.ExpandEnvironmentVariables(
					"%" + varName + "%");
			}
			return str;
		}

		private IppAttribute ReadAttribute(IppAttributeTag tag, string name,
			IppToolFileTokenizer tokenizer)
		{
			string fieldAsString = ExpandVariable(tokenizer.Next());

			// "1-100" or "1~100" splits into "1" and "100"; anything that doesn't give exactly two
			// integers falls through and is kept as text.
			if (tag == IppAttributeTag.RangeOfInteger) {
				var minMax = fieldAsString.Split("~- ".ToCharArray(),
					StringSplitOptions.RemoveEmptyEntries);
				if (minMax.Length == 2 && int.TryParse(minMax[0], out int min) &&
					int.TryParse(minMax[1], out int max)) {
					return new IppAttribute(tag, name, new RangeOfIntegers(min, max));
				}
			}

			// Values are added while the next token is a comma, so "a,b,c" yields a string array;
			// a single value stays a plain string, and no value is converted from text.
			var values = new List<string> { fieldAsString };
			while (tokenizer.Peek() == ",") {
				tokenizer.Next(); // skip over ","
				values.Add(ExpandVariable(tokenizer.Next()));
			}
			return new IppAttribute(tag, name, values.Count > 1 ? values.ToArray() : (object)fieldAsString);
		}

		/// <summary>
		/// Expects '{', then MEMBER type name value groups (nested ones recurse), then '}'; any
		/// other token, or end of input, throws.
		/// </summary>
		private Collection ReadCollection(IppToolFileTokenizer tokenizer) {
			if (tokenizer.Next() != "{")
				throw new InvalidOperationException("collection value should start with a '{'");
			var collection = new Collection();
			string command;
			while ((command = tokenizer.Next()) == "MEMBER") {
				var valueType = tokenizer.Next();
				var name = tokenizer.Next();

				var tag = ParseTag(valueType);
				if (tag == IppAttributeTag.BegCollection) {
					var nestedCollection = ReadCollection(tokenizer);
					collection.Add(new IppAttribute(tag, name, nestedCollection));
				} else {
					var member = ReadAttribute(tag, name, tokenizer);
					collection.Add(member);
				}
			}
			if (command != "}")
				throw new InvalidOperationException("Directive '" + command + "' not supported within collection");
			return collection;
		}
	}

	/// <summary>
	/// Reads one character at a time into _chars; the flags track being inside quotes, right after
	/// a backslash in quotes, or in a '#' comment running to the line end.
	/// </summary>
	internal class IppToolFileTokenizer {
		private readonly TextReader _reader;
		private string _tokenReadyToYield;
		private bool _quoted;
		private bool _escaping;
		private bool _commenting;
		private readonly List<char> _chars = new List<char>();

		public IppToolFileTokenizer(TextReader reader) {
			_reader = reader ?? throw new ArgumentNullException(nameof(reader));
		}

		public void SkipToNextLine() {
			_reader.ReadLine();
			_chars.Clear();
			_tokenReadyToYield = null;
		}

		public string Next() {
			if (_tokenReadyToYield != null)
				return Interlocked.Exchange(ref _tokenReadyToYield, null);

			for (var value = _reader.Read(); value != -1; value = _reader.Read()) {
				var c = (char) value;
				// Backslash escapes exist only inside quotes; an unlisted escaped character
				// throws.
				if (_escaping) {
					switch (c) {
						case '\\':
							_chars.Add('\\');
							break;
						case '"':
							_chars.Add('"');
							break;
						case 't':
							_chars.Add('\t');
							break;
						case 'r':
							_chars.Add('\r');
							break;
						case 'n':
							_chars.Add('\n');
							break;
						case 'f':
							_chars.Add('\f');
							break;
						case '0':
							_chars.Add('\0');
							break;
						default:
							throw new InvalidOperationException(
								$"Invalid char to escape: '{c}'");
					}

					_escaping = false;
				} else if (_quoted) {
					if (c == '\\')
						_escaping = true;
					else if (c == '"') {
						_quoted = false;
						// A quoted string always yields a token, so "" becomes an empty value.
						var quotedToken = new string(_chars.ToArray());
						_chars.Clear();
						return quotedToken;
					} else
						_chars.Add(c);
				} else if (_commenting) {
					if (c == '\r' || c == '\n')
						_commenting = false;
				} else if ("{},#\" \t\r\n\f\0".IndexOf(c) >= 0) {
					// A delimiter ends any pending word. In "a,b" the comma is parked in
					// _tokenReadyToYield and "a" is returned, so the next call returns "," before
					// reading "b". Whitespace only ends the word.
					switch (c) {
						case ',':
						case '{':
						case '}':
							_tokenReadyToYield = c.ToString();
							break;
						case '#':
							_commenting = true;
							break;
						case '"':
							_quoted = true;
							break;
					}

					if (_chars.Count > 0)
						return YieldToken();
					if (_tokenReadyToYield != null)
						return Interlocked.Exchange(ref _tokenReadyToYield, null);
				} else
					_chars.Add(c);
			}

			// At end of input the last word is returned, or null when none is left, which stops
			// the Parse loop.
			return YieldToken();
		}

		public string Peek() {
			_tokenReadyToYield = _tokenReadyToYield ?? Next();
			return _tokenReadyToYield;
		}

		private string YieldToken() {
			var result = new string(_chars.ToArray());
			_chars.Clear();
			return string.IsNullOrEmpty(result) ? null : result;
		}
	}
}
