/*
 * One row of field-mapping data: the field name, its mapping and the value extracted from sample
 * data. Each setter raises PropertyChanged only when the stored value actually differs, so a
 * BindingList holding these rows forwards just real changes to bound views.
 */
namespace ElteLix.PrintAgent.DirectoryServiceAssistant.Models
{
    using System.ComponentModel;

    public class MappedDataEntry : INotifyPropertyChanged
    {
        private string field;
        private FieldMapping fieldMapping;
        private string extractedData;

        public string Field
        {
            get
            {
                return this.field;
            }

            set
            {
                // Ordinal string comparison; assigning the same text, or null over null, raises
                // nothing.
                if (this.field != value)
                {
                    this.field = value;
                    this.FirePropertyChanged("Field");
                }
            }
        }

        public FieldMapping FieldMapping
        {
            get
            {
                return this.fieldMapping;
            }

            set
            {
                if (this.fieldMapping != value)
                {
                    this.fieldMapping = value;
                    this.FirePropertyChanged("FieldMapping");
                }
            }
        }

        public string ExtractedData
        {
            get
            {
                return this.extractedData;
            }

            set
            {
                if (this.extractedData != value)
                {
                    this.extractedData = value;
                    this.FirePropertyChanged("ExtractedData");
                }
            }
        }

        /// <summary>
        /// Cached descriptor of the FieldMapping property, filled on first request from
        /// TypeDescriptor and then reused.
        /// </summary>
        private static PropertyDescriptor fieldMappingDescriptor;

        /// <summary>
        /// MappedData passes this descriptor in ItemChanged events so views know which column of
        /// the row changed.
        /// </summary>
        public static PropertyDescriptor GetFieldMappingDescriptor()
        {
            if (fieldMappingDescriptor == null)
            {
                fieldMappingDescriptor = TypeDescriptor.GetProperties(typeof(MappedDataEntry))["FieldMapping"];
            }

            return fieldMappingDescriptor;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers nothing is raised.
        /// </summary>
        private void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
