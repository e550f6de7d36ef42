/*
 * Converts one named field of ActiveDirectorySettings to and from the editable FieldMapping model,
 * matching field names ignoring case. The settings keep replacement and trim options on each
 * mapping, but the model holds a single set. So reading takes them from the first mapping only,
 * and writing copies them onto every mapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ElteLix.PrintAgent.DirectoryService;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    public static class SettingsAdaptor
    {
        /// <summary>
        /// When no field matches, or its Mappings is null, the result is an empty FieldMapping that
        /// carries only the name.
        /// </summary>
        public static FieldMapping GetFieldMapping(ActiveDirectorySettings settings, String fieldName)
        {
            var fieldMapping = new FieldMapping(fieldName);
            var mapping = settings.Fields.FirstOrDefault(x => String.Compare(x.Name, fieldName, StringComparison.OrdinalIgnoreCase) == 0);
            if (mapping != null && mapping.Mappings != null)
            {
                // Mappings with a null Property are skipped, and a mapping without
                // ExtractSubString gives an entry whose Value is null.
                var regexFields = mapping.Mappings.Where(x => x.Property != null).Select(x => new RegexExtract
                {
                    Name = x.Property,
                    Value = x.ExtractSubString == null ? null : x.ExtractSubString.Regex
                });
                fieldMapping.ExtractFields.AddRange(regexFields);
                // Replacement and trim options on later mappings are ignored when reading.
                var firstMap = mapping.Mappings.FirstOrDefault();
                if (firstMap != null)
                {
                    if (firstMap.CharacterReplacements != null)
                    {
                        var replaceChars = firstMap.CharacterReplacements.Select(x => new ValueReplace() { Name = x.Value, Value = x.With });
                        fieldMapping.ReplaceCharacters.AddRange(replaceChars);
                    }
                    if (firstMap.ValueReplacements != null)
                    {
                        var replaceValues = firstMap.ValueReplacements.Select(x => new ValueReplace() { Name = x.Value, Value = x.With });
                        fieldMapping.ReplaceValues.AddRange(replaceValues);
                    }
                    // Any non-empty TrimCharacters array turns on TrimWhiteSpace, whatever
                    // characters it holds.
                    if (firstMap.TrimCharacters != null && firstMap.TrimCharacters.Length > 0)
                    {
                        fieldMapping.TrimWhiteSpace = true;
                    }
                }
            }
            return fieldMapping;
        }


        /// <summary>
        /// When no field has the mapping's name, the settings are left unchanged.
        /// </summary>
        public static void UpdateFieldMapping(ActiveDirectorySettings settings, FieldMapping fieldMapping)
        {
            if (settings == null) { throw new ArgumentNullException("settings"); }
            if (fieldMapping == null) { throw new ArgumentNullException("fieldMapping"); }

            var field = settings.Fields.FirstOrDefault(x => String.Compare(x.Name, fieldMapping.FieldName, StringComparison.OrdinalIgnoreCase) == 0);
            if (field != null)
            {
                var replaceChars = fieldMapping.ReplaceCharacters.Select(rc => new CharacterReplacement() { Value = rc.Name, With = rc.Value }).ToArray();
                var replaceValues = fieldMapping.ReplaceValues.Select(rc => new ValueReplacement() { Value = rc.Name, With = rc.Value, WithNull = false }).ToArray();
                // Turning trimming on writes one TrimCharacter that trims spaces at both ends and
                // removes control characters; turning it off writes null.
                var trim = fieldMapping.TrimWhiteSpace ? new[] { new TrimCharacter() { Start = " ", End = " ", RemoveControlCharacters = true } } : null;
                // Each extract field becomes one Mapping, and an empty regex gives no
                // ExtractSubString. All mappings share the same replacement and trim arrays.
                var mappings = fieldMapping.ExtractFields.Select(x => new Mapping()
                    {
                        Property = x.Name,
                        ExtractSubString = !String.IsNullOrEmpty(x.Value) ? new ExtractSubString() { Regex = x.Value } : null,
                        CharacterReplacements = replaceChars,
                        ValueReplacements = replaceValues,
                        TrimCharacters = trim
                    });

                // The whole array is replaced, so mappings with a null Property, which reading
                // skipped, are dropped. With no extract fields, the array becomes empty.
                field.Mappings = mappings.ToArray();
            }
        }
    }

    static class BindingListExtenstion
    {
        /// <summary>
        /// Items are added one at a time, so the list raises a change notification for each item.
        /// </summary>
        public static void AddRange<T>(this BindingList<T> list, IEnumerable<T> range)
        {
            foreach (var val in range)
            {
                list.Add(val);
            }
        }
    }
}
