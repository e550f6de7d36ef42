/*
 * Turns a directory search result's property bag into one string per configured field, following
 * the Fields of an ActiveDirectorySettings instance. AssembleOutput walks the fields in order and
 * tries each field's mappings one by one through AssembleField. AssembleField reads a raw value
 * with ReadPropertyValue, then applies substring extraction, character replacement, value
 * replacement and trimming, in that order. The first mapping that yields a non-empty result wins,
 * and the field's Default is the fallback. The two List methods give the lower-cased property
 * names that the mappings read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.DirectoryService;

namespace ElteLix.PrintAgent.DirectoryService
{
    public sealed class ActiveDirectoryFieldExtractor
    {
        /// <summary>
        /// Lets AssembleField take its property reader as a parameter; AssembleOutput passes
        /// ReadPropertyValue, so another reader can be supplied without a real search result.
        /// </summary>
        internal delegate string ReadPropertyValueFunc(IDictionary collection, string propertyName);

        /// <summary>
        /// Source of the field list; only the constructor that takes settings assigns it.
        /// </summary>
        private ActiveDirectorySettings _settings;

        public ActiveDirectoryFieldExtractor()
        {}

        public ActiveDirectoryFieldExtractor(ActiveDirectorySettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Returns the lower-cased Property of each mapping of the first field whose Name matches
        /// exactly and case-sensitively. First throws InvalidOperationException when no field has
        /// that name. Names listed under CombineProperties are not included, only Mapping.Property.
        /// </summary>
        public List<string> ListFieldProperties(string fieldName)
        {
            return _settings.Fields.First(f => f.Name == fieldName).
                            Mappings.
                            Select(m => m.Property.ToLower()).
                            ToList();
        }

        public List<string> ListAllFieldProperties()
        {
            // Same projection over every field in field order; duplicates are kept when two
            // mappings read the same property.
            return _settings.Fields.SelectMany(f => f.Mappings.Select(m => m.Property.ToLower())).ToList();
        }

        /// <summary>
        /// Returns one entry per configured field, keyed by field name. Dictionary.Add throws
        /// ArgumentException if two fields share a name. skipFieldProtection bypasses the Protect
        /// step for every value.
        /// </summary>
        public Dictionary<string, string> AssembleOutput(IDictionary searchResultProperties, bool skipFieldProtection = false)
        {
            var fields = new Dictionary<string, string>();

            foreach (var field in _settings.Fields)
            {
                string value = null;

                if (field.Mappings != null)
                {
                    foreach (var mapping in field.Mappings)
                    {
                        // For mappings "mail" then "userPrincipalName", an empty mail result falls
                        // through to the second mapping; the loop stops at the first non-empty
                        // result.
                        value = AssembleField(mapping, searchResultProperties, ReadPropertyValue);
                        if (!string.IsNullOrEmpty(value))
                        {
                            break;
                        }
                    }
                }

                if (string.IsNullOrEmpty(value))
                {
                    // A field whose mappings all give null or empty gets its Default, or "" when
                    // Default is null, so the value handed on is never null.
                    value = field.Default ?? string.Empty;
                }
                
                if (!skipFieldProtection)
                {
                    value = Protect(value, field.ProtectionType);
                }

                fields.Add(field.Name, value);
            }

            return fields;
        }

        internal string ReadPropertyValue(IDictionary collection, string propertyName)
        {
            object propertyValueObject;

            // Lower-casing makes "sAMAccountName" look up "samaccountname", matching the
            // lower-cased names the List methods produce; the lookup therefore depends on the
            // collection's keys being lower-case as well.
            propertyName = propertyName.ToLower();

            if (!collection.Contains(propertyName)) return string.Empty;

            propertyValueObject = collection[propertyName];

            if (propertyValueObject == null) return string.Empty;

            // Multi-valued attributes arrive as object[] or as a ReadOnlyCollectionBase; both are
            // reduced to their first element, and an empty collection yields "".
            var searchResultArray = propertyValueObject as object[];
            if (searchResultArray == null && propertyValueObject is System.Collections.ReadOnlyCollectionBase)
            {
                // a search result's ResultPropertyValueCollection holds the values the same way
                searchResultArray = ((System.Collections.ICollection)propertyValueObject).Cast<object>().ToArray();
            }
            if (searchResultArray != null) // if array, take first value
            {
                propertyValueObject = searchResultArray.Length == 0
                                          ? null
                                          : searchResultArray[0];
            }

            // A byte[] value is decoded as UTF-8, so the bytes 0x41 0x42 give "AB"; any other
            // value goes through ToString and a UTF-8 round trip, which gives the same text back
            // for well-formed strings.
            return propertyValueObject == null
                       ? string.Empty
                       : Encoding.UTF8.GetString(propertyValueObject as byte[] ?? Encoding.UTF8.GetBytes(propertyValueObject.ToString()));
        }

        /// <summary>
        /// Each step works on the output of the one before, and the final Trim strips whitespace
        /// from both ends after all configured trimming.
        /// </summary>
        internal string AssembleField(Mapping mapping, IDictionary properties, ReadPropertyValueFunc readPropertyValueFunc)
        {
            var result = readPropertyValueFunc(properties, mapping.Property);

            // Extract Sub-String
            if (mapping.ExtractSubString != null)
            {
                var regExRule = mapping.ExtractSubString.Regex;
                // A new Regex is built on every call. When the pattern does not match, the whole
                // value is kept rather than emptied; the pattern "\d+" on "Room 42B" gives "42".
                var regEx = new System.Text.RegularExpressions.Regex(regExRule);

                var lookupMatch = regEx.Match(result);
                if (lookupMatch.Success)
                {
                    result = lookupMatch.Value;
                }
            }

            // Character replacement
            if (mapping.CharacterReplacements != null)
            {
                // Every replacement applies in list order to the previous output, so "a"→"b"
                // followed by "b"→"c" turns "a" into "c".
                result = mapping.CharacterReplacements.Aggregate(result, (current, replacement) => current.Replace(replacement.Value, replacement.With));
            }

            // Value replacement
            if (mapping.ValueReplacements != null)
            {
                foreach (var replacement in mapping.ValueReplacements)
                {
                    // Only the first matching rule applies. Equals and == compare ordinally and
                    // case-sensitively, so Value "N/A" with With "" empties "N/A" but not "n/a".
                    // Without WithNull, a null value matches any rule; with WithNull, a null value
                    // matches only a rule whose Value is null.
                    if ((replacement.WithNull && result == replacement.Value) || 
                        (!replacement.WithNull && (result == null || result.Equals(replacement.Value))))
                    {
                        result = replacement.With;
                        break;
                    }
                }
            }

            // Trim any leading/trailing characters
            if (mapping.TrimCharacters != null)
            {
                // Each TrimCharacter entry runs control-character removal, then the prefix loop,
                // then the suffix loop, and the entries apply in list order.
                foreach (var trimCharacter in mapping.TrimCharacters)
                {
                    if (trimCharacter.RemoveControlCharacters)
                    {
                        result = string.Join(string.Empty, 
                                        result.Where(c => !char.IsControl(c)).ToArray());
                    }
                    // The empty check also keeps the loop finite, since every string starts with
                    // the empty string.
                    if (!string.IsNullOrEmpty(trimCharacter.Start))
                    {
                        // Removes the whole prefix per pass while it matches, so a
                        // multi-character Start such as "ab" on "abab" leaves "ab" after one
                        // pass, then an empty string.
                        while (result.StartsWith(trimCharacter.Start))
                        {
                            result = result.Substring(trimCharacter.Start.Length);
                        }
                    }

                    if (!string.IsNullOrEmpty(trimCharacter.End))
                    {
                        // Suffixes are stripped whole in the same way; End "0" on "1200" leaves
                        // "12".
                        while (result.EndsWith(trimCharacter.End))
                        {
                            result = result.Substring(0, result.Length - trimCharacter.End.Length);
                        }
                    }
                }
            }
            return result.Trim();
        }

        private static string Protect(string str, ProtectionType protectionType)
        {
            return str;
        }
    }
}
