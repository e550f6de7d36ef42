using System;
using System.Collections;
using System.Data.Common;
using System.Text;

namespace ElteLix.Library
{
    /// <summary>
    /// Extends a select column.
    /// </summary>
    public class SelectColumn
    {
        /// <summary>
        /// The parameter from the parameter collection.
        /// </summary>
        private DbParameter parameter;

        /// <summary>
        /// Join types.
        /// </summary>
        private SelectCommand.CompareJoinTypes compareJoinType;

        /// <summary>
        /// The SelectCommand.
        /// </summary>
        private SelectCommand selectCommand;

        /// <summary>
        /// Types.
        /// </summary>
        private static Hashtable whereTypeStringHashTable;

        /// <summary>
        /// WhereTypes.
        /// </summary>
        private ArrayList whereTypes = new ArrayList();

        /// <summary>
        /// WhereParamters.
        /// </summary>
        private ArrayList whereParameters = new ArrayList();

        /// <summary>
        /// The WhereType.
        /// </summary>
        public enum WhereType
        {
            Equal = 0,
            GreaterThan = 1,
            GreaterThanOrEqual = 2,
            LessThan = 3,
            LessThanOrEqual = 4,
            NotEqual = 5,
            Like = 6,
            BitAnd = 7,
            NotBitAnd = 8
        }

        /// <summary>
        /// Create an empty SelectColumn.
        /// </summary>
        public SelectColumn()
        {
        }

        /// <summary>
        /// Create a SelectColumn with a select command and parameter.
        /// </summary>
        public SelectColumn(SelectCommand selectCommand, DbParameter parameter)
        {
            this.selectCommand = selectCommand;
            this.parameter = parameter;
        }

        /// <summary>
        /// Columns to order Ascending over.
        /// </summary>
        public void OrderBy()
        {
            OrderBy(SelectCommand.OrderByDirection.Ascending);
        }

        /// <summary>
        /// Columns to order over.
        /// </summary>
        /// <param name="direction">The type of order by direction.</param>
        public void OrderBy(SelectCommand.OrderByDirection direction)
        {
            SelectCommand.OrderBy(this, direction);
        }

        /// <summary>
        /// Add a select column to be selected.
        /// </summary>
        public void Select()
        {
            SelectCommand.Select(this);
        }

        /// <summary>
        /// Removes the select column to be selected.
        /// </summary>
        public void Unselect()
        {
            SelectCommand.Unselect(this);
        }

        /// <summary>
        /// Set a value for an equality WHERE condition clause. For other comparisons
        /// use the Where overload that takes a WhereType.
        /// </summary>
        /// <param name="value">The value to compare with.</param>
        public void Where(object value)
        {
            Where(WhereType.Equal, value);
        }

        /// <summary>
        /// Set a value for a WHERE condition clause.
        /// </summary>
        public void Where(WhereType type, object value)
        {
            if (WhereParameters.Count == 0)
            {
                SelectCommand.Where(this);
            }

            DbParameter parameter = SelectCommand.CloneParameter(Parameter);

            string valueString = value as string;
            if (type == WhereType.Like && valueString != null)
            {
                parameter.Value = DataSetOperations.ReplaceWildcards(valueString);
            }
            else
            {
                parameter.Value = value;
            }

            WhereParameters.Add(parameter);
            WhereTypes.Add(type);
        }

        /// <summary>
        /// Reset the where condition.
        /// </summary>
        public void ResetWhere()
        {
            WhereParameters.Clear();
            WhereTypes.Clear();
            CompareJoinType = SelectCommand.CompareJoinTypes.And;
        }

        /// <summary>
        /// Build a where clause using the default SQL syntax.
        /// </summary>
        public string BuildWhereClause()
        {
            return BuildWhereClause(VendorSqlHelper.GetVendorSqlHelper(SqlSyntaxOptions.None));
        }

