using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
namespace ElteLix.Library
{
    /// <summary> Used to build SELECT/COUNT(*) statements. </summary>
    public class SelectCommand
    {
        /// <summary> FirstName = 'x' AND LastName = 'y' CompareJoinTypes.And
        ///           FirstName = 'x' OR  LastName = 'y' CompareJoinTypes.Or </summary>
        public enum CompareJoinTypes
        {
            /// <summary> Defines column comparisons joined by AND </summary>
            And,
            /// <summary> Defines column comparisons joined by OR </summary>
            Or
        }
        /// <summary> What to include in the SELECT statement </summary>
        [Flags]
        public enum Options
        {
            /// <summary> Just the SELECT clause, nothing more </summary>
            None = 0,
            /// <summary> Count the number of rows returned, don't actually return rows. </summary>
            Count = 1,
            /// <summary> Don't return duplicate rows. </summary>
            Distinct = 2,
        }
        /// <summary> ORDER BY modifier </summary>
        public enum OrderByDirection
        {
            /// <summary> ORDER BY FirstName ASC </summary>
            Ascending,
            /// <summary> ORDER BY FirstName DESC </summary>
            Descending
        }

        // Used to create the SELECT command.
        private DbDataAdapter  dataAdapter        = null;
        private IDbParameterFactory  parameterFactory    = null;
        // same as SelectColumns except this is never modified.
        private ArrayList baseColumns;
        // columns that are to be in the SELECT clause
        private ArrayList selectColumns;
        // columns that are in the WHERE clause
        private ArrayList whereColumns;
        // columns that are to be in the ORDER BY clause
        private ArrayList orderByColumns;
        // directions of the ORDER BY <column name>
        private ArrayList orderByDirections;
        // translates CompareJoinType to string immediately usable in SQL strings.
        private static Hashtable compareJoinTypeStringHashTable = null;
        // when SQL query has > 1 where clauses, this is the joiner
        private CompareJoinTypes compareJoinType;
        // keep track of the provider so we can build the correct SQL.
        private SqlSyntaxOptions sqlSyntaxOptions;
        // specifies the SELECT TOP [x]
        private int topCount;
        // specifies the OFFSET n PAGES
        private int offsetCount;
        // specifies the FETCH NEXT n PAGES
        private int fetchCount;
        // keep command parameter names unique
        private int uniqueParamNumber;

