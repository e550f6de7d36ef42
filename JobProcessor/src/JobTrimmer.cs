/*
 * Strips and masks fields of a job before it is posted. Trim first clears a fixed set of login and
 * desktop-user fields. When protection rules exist or empty-string trimming is on, it then walks
 * the job's object graph by reflection. The walk builds dotted property paths such as "User.Name"
 * and matches them case-insensitively against the InformationProtection fields, then hashes the
 * value or sets it to null. TrimField applies the same rules to one named value. Empty strings
 * become null unless their path ends with an entry of TrimStringExclusions.
 */
using System;
using System.Linq;
using System.Reflection;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    internal sealed class JobTrimmer
    {
        /// <summary>
        /// Entries are matched as suffixes of the property path, so an empty string at
        /// "X.SNMP.SerialNumber2" is kept. The checks treat a null array as having no exclusions.
        /// </summary>
        public static string[] TrimStringExclusions =
        {
            "SNMP.SerialNumber2"
        };

        /// <summary>
        /// A null protection or a null Fields array becomes empty, so later code can read
        /// Protection.Fields.Length without null checks. A null Fields array is replaced on the
        /// object that was passed in.
        /// </summary>
        public JobTrimmer(InformationProtection informationProtection, bool trimEmptyStrings)
        {
            Protection = informationProtection ?? new InformationProtection();
            Protection.Fields = Protection.Fields ?? new ProtectionField[0];
            TrimEmptyStrings = trimEmptyStrings;
        }

        private InformationProtection Protection { get; set; }
        private bool TrimEmptyStrings { get; set; }

        /// <summary>
        /// A null job is accepted and left alone. The fixed clearing below runs whatever the
        /// protection settings are.
        /// </summary>
        public void Trim(Contracts.Job job)
        {
            // These are always trimmed off
            if (job != null)
                job.OpenIdLoginEmail = null;
            if (job?.User != null)
            {
                job.User.DesktopDomain = null;
                job.User.DesktopName = null;
                job.User.ActiveDirectoryStructure = null;
            }

            // Then process the others
            if (Protection.Fields.Length > 0 || TrimEmptyStrings)
            {
                // The walk starts with an empty scope, so top-level properties get paths without a
                // leading dot.
                Trim(job, string.Empty);
            }
        }

        /// <summary>
        /// For example, with a Hashed rule for "User.Name", TrimField("user.name", "x") returns the
        /// hash of "x". With an Omitted rule it returns null, and with no rule it returns "x". If
        /// TrimEmptyStrings is set, an empty result becomes null unless the field ends with an
        /// exclusion, so field must be non-null in that case.
        /// </summary>
        public string TrimField(string field, string value)
        {
            var trimmedOrHashedValue = value;
            switch (GetProtectionType(field))
            {
                case ProtectionType.None:
                    break;
                case ProtectionType.Hashed:
                    if (value != null)
                    {
                        trimmedOrHashedValue = InformationProtectionHelper.Hash(value);
                    }
                    break;
                case ProtectionType.Omitted:
                    trimmedOrHashedValue = null;
                    break;
                default:
                    break;
            }
            // Null was ruled out just before, so IsNullOrEmpty here only catches the empty string.
            if (TrimEmptyStrings && trimmedOrHashedValue != null)
            {
                if (string.IsNullOrEmpty(trimmedOrHashedValue) && (TrimStringExclusions ?? new string[0]).All(exclusion => !field.EndsWith(exclusion)))
                {
                    trimmedOrHashedValue = null;
                }
            }
            return trimmedOrHashedValue;
        }

        /// <summary>
        /// Rules are checked in Fields order and the first match wins, so later duplicates for the
        /// same path have no effect.
        /// </summary>
        private ProtectionType GetProtectionType(string name)
        {
            foreach (var protectField in Protection.Fields)
            {
                if (MatchFieldName(protectField.Field, name))
                {
                    return protectField.Type;
                }
            }
            return ProtectionType.None;
        }

        private bool MatchFieldName(string fieldName, string attributePath)
        {
            return string.Equals(fieldName, attributePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// recursionTtl caps the depth at 16 levels, so object cycles end. Objects at the depth
        /// where it reaches 0 are left untouched.
        /// </summary>
        private void Trim(object obj, string scope, int recursionTtl = 16)
        {
            if (obj == null || recursionTtl == 0)
            {
                return;
            }

            // Loop over all properties
            var props = obj.GetType().GetProperties();
            foreach (var prop in props)
            {
                // Only writable, non-indexed properties of class type are trimmed or hashed.
                if (prop.GetIndexParameters().Any() || (prop.CanWrite == false) || (prop.PropertyType.IsClass == false))
                {
                    // Value-type properties such as int, Guid or DateTime are skipped here. String
                    // passes because it is a class.
                    continue;
                }

                // For example, scope "User" and property "Name" give "User.Name". At the top,
                // scope "" gives ".Name", which TrimStart turns into "Name".
                var name = (scope + "." + prop.Name).TrimStart('.');
                var oldValue = prop.GetValue(obj, null);
                var newValue = oldValue;
                // Apply information protection according to settings
                if (Protection.Fields.Length > 0)
                {
                    switch (GetProtectionType(name))
                    {
                        case ProtectionType.None:
                            break;
                        case ProtectionType.Hashed:
                            // A Hashed rule on a value that is not a string leaves it unchanged,
                            // so the object is then descended into like an unprotected one.
                            if (oldValue is string)
                            {
                                newValue = InformationProtectionHelper.Hash(oldValue as string);
                            }
                            Logger.LogVerbose("[JobTrimmer] hashed {0} in applying information protection", name);
                            break;
                        case ProtectionType.Omitted:
                            newValue = null;
                            Logger.LogVerbose("[JobTrimmer] omitted {0} in applying information protection", name);
                            break;
                        default:
                            // Shall never land in here
                            break;
                    }
                }

                // Then trim empty strings. Collections are not handled. Eg. empty array will stay. Skip excluded fields.
                if (TrimEmptyStrings && newValue is string && string.IsNullOrEmpty(newValue as string))
                {
                    // Exclusions are tested against the full path, so they apply at any depth.
                    if ((TrimStringExclusions ?? new string[0]).All(exclusion => !name.EndsWith(exclusion)))
                    {
                        newValue = null;
                        Logger.LogVerbose("[JobTrimmer] trimmed {0} which is all empty spaces.", name);
                    }
                }

                // A property is descended into only when its value was left unchanged. A hashed or
                // omitted object is replaced as a whole, and only the agent's own contract types
                // (namespace ElteLix.PrintAgent...) are walked into.
                if (oldValue != newValue)
                {
                    prop.SetValue(obj, newValue, null);
                }
                else if (prop.PropertyType.Namespace.StartsWith("ElteLix.PrintAgent"))
                {
                    // String properties sit in the System namespace and are never descended into.
                    Trim(oldValue, name, recursionTtl - 1);
                }
            }
        }
    }
}
