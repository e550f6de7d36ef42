using System.Globalization;

namespace ElteLix.Library
{
    /// <summary>
    /// The SQL that differs between database systems: identifier quoting, parameter markers and
    /// how a row count limit or a page is written. The default is SQL Server syntax.
    /// </summary>
    public class VendorSqlHelper
    {
        private static readonly VendorSqlHelper sqlServer = new VendorSqlHelper();
        private static readonly VendorSqlHelper limit = new LimitSqlHelper();
        private static readonly VendorSqlHelper oracle = new OracleSqlHelper();

        public static VendorSqlHelper GetVendorSqlHelper(SqlSyntaxOptions sqlSyntaxOptions)
        {
            if ((sqlSyntaxOptions & SqlSyntaxOptions.Oracle) != 0)
            {
                return oracle;
            }
            if ((sqlSyntaxOptions & SqlSyntaxOptions.TopAsLimit) != 0)
            {
                return limit;
            }
            return sqlServer;
        }

        public virtual string EscapeColumnName(string columnName)
        {
            return "[" + columnName + "]";
        }

        public virtual string QualifyParameterName(string parameterName)
        {
            return parameterName.StartsWith("@") ? parameterName : "@" + parameterName;
        }

        /// <summary> "TOP n " after SELECT, or nothing where the dialect has no TOP. </summary>
        public virtual string MakeTopStatement(int topCount)
        {
            return topCount > 0 ? string.Format(CultureInfo.InvariantCulture, "TOP {0} ", topCount) : string.Empty;
        }

        /// <summary> A row limit at the end of the statement, or nothing where TOP is used. </summary>
        public virtual string MakeLimitStatement(int topCount)
        {
            return string.Empty;
        }

        /// <summary> Skips offsetCount rows and returns the next fetchCount; nothing when fetchCount is 0. </summary>
        public virtual string MakeFetchOffsetStatement(int offsetCount, int fetchCount)
        {
            return fetchCount > 0
                ? string.Format(CultureInfo.InvariantCulture, " OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", offsetCount, fetchCount)
                : string.Empty;
        }

        private class LimitSqlHelper : VendorSqlHelper
        {
            public override string EscapeColumnName(string columnName)
            {
                return "\"" + columnName + "\"";
            }

            public override string MakeTopStatement(int topCount)
            {
                return string.Empty;
            }

            public override string MakeLimitStatement(int topCount)
            {
                return topCount > 0 ? string.Format(CultureInfo.InvariantCulture, " LIMIT {0}", topCount) : string.Empty;
            }

            public override string MakeFetchOffsetStatement(int offsetCount, int fetchCount)
            {
                return fetchCount > 0
                    ? string.Format(CultureInfo.InvariantCulture, " LIMIT {0} OFFSET {1}", fetchCount, offsetCount)
                    : string.Empty;
            }
        }

        private class OracleSqlHelper : VendorSqlHelper
        {
            public override string EscapeColumnName(string columnName)
            {
                return "\"" + columnName + "\"";
            }

            public override string QualifyParameterName(string parameterName)
            {
                return ":" + parameterName.TrimStart('@', ':');
            }

            public override string MakeTopStatement(int topCount)
            {
                return string.Empty;
            }

            public override string MakeLimitStatement(int topCount)
            {
                return topCount > 0 ? string.Format(CultureInfo.InvariantCulture, " FETCH FIRST {0} ROWS ONLY", topCount) : string.Empty;
            }
        }
    }
}