        private VendorSqlHelper vendorSqlHelper;
        public SelectCommand()
        {
            // The default constructor leaves the adapter and column lists null, so Build, Reset
            // and Select fail on an instance built this way.
            this.compareJoinType = CompareJoinTypes.And;
            this.sqlSyntaxOptions = SqlSyntaxOptions.None;
            this.vendorSqlHelper = VendorSqlHelper.GetVendorSqlHelper(SqlSyntaxOptions.None);
        }
        /// <summary> Creates a SELECT statement builder around a DbDataAdapter </summary>
        /// <param name="baseCommand"> Required so we can parallel params with columns names. </param>
        /// <param name="sqlSyntaxOptions"> Required so we know which DBMS syntax to use. </param>
        public SelectCommand(IDbParameterFactory parameterFactory, DbDataAdapter dataAdapter, DbCommand baseCommand, SqlSyntaxOptions sqlSyntaxOptions)
        {
            if (baseCommand == null)
            {
                throw new ArgumentNullException("baseCommand");
            }
            this.dataAdapter = dataAdapter;
            this.parameterFactory = parameterFactory;
            this.sqlSyntaxOptions = sqlSyntaxOptions;
            this.vendorSqlHelper = VendorSqlHelper.GetVendorSqlHelper(sqlSyntaxOptions);

            // Each parameter of the base command describes one column; it is wrapped in a
            // SelectColumn and then cleared from that command.
            int size = baseCommand.Parameters.Count;
            this.baseColumns = new ArrayList(size);
            this.selectColumns = new ArrayList(size);
            this.whereColumns = new ArrayList(size);
            this.orderByColumns = new ArrayList(size);
            this.orderByDirections = new ArrayList(size);

            // Create SelectColumns for each Parameter
            foreach (DbParameter param in baseCommand.Parameters)
            {
                // baseColumns is filled only here and is never modified, so GetColumn(int) indexes
                // follow the base command's parameter order.
                this.baseColumns.Add(new SelectColumn(this, param));
            }
            // Now that the base columns are built, we don't need these anymore
            baseCommand.Parameters.Clear();
        }
        /// <summary> Given a param, returns a DbParameter suitable for the underlying database. </summary>
        public DbParameter CloneParameter(DbParameter source)
        {
            DbParameter param = parameterFactory.CloneParameter(source);
            // A rising counter is appended to the parameter name so the same column used twice in
            // one WHERE gets distinct names, e.g. @Name1 and @Name2; ResetWhere sets it back to 0.
            param.ParameterName = param.ParameterName + Convert.ToString(++uniqueParamNumber, CultureInfo.InvariantCulture);
            return param;
        }
        /// <summary> Same as calling .Build(Options.None) </summary>
        public virtual void Build()
        {
            Build(Options.None);
        }
        /// <summary> Builds a SELECT command based on what was columns were selected. </summary>
        public virtual void Build( Options options )
        {
            // Parameters are cleared on every build because BuildWhereClause adds fresh ones for
            // the current WHERE columns; without this, a second Build would keep the previous
            // query's parameters.
            DataAdapter.SelectCommand.Parameters.Clear();

            // Build the SqlCommand.CommandText property.
            StringBuilder builder = new StringBuilder( 256 );

            // TOP and OFFSET/FETCH cannot both apply to one query, so a builder with both topCount
            // and fetchCount set fails here before any SQL text is produced.
            if ( topCount > 0 && fetchCount > 0 )
            {
                throw new System.InvalidOperationException( "Can't have query with both topCount > 0 and fetchCount > 0" );
            }

            // SELECT ...
            builder.Append("SELECT ");

            // COUNT(
            if ((options & Options.Count) != 0)
            {
                // With Count and several columns this produces COUNT(a, b), and with Distinct it
                // produces COUNT(DISTINCT ...); the closing parenthesis is appended after the
                // column list.
                builder.Append("COUNT(");
            }

            // DISTINCT 
            if ((options & Options.Distinct) != 0)
            {
                builder.Append("DISTINCT ");
            }

            // TOP goes right after SELECT, COUNT( and DISTINCT, and the helper decides whether
            // this dialect uses TOP at all; the LIMIT form is appended at the end instead.
            builder.Append( vendorSqlHelper.MakeTopStatement(topCount) );

            if (SelectColumns.Count == 0 && (options & Options.Count) != 0 && (options & Options.Distinct) == 0)
            {
                // A plain count with no columns chosen counts rows.
                builder.Append("*");
            }
            else if (SelectColumns.Count == 0)
            {
                // With no columns chosen, every base column is added to SelectColumns itself, so
                // later builds keep selecting all columns until Reset or ResetSelect.
                SelectAll();
            }
            for (int i = 0; i < SelectColumns.Count; ++i)
            {
                if (i > 0)
                {
                    // Need for columns after first onE
                    builder.Append(", ");
                }
                builder.Append(vendorSqlHelper.EscapeColumnName( ((SelectColumn)SelectColumns[i]).ColumnName ) );
            }

            // ) -- for COUNT(
            if ((options & Options.Count) != 0)
            {
                builder.Append(")");
            }
            // FROM <table>
            builder.Append(" FROM "); 
            builder.Append(this.TableName);
            // WHERE <column(s)>
            if (whereColumns.Count > 0)
            {
                builder.Append(" WHERE ");
            }
            for (int i = 0; i < whereColumns.Count; ++i )
            {
                SelectColumn column = (SelectColumn)whereColumns[i];

                if (i > 0)
                {
                    // One joiner applies to every condition, so a query mixes no AND with OR; with
                    // a single WHERE column no joiner is written.
                    builder.Append( CompareJoinTypeToString( compareJoinType ) );
                }
                builder.Append(column.BuildWhereClause(this.vendorSqlHelper));
            }
            // ORDER BY <column(s)> ... 
            if (orderByColumns.Count > 0)
            {
                builder.Append(" ORDER BY ");
            }

            for (int i = 0; i < orderByColumns.Count; ++i)
            {
                if (i > 0)
                {
                    // Need for columns after first onE
                    builder.Append(", ");
                }
                builder.Append(vendorSqlHelper.EscapeColumnName( ((SelectColumn)orderByColumns[i]).ColumnName ) );

                // OrderByDirections runs parallel to OrderByColumns by index, so OrderBy must
                // always add to both lists together.
                if ((OrderByDirection)orderByDirections[i] == OrderByDirection.Descending)
                {
                    builder.Append(" DESC");
                }
            }
            // OFFSET <count> PAGES FETCH NEXT <count> PAGES ONLY
            builder.Append( this.vendorSqlHelper.MakeFetchOffsetStatement(offsetCount, fetchCount) );
            // LIMIT <count>
            builder.Append( this.vendorSqlHelper.MakeLimitStatement(topCount) );

            DataAdapter.SelectCommand.CommandText = builder.ToString();
        }
        // wrappers for SqlCommand methods
        /// <summary> Returns SELECT count(x) WHERE y...; Same as calling  </summary>
        public int ExecuteCount()
        {
            // ExecuteScalar returns the single value of a query built with Options.Count;
            // Convert.ToInt32 turns it into an int.
            return Convert.ToInt32(ExecuteScalar(),CultureInfo.InvariantCulture);
        }
        /// <summary> Convenience method. </summary>
        public DbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }
        /// <summary> Convenience method. </summary>
        public DbDataReader ExecuteReader(int commandTimeout)
        {
            return ExecuteReader(CommandBehavior.Default, commandTimeout);
        }
        /// <summary> Convenience method. </summary>
        public DbDataReader ExecuteReader(CommandBehavior behavior)
        {
            return DataLayer.ExecuteReader(DataAdapter.SelectCommand, behavior);
        }
        /// <summary> Convenience method. </summary>
        public DbDataReader ExecuteReader(CommandBehavior behavior, int commandTimeout)
        {
            return DataLayer.ExecuteReader(DataAdapter.SelectCommand, behavior, commandTimeout);
        }
        /// <summary> Convenience method. </summary>
        public object ExecuteScalar()
        {
            return DataLayer.ExecuteScalar(DataAdapter.SelectCommand);
        }
        /// <summary> Convenience method. </summary>
        public object ExecuteScalar(int commandTimeout)
        {
            return DataLayer.ExecuteScalar(DataAdapter.SelectCommand, commandTimeout);
        }
        /// <summary> Clears all info about WHERE and SELECT clauses. </summary>
        public virtual void Reset()
        {
            this.topCount    = 0;
            this.fetchCount  = 0;
            this.offsetCount = 0;
            // Reset clears SELECT, ORDER BY, the limits and WHERE, but baseColumns stays as it is.
            this.SelectColumns.Clear();
            this.OrderByColumns.Clear();
            this.OrderByDirections.Clear();
            this.ResetWhere();
        }
        /// <summary> Clears any WHERE clauses. </summary>
        public void ResetWhere()
        {
            // Restarting the parameter numbering is consistent because Build clears all parameters
            // before it adds new ones.
            this.uniqueParamNumber = 0;
            this.compareJoinType = CompareJoinTypes.And;
            this.WhereColumns.Clear();
            // clear the column values we filtered on before
            foreach (SelectColumn col in this.baseColumns)
            {
                col.ResetWhere();
            }
        }
        /// <summary> Clears the columns of the SELECT clause. </summary>
        public void ResetSelect()
        {
            this.SelectColumns.Clear();
        }
        /// <summary> Maps to TOP, x. </summary>
        public void Top(int count)
        {
            // A value of 0 or less produces no TOP or LIMIT in Build.
            this.topCount = count;
        }
        /// <summary> Skip n pages and get the next n pages (SQLServer 2012+) </summary>
        public void OffsetFetch(int offset, int fetch)
        {
            // These are stored as given; the helper decides the SQL, and values of zero turn it
            // off.
            this.offsetCount = offset;
            this.fetchCount = fetch;
        }
        /// <summary> The nth column originally used to create the DataAdapter.SelectCommand </summary>
        public SelectColumn GetColumn(int index)
        {
            return (SelectColumn)BaseColumns[index];
        }
        /// <summary> The columns used to create the DataAdapter.SelectCommand</summary>
        public SelectColumn GetColumn(string columnName)
        {
            foreach (SelectColumn column in BaseColumns)
            {
                // The match ignores case under the invariant culture; the first matching name
                // wins.
                if (String.Compare(column.ColumnName, columnName, true, CultureInfo.InvariantCulture) == 0)
                {
                    return column;
                }
            }
            // An unknown name throws, with the column name passed as the exception's parameter
            // name.
            throw new ArgumentOutOfRangeException(columnName);
        }
        /// <summary> Converts the CompareJoinType enum to a string. </summary>
        public static string CompareJoinTypeToString( SelectCommand.CompareJoinTypes compareJoinType )
        {
            // The table is created lazily and without locking; in a race each thread builds an
            // identical table, and it is published only once filled.
            if (compareJoinTypeStringHashTable == null)
            {
                Hashtable table = new Hashtable( 2 );
                table.Add( CompareJoinTypes.And, " AND " );
                table.Add( CompareJoinTypes.Or, " OR " );
                System.Threading.Thread.MemoryBarrier();
                compareJoinTypeStringHashTable = table;
            }
            return (string) compareJoinTypeStringHashTable[compareJoinType];
        }
        /// <summary> Specify all columns to be included in the SELECT clause. </summary>
        public void SelectAll()
        {
            // Calling this more than once, or after Select, adds the same columns again, and they
            // are listed twice in the SELECT.
            SelectColumns.AddRange( BaseColumns );
        }
        /// <summary> Specify columns to be included in the SELECT clause. </summary>
        /// <param name='columnName'> Its value isn't included in the WHERE clause. See Where(..) </param>
        public void Select(string columnName)
        {
            SelectColumns.Add( GetColumn( columnName ) );
        }
        /// <summary> Specify columns to be included in the SELECT clause. </summary>
        public void Select(string[] columnNames)
        {
            foreach ( string name in columnNames )
            {
                Select( name );
            }
        }
        /// <summary> Don't include this column in the SELECT clause. </summary>
        public void Unselect(string columnName)
        {
            // ArrayList.Remove takes out only the first occurrence, so a column added twice stays
            // selected once.
            SelectColumns.Remove( GetColumn( columnName ) );
        }
        /// <summary> Don't include these columns in the SELECT clause. </summary>
        public void Unselect(string[] columnNames)
        {
            foreach ( string name in columnNames )
            {
                Unselect( name );
            }
        }

