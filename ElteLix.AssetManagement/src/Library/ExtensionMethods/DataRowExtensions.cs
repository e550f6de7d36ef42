/*
 * Reads a typed value from a DataRow column and falls back to a caller-given default when the
 * column is absent or the value cannot be cast.
 */
using System;
using System.Data;

namespace ElteLix.AssetManagement.Library.ExtensionMethods
{
    public static class DataRowExtensions
    {
        /// <summary>
        /// Enums are read through int, so a stored 2 becomes the enum member whose value is 2. Only
        /// InvalidCastException falls back, which covers DBNull for a value type; other conversion
        /// failures, such as FormatException from text that cannot be parsed, propagate.
        /// </summary>
        public static T Field<T>(this DataRow row, string columnName, T defaultValue)
        {
            if (row.Table.Columns.Contains(columnName))
            {
                try
                {
                    var fieldType = typeof (T);

                    return fieldType.IsEnum
                        // ReSharper disable once AssignNullToNotNullAttribute
                        ? (T) Enum.ToObject(fieldType, Convert.ChangeType(row[columnName], typeof (int)))
                        // ReSharper disable once AssignNullToNotNullAttribute
                        : (T) Convert.ChangeType(row[columnName], fieldType);
                }
                catch (InvalidCastException)
                {
                    // Ignore this, we'll just return the default value
                }
            }

            return defaultValue;
        }

        public static T Field<T>(this DataRow row, DataColumn column, T defaultValue)
        {
            return Field(row, column.ColumnName, defaultValue);
        }
    }
}
