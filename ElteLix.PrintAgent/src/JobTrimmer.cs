/*
 * Applies per-field information-protection rules to a job object graph by reflection. Public Trim
 * walks every readable, non-indexed property, public or not, and builds a path such as
 * "Job->Ns.Type.Prop" for each one. It recurses into reference-typed values and collection
 * elements, and passes each writable string to TrimField. TrimField looks up the matching
 * protection rule, then drops, hashes or keeps the value, and Trim writes any changed value back
 * in place.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ElteLix.SecurePullPrint.Core;
using ProtectionType = ElteLix.PrintAgent.Contracts.AgentSettings.ProtectionType;

namespace ElteLix.PrintAgent
{
    using Contracts;

    internal sealed class JobTrimmer
    {
        /// <summary>
        /// A null settings object or a null Fields array becomes an empty default, so
        /// GetProtectionType can loop without null checks.
        /// </summary>
        public JobTrimmer(AgentSettings.InformationProtection informationProtection, bool trimEmptyStrings)
        {
            Protection = informationProtection ?? new AgentSettings.InformationProtection();
            Protection.Fields = Protection.Fields ?? new AgentSettings.ProtectionField[0];

            TrimEmptyStrings = trimEmptyStrings;
        }

        /// <summary>
        /// Fields whose path ends with one of these entries, ignoring case, are never trimmed.
        /// </summary>
        public static string[] TrimStringExclusions = new[]
        {
            "SNMP.SerialNumber2"
        };

        private AgentSettings.InformationProtection Protection { get; set; }

        private bool TrimEmptyStrings { get; set; }

        public void Trim(Job job)
        {
            Trim(job, nameof(Job));
        }

        public string TrimField(string field, string value)
        {
            // Null, empty and whitespace values are returned unchanged without a rule lookup.
            if(string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // Every ".0" and ".1" substring is removed, wherever it appears in the path.
            var protectionType = GetProtectionType(field

                // hack: remove the non-data portion of the field name before accessing protection settings
                .Replace(".0", string.Empty).Replace(".1", string.Empty));

            switch(protectionType)
            {
                case ProtectionType.DoNotPost:
                    return null;

                case ProtectionType.ReplaceWithToken:
                case ProtectionType.ReplaceWithTokenUsingLegacyHash:
                {
                    return InformationProtectionHelper.Hash(value);
                }

                case ProtectionType.PostEntireField:
                case ProtectionType.PostBackwardsCompatible:
                {
                    return value;
                }

                // A protection type not handled above is treated like DoNotPost.
                default:
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Unmatched fields default to PostBackwardsCompatible, which keeps the value. When several
        /// rules match, the last one in the array wins because the loop does not stop at a match.
        /// </summary>
        private AgentSettings.ProtectionType GetProtectionType(string name)
        {
            var type = ProtectionType.PostBackwardsCompatible;

            foreach(var field in Protection.Fields)
            {
                if(MatchFieldName(name, field.FieldPath))
                {
                    type = field.ProtectionType;
                }
            }

            return type;
        }

        /// <summary>
        /// Only the text after the first "-&gt;" is compared, ignoring case. For
        /// "Job-&gt;A.B-&gt;C.D" the rule path must equal "A.B-&gt;C.D".
        /// </summary>
        private bool MatchFieldName(string fieldName, string attributePath)
        {
            var index = fieldName.IndexOf("->");

            if(index >= 0)
            {
                fieldName = fieldName.Substring(index + 2);
            }

            return string.Equals(attributePath, fieldName, StringComparison.OrdinalIgnoreCase);
        }

        private void Trim(object obj, string scope,
            int recursionTtl = 16)
        {
            const BindingFlags bindingFlags = BindingFlags.Instance | 
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.SetProperty | BindingFlags.GetProperty;

            // The post-decrement passes one less to every nested call. With the default 16,
            // objects 16 levels deep are processed, and the next level returns at once.
            if(recursionTtl-- < 1 || obj is null)
            {
                return;
            }

            switch(obj)
            {
                // Strings implement IEnumerable, so they have to be caught here before the
                // collection case would iterate their characters.
                case string _:
                {
                    return;
                }

                case IEnumerable enumerable:
                {
                    // String elements of a collection return at the string case, so they are never
                    // changed. Only properties of object elements are trimmed.
                    foreach(object value in enumerable)
                    {
                        Trim(value, $"{scope}[]", recursionTtl);
                    }

                    return;
                }
            }

            var type = obj.GetType();

            foreach(PropertyInfo propertyInfo in type.GetProperties(bindingFlags))
            {
                if(propertyInfo.GetIndexParameters().Length > 0 || propertyInfo.CanRead is false)
                {
                    continue;
                }

                var propertyName = propertyInfo.Name;
                var propertyType = propertyInfo.PropertyType;

                var value = propertyInfo.GetValue(obj);

                var field = $"{scope}->{propertyInfo.DeclaringType}.{propertyName}";

                // Enums and numeric IConvertible types land in this branch but are skipped,
                // because only string values are processed.
                if(typeof(string).IsAssignableFrom(propertyType) || typeof(IConvertible).IsAssignableFrom(propertyType))
                {
                    if(value is string @string)
                    {
                        if(propertyInfo.CanWrite && 
                            TrimStringExclusions.Any(exclusion => 
                            field.EndsWith(exclusion, StringComparison.OrdinalIgnoreCase)) is false)
                        {
                            var trimmedString = TrimField(field, @string);

                            if(trimmedString != @string)
                            {
                                // A value that is empty or null after trimming (DoNotPost gives
                                // null) is stored as null. A trimmed Job.SourceMachine instead
                                // takes the value of Job.User.
                                if(string.IsNullOrEmpty(trimmedString) && TrimEmptyStrings)
                                {
                                    trimmedString = null;

                                    switch(obj)
                                    {
                                        case Job job when(propertyName == nameof(job.SourceMachine)):
                                        {
                                            job.SourceMachine = job.User;
                                            trimmedString = job.User;
                                            break;
                                        }
                                    }
                                }

                                // The log shows only category words taken from the first three
                                // characters, never the old or new text itself.
                                string trimePrefix =
                                    @string.Length >= 3 ? @string.Substring(0, 3).ToLower(CultureInfo.CurrentCulture) : @string.ToLower();
                                string trimStrPrefix =
                                    trimmedString is null || trimmedString.Length < 3
                                        ? trimmedString
                                        : trimmedString.Substring(0, 3);
                                Logger.LogVerbose("Trimming '{0}'. Old:{1}, New :{2}, not shown by security fields config", field,
                                    trimePrefix == "new" ? "new" : (trimmedString == trimePrefix ? "replaced/none" : "replaced"),
                                    trimStrPrefix == "new" ? "new" : (trimmedString == trimStrPrefix ? "replaced/none" : "replaced"));
                                propertyInfo.SetValue(obj, trimmedString);
                            }
                        }
                    }
                }
                else if(value != null)
                {
                    // Value types are not walked, so struct-typed properties keep their contents
                    // unchanged.
                    if(typeof(ValueType).IsAssignableFrom(value.GetType()) is false)
                    {
                        Trim(value, field, recursionTtl);
                    }
                }
            }
        }
    }
}