        /// <summary> Direct access to the underlying SqlCommand. </summary>
        public DbCommand Command
        {
            get
            {
                return DataAdapter.SelectCommand;
            }
        }
        /// <summary> Controls how multiple WHERE conditions are joined. See <see cref="CompareJoinTypes"/> </summary>
        public CompareJoinTypes CompareJoinType
        {
            get
            {
                return this.compareJoinType;
            }
            set
            {
                compareJoinType = value;
            }
        }
        /// <summary> Direct access to the underlying SqlDataAdapter. </summary>
        public DbDataAdapter DataAdapter
        {
            get
            {
                return dataAdapter;
            }
        }
        /// <summary> The DataSet table name of the adapter's first table mapping, used in the FROM clause. </summary>
        public string TableName
        {
            get
            {
                // The FROM clause uses the first table mapping's DataSet table name as written,
                // with no escaping, so the adapter needs at least one mapping.
                return dataAdapter.TableMappings[0].DataSetTable;
            }
        }

        // below properties are available to objects that create SelectColumn objects.
        // internalize this so that nobody gets confused when they want to create the
        // SQL statement, they use SelectCommand.
        internal void OrderBy(SelectColumn column, OrderByDirection direction)
        {
            this.OrderByColumns.Add( column );
            this.OrderByDirections.Add( direction );
        }
        internal void Select(SelectColumn column)
        {
            this.SelectColumns.Add( column );
        }
        internal void Unselect(SelectColumn column)
        {
            this.SelectColumns.Remove(column);
        }
        internal void Where(SelectColumn column)
        {
            this.whereColumns.Add( column );
        }

        // internal further reduces noise when using intellisense
        internal ArrayList BaseColumns
        {
            get
            {
                return this.baseColumns;
            }
        }
        internal ArrayList SelectColumns
        {
            get
            {
                return this.selectColumns;
            }
        }
        internal ArrayList WhereColumns
        {
            get
            {
                return this.whereColumns;
            }
        }
        internal ArrayList OrderByColumns
        {
            get
            {
                return this.orderByColumns;
            }
        }
        internal ArrayList OrderByDirections
        {
            get
            {
                return this.orderByDirections;
            }
        }
    }
}
