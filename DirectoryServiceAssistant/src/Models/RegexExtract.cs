namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a Regex extraction rule on sub-string of the field
    /// </summary>
    public class RegexExtract : NameValueBase
    {
        /// <summary>
        /// Regex that are known by DSA.
        /// </summary>
        private static Dictionary<string, string> knownRegexs =
            new Dictionary<string, string>
            {
                { @",OU=([^,]+),OU=USERS", "extracting the name of the Organizational Unit that the Users group is a member of." },
                { @"OU=USERS,OU=([^,]+),", "extracting the name of the first Organizational Unit under the Users group." },
                { @",OU=([^,]+),", "extracting the name of the Organization Unit." },
                { @"DC=([^,]+),", "extracting the name of the Domain Component." },
                { @"CN=([^,]+),", "extracting the name from the Common Name." }
            };

        private string regexResult;

        /// <summary>
        /// Name must be non-empty. A non-empty Value must parse as a pattern, and the parser's
        /// message becomes the Value error. The base constructor calls this override, so a new
        /// instance starts with a Name error.
        /// </summary>
        protected override void ValidateProperty(string propertyName)
        {
            base.ValidateProperty(propertyName);
            switch (propertyName)
            {
                case "Name":
                    if (string.IsNullOrEmpty(this.Name))
                    {
                        this.SetValidationError(propertyName, "Field name cannot be empty.");
                    }

                    break;
                case "Value":
                    try
                    {
                        if (!string.IsNullOrEmpty(this.Value))
                        {
                            // The pattern is run against an empty string only so that it gets
                            // parsed; the match result is discarded.
                            System.Text.RegularExpressions.Regex.Match(string.Empty, this.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.SetValidationError("Value", ex.Message);
                    }

                    break;
                default:
                    break;
            }
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                // The base setter validates first, so UpdateRegexResult sees the current Error
                // when it runs.
                base.Name = value;
                this.UpdateRegexResult();
            }
        }

        public override string Value
        {
            get
            {
                return base.Value;
            }

            set
            {
                // The base setter validates the new pattern first; UpdateRegexResult depends on
                // that to skip patterns that fail to parse.
                base.Value = value;
                this.UpdateRegexResult();
            }
        }

        /// <summary>
        /// Update according to the SampleData provided by the <see cref="DirectoryServiceAssistant.Models.SampleDataManager"/>.
        /// </summary>
        public void UpdateSampleData()
        {
            this.UpdateRegexResult();
        }

        /// <summary>
        /// Get an explanation for the Rexgex rule as a string.
        /// </summary>
        /// <returns>A string that describes what the Rexgex rule accomplishes.</returns>
        public string GetRegexExplanation()
        {
            if (string.IsNullOrEmpty(this.Value))
            {
                return null;
            }

            string explanation;
            // Keys are stored upper-case and the pattern is upper-cased before lookup, so
            // "cn=([^,]+)," still finds its explanation.
            if (!knownRegexs.TryGetValue((this.Value ?? "").ToUpper(), out explanation))
            {
                explanation = "extract sub string by custom Regex";
            }

            return explanation;
        }

        /// <summary>
        /// Gets the extracted value based on the regular expression rule against the sample data that has been supplied.
        /// </summary>
        public string RegexResult
        {
            private set
            {
                if (this.regexResult != value)
                {
                    this.regexResult = value;
                    // No case handles "RegexResult", so the base call only clears any error stored
                    // under that key.
                    this.ValidateProperty("RegexResult");
                    this.FirePropertyChanged("RegexResult");
                }
            }
            get
            {
                return this.regexResult;
            }
        }

        /// <summary>
        /// Method to evaluate the RegEx against the field values.
        /// </summary>
        private void UpdateRegexResult()
        {
            string fieldValue = this.GetFieldValue();

            // if the Regex pattern is empty, than we default to extracting the field.
            if (string.IsNullOrEmpty(this.Value))
            {
                this.RegexResult = fieldValue;
            }
            else
            {
                // Error combines all property errors, so an error on Name also skips matching and
                // yields null.
                if (string.IsNullOrEmpty(this.Error))
                {
                    // Attempt to utilize the pattern to extract the sub-sstring of the field.
                    try
                    {
                        System.Text.RegularExpressions.Match m2 = System.Text.RegularExpressions.Regex.Match(fieldValue, this.Value, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        // Only the first capture group is returned, so a pattern with no group
                        // gives null even when it matches. For example, "CN=([^,]+)," on
                        // "CN=Ann,OU=Staff" gives "Ann".
                        if (m2.Success && m2.Groups.Count > 1)
                        {
                            this.RegexResult = m2.Groups[1].Value;
                        }
                        else
                        {
                            // Empty where no matches were found.
                            this.RegexResult = null;
                        }
                    }
                    catch
                    {
                        // Any failure during matching shows as a null result instead of reaching
                        // the bound view.
                        this.RegexResult = null;
                    }
                }
                else
                {
                    this.RegexResult = null;
                }
            }
        }

        /// <summary>
        /// Gets the field value from <see cref="DirectoryServiceAssistant.Models.SampleDataManager"/>
        /// </summary>
        /// <returns>The sample data corresponding to the user field</returns>
        private string GetFieldValue()
        {
            string result;
            // Sample data is looked up by the lower-cased field name. An unknown or null name
            // gives an empty string, never null.
            if (this.name == null || !SampleDataManager.Default.SampleData.TryGetValue(this.Name.ToLower(), out result))
            {
                result = string.Empty;
            }

            return result;
        }
    }
}