        /// <summary>
        /// Build a where clause suitable for the provided database system.
        /// </summary>
        /// <param name="vendorSqlHelper">The database-specific syntax specifier.</param>
        public string BuildWhereClause(VendorSqlHelper vendorSqlHelper)
        {
            StringBuilder builder = new StringBuilder(128);

            // Build the where clause.
            builder.Append(" (");

            for (int i = 0; i < WhereParameters.Count; i++)
            {
                // Prefix comparison join type.
                if (i > 0)
                {
                    builder.Append(SelectCommand.CompareJoinTypeToString(compareJoinType));
                }
                
                WhereType whereType = (WhereType)WhereTypes[i];

                if (((DbParameter)WhereParameters[i]).Value == DBNull.Value)
                {
                    builder.Append("(");
                    builder.Append(vendorSqlHelper.EscapeColumnName(Parameter.SourceColumn));

                    if (WhereType.Equal == whereType)
                    {
                        builder.Append(" IS NULL");
                    }
                    else
                    {
                        builder.Append(" IS NOT NULL");
                    }
                    builder.Append(")");
                }
                else
                {
                    // Append the where clause.
                    builder.Append("(");
                    builder.Append(vendorSqlHelper.EscapeColumnName(Parameter.SourceColumn));
                    builder.Append(" ");
                    builder.Append(WhereTypeToString(whereType));
                    builder.Append(" ");
                    builder.Append(vendorSqlHelper.QualifyParameterName(((DbParameter)WhereParameters[i]).ParameterName));

                    if (whereType == WhereType.Like)
                    {
                        builder.Append(" ESCAPE '|'");
                    }
                    else if (whereType == WhereType.BitAnd)
                    {
                        // T-SQL does not appear to have a bool type. This bool-to-bit conversion is
                        // used elsewhere in the codebase.
                        builder.Append(" <> 0");
                    }
                    else if (whereType == WhereType.NotBitAnd)
                    {
                        builder.Append(" = 0");
                    }
                    builder.Append(")");

                    // Associate the where parameter with the select command.
                    SelectCommand.DataAdapter.SelectCommand.Parameters.Add((DbParameter)WhereParameters[i]);
                }
            }
            builder.Append(") ");
            return builder.ToString();
        }

        /// <summary>
        /// The name of the column (for convenience).
        /// </summary>
        public string ColumnName
        {
            get
            {
                return Parameter.SourceColumn;
            }
        }

        /// <summary>
        /// The comparison join type.
        /// </summary>
        public SelectCommand.CompareJoinTypes CompareJoinType
        {
            get
            {
                return compareJoinType;
            }
            set
            {
                compareJoinType = value;
            }
        }

        /// <summary>
        /// Returns true if the column is allowed to have DBNull values.
        /// </summary>
        public bool IsNullable
        {
            get
            {
                return Parameter.IsNullable;
            }
        }

        /// <summary>
        /// Convert a Where Type to a string.
        /// </summary>
        /// <param name="whereType">The where type to convert.</param>
        private static string WhereTypeToString(WhereType whereType)
        {
            if (whereTypeStringHashTable == null)
            {
                Hashtable table = new Hashtable(6);
                table.Add(WhereType.Equal, "=");
                table.Add(WhereType.GreaterThan, ">");
                table.Add(WhereType.GreaterThanOrEqual, ">=");
                table.Add(WhereType.LessThan, "<");
                table.Add(WhereType.LessThanOrEqual, "<=");
                table.Add(WhereType.NotEqual, "<>");
                table.Add(WhereType.Like, "LIKE");

                // Mappings for binary WhereType operators.
                table.Add(WhereType.BitAnd, "&");
                table.Add(WhereType.NotBitAnd, "&");
                whereTypeStringHashTable = table;
            }

            return (string)whereTypeStringHashTable[whereType];
        }

        /// <summary>
        /// Property
        /// </summary>
        internal SelectCommand SelectCommand
        {
            get
            {
                return this.selectCommand;
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        internal DbParameter Parameter
        {
            get
            {
                return parameter;
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        internal ArrayList WhereTypes
        {
            get
            {
                return whereTypes;
            }
        }

        /// <summary>
        /// Property
        /// </summary>
        internal ArrayList WhereParameters
        {
            get
            {
                return whereParameters;
            }
        }
    }
}
