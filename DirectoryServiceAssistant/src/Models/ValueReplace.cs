namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;

    /// <summary>
    /// Represents a Value Replacement entry to handle manipulation to a field.
    /// </summary>
    public class ValueReplace : NameValueBase
    {
        /// <summary>
        /// Only Name is checked; Value is never flagged, so it may be empty or null.
        /// </summary>
        protected override void ValidateProperty(string propertyName)
        {
            base.ValidateProperty(propertyName);
            switch (propertyName)
            {
                case "Name":
                    if (string.IsNullOrEmpty(this.Name))
                    {
                        this.SetValidationError(propertyName, "String cannot be empty.");
                    }

                    break;
            }
        }
    }
}
