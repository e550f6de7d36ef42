/*
 * Holds one MappedDataEntry row per field in the directory settings and fills each row with the
 * value extracted from the shared sample data. UpdateSettings rebuilds the rows and subscribes to
 * each row's FieldMapping. A sample-data change re-runs extraction over
 * SampleDataManager.Default.SampleData, and so does a mapping change that has no error. Results
 * are written into rows matched by field name, ignoring case. A valid mapping change is also
 * written back into the settings, the settings are marked dirty, and bound views are told to
 * redraw that row.
 */
namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System;
    using System.Linq;
    using System.ComponentModel;
    using ElteLix.PrintAgent.DirectoryService;
    using System.Collections.Generic;

    public class MappedData : BindingList<MappedDataEntry>
    {
        private AdSettings adSettings; 

        /// <summary>
        /// Subscribes to the shared default manager at construction; the handler does nothing until
        /// UpdateSettings has stored settings, because adSettings is still null.
        /// </summary>
        public MappedData()
         {
            // the sample data being updated, we expected all mapped data to change.
            SampleDataManager.Default.SampleDataChanged += OnSampleDataChanged;
         }

        public void UpdateSettings(AdSettings newAdSettings)
        {
            this.adSettings = newAdSettings;

            // Clear raises a list reset for bound views before the rows are re-added, one per
            // entry in Settings.Fields and in that order.
            this.Clear();
            foreach (var field in newAdSettings.Settings.Fields)
            {
                FieldMapping fieldMapping = SettingsAdaptor.GetFieldMapping(newAdSettings.Settings, field.Name);
                fieldMapping.FieldMappingChanged += OnFieldMappingChanged;
                this.Add(new MappedDataEntry { Field = field.Name, FieldMapping = fieldMapping });
            }
        }

        private void OnSampleDataChanged(object sender, EventArgs e)
        {
            if (this.adSettings != null)
            {
                ActiveDirectoryFieldExtractor afe = new ActiveDirectoryFieldExtractor(this.adSettings.Settings);
                // Extraction returns field name to value; keys with no matching row are ignored by
                // UpdateData.
                Dictionary<string, string> processed = afe.AssembleOutput(SampleDataManager.Default.SampleData, false);
                foreach (var extractedField in processed)
                {
                    // update the list of mapped data.
                    UpdateData(extractedField.Key, extractedField.Value);
                }
            }
        }

        private void OnFieldMappingChanged(object sender, EventArgs e)
        {
            FieldMapping fieldMapping = sender as FieldMapping;
            // A mapping that reports an error is not written back, triggers no re-extraction and
            // gets no row refresh.
            if (fieldMapping != null && !fieldMapping.HasError)
            {
                // Find the field mapping, and update the settings with it.
                SettingsAdaptor.UpdateFieldMapping(this.adSettings.Settings, fieldMapping);
                this.adSettings.IsDirty = true;

                if (this.adSettings != null)
                {
                    ActiveDirectoryFieldExtractor afe = new ActiveDirectoryFieldExtractor(this.adSettings.Settings);
                    Dictionary<string, string> processed = afe.AssembleOutput(SampleDataManager.Default.SampleData, false);
                    foreach (var extractedField in processed)
                    {
                        // update the list of mapped data.
                        UpdateData(extractedField.Key, extractedField.Value);
                    }
                }

                // Attempt to locate the binding list item to signal that it has changed
                for (int i = 0; i < this.Count; i++)
                {
                    if (this[i].FieldMapping == fieldMapping)
                    {
                        ListChangedEventArgs listChangedEventArgs = new ListChangedEventArgs(ListChangedType.ItemChanged, i, MappedDataEntry.GetFieldMappingDescriptor());
                        OnListChanged(listChangedEventArgs);
                        break;
                    }
                }
            }
        }

        private void UpdateData(string field, string extractedData)
        {
            // we attemtp to locate the entry in use.
            MappedDataEntry entry = this[field];
            if (entry != null)
            {
                entry.ExtractedData = extractedData;
            }
        }

        /// <summary>
        /// Linear scan returning the first row whose Field equals the name under an invariant,
        /// case-insensitive comparison, or null; for example "Mail" finds a row named "mail".
        /// </summary>
        private MappedDataEntry this[string field]
        {
            get
            {
                return this.FirstOrDefault(x => String.Compare(x.Field, field, StringComparison.InvariantCultureIgnoreCase) == 0);
            }
        }
    }
}
