/*
 * Holds the editing rules for one named field: regex extracts, character replacements, value
 * replacements and a trim flag. Any change to the three lists or to TrimWhiteSpace revalidates the
 * mapping and raises FieldMappingChanged, except list changes reported for a property named
 * RegexResult. Validation reads each item's IDataErrorInfo.Error and stores the outcome in
 * HasError.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.DirectoryService;

namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    public class FieldMapping
    {
        private bool trimWhiteSpace;

        public FieldMapping(string fieldName)
        {
            FieldName = fieldName;
            ExtractFields = new BindingList<RegexExtract>();
            ReplaceCharacters = new BindingList<ValueReplace>();
            ReplaceValues = new BindingList<ValueReplace>();
            // The lists are only assigned here, so these handlers stay attached for the object's
            // lifetime.
            ExtractFields.ListChanged += BindingListChanged;
            ReplaceCharacters.ListChanged += BindingListChanged;
            ReplaceValues.ListChanged += BindingListChanged;

        }
        public string FieldName { get; private set; }

        public BindingList<RegexExtract> ExtractFields { get; private set; }

        public BindingList<ValueReplace> ReplaceCharacters { get; private set; }

        public BindingList<ValueReplace> ReplaceValues { get; private set; }

        public bool TrimWhiteSpace
        {
            get { return trimWhiteSpace; }
            set
            {
                if (trimWhiteSpace != value)
                {
                    trimWhiteSpace = value;
                    FireFieldMappingChanged();
                }
            }
        }

        public bool HasError { get; private set; }

        public event EventHandler FieldMappingChanged;

        private void FireFieldMappingChanged()
        {
            ValidateData();
            EventHandler handler = FieldMappingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void BindingListChanged(object sender, ListChangedEventArgs e)
        {
            // Item changes to RegexResult neither revalidate nor raise FieldMappingChanged.
            if (e.PropertyDescriptor != null && e.PropertyDescriptor.Name == "RegexResult")
            {
                return;
            }
            FireFieldMappingChanged();
        }

        private void ValidateData()
        {
            bool hasError = ExtractFields.Any(x => x!= null && !string.IsNullOrEmpty(((IDataErrorInfo)x).Error));
            // Replacement errors count only when there is at least one extract. For example, no
            // extracts plus a ReplaceValues item with an error leave HasError false.
            if (ExtractFields.Count > 0)
            {
                hasError |= ReplaceCharacters.Any(x => x != null && !string.IsNullOrEmpty(((IDataErrorInfo)x).Error));
                hasError |= ReplaceValues.Any(x => x != null && !string.IsNullOrEmpty(((IDataErrorInfo)x).Error));
            }
            HasError = hasError;
        }

        public override string ToString()
        {
            // Joins the extract names with commas; for example, two extracts named a and b give
            // a,b.
            return string.Join(",", (ExtractFields.Select(x => x.Name)).ToArray());
        }

    }
}
