/*
 * Checks the SQL text that SelectCommand builds for the SQL Server, LIMIT and Oracle dialects. It
 * also covers COUNT queries and rejecting TOP together with OFFSET/FETCH. The columns come from
 * the base command's parameters and their SourceColumn, and the table name comes from the
 * adapter's table mapping.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using ElteLix.Library;
using Xunit;

namespace ElteLix.Library.Tests
{
    public class SelectCommandTests
    {
        private class ParameterFactory : IDbParameterFactory
        {
            public DbParameter CloneParameter(DbParameter source)
            {
                // The clone comes from SqlParameter's ICloneable implementation, so each clone
                // keeps the type and source column.
                return (DbParameter)((ICloneable)source).Clone();
            }
        }

        private static SelectCommand CreateCommand(SqlSyntaxOptions options)
        {
            var adapter = new SqlDataAdapter(new SqlCommand());
            // Mapping "Table" to "Jobs" gives the name used after FROM.
            adapter.TableMappings.Add("Table", "Jobs");
            var baseCommand = new SqlCommand();
            baseCommand.Parameters.Add(new SqlParameter("@Name", SqlDbType.NVarChar) { SourceColumn = "Name" });
            baseCommand.Parameters.Add(new SqlParameter("@Pages", SqlDbType.Int) { SourceColumn = "Pages" });
            return new SelectCommand(new ParameterFactory(), adapter, baseCommand, options);
        }

        /// <summary>
        /// For each dialect the expected text differs only in the identifier quoting, the parameter
        /// prefix and the placement of the row limit: TOP, LIMIT or FETCH FIRST. The doubled spaces
        /// around conditions are part of the exact text.
        /// </summary>
        [Theory]
        [InlineData(SqlSyntaxOptions.None, "SELECT TOP 5 [Name] FROM Jobs WHERE  (([Pages] > @Pages1))  AND  (([Name] IS NULL))  ORDER BY [Pages] DESC")]
        [InlineData(SqlSyntaxOptions.TopAsLimit, "SELECT \"Name\" FROM Jobs WHERE  ((\"Pages\" > @Pages1))  AND  ((\"Name\" IS NULL))  ORDER BY \"Pages\" DESC LIMIT 5")]
        [InlineData(SqlSyntaxOptions.Oracle, "SELECT \"Name\" FROM Jobs WHERE  ((\"Pages\" > :Pages1))  AND  ((\"Name\" IS NULL))  ORDER BY \"Pages\" DESC FETCH FIRST 5 ROWS ONLY")]
        public void BuildWritesTheDialectsSelect(SqlSyntaxOptions options, string expected)
        {
            var command = CreateCommand(options);
            command.Select("Name");
            // A comparison adds the parameter @Pages1, numbered after its source parameter, and
            // its value is checked below.
            command.GetColumn("Pages").Where(SelectColumn.WhereType.GreaterThan, 10);
            // "name" in lower case still finds the Name column. A DBNull value becomes IS NULL and
            // adds no parameter.
            command.GetColumn("name").Where(DBNull.Value);
            command.GetColumn("Pages").OrderBy(SelectCommand.OrderByDirection.Descending);
            command.Top(5);

            command.Build();

            Assert.Equal(expected, command.Command.CommandText);
            Assert.Equal(10, command.Command.Parameters["@Pages1"].Value);
        }

        [Fact]
        public void CountWithPagingAndTheTopFetchConflict()
        {
            var command = CreateCommand(SqlSyntaxOptions.None);
            command.OffsetFetch(20, 10);
            // Count with Distinct and no selected columns counts the distinct combinations of all
            // columns. Offset 20 and fetch 10 are appended after FROM.
            command.Build(SelectCommand.Options.Count | SelectCommand.Options.Distinct);
            Assert.Equal("SELECT COUNT(DISTINCT [Name], [Pages]) FROM Jobs OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY", command.Command.CommandText);

            command.Top(1);
            // TOP together with OFFSET/FETCH cannot be expressed, so Build throws.
            Assert.Throws<InvalidOperationException>(() => command.Build());
        }

        [Fact]
        public void CountWithNoSelectedColumnsCountsRows()
        {
            var command = CreateCommand(SqlSyntaxOptions.None);
            command.Build(SelectCommand.Options.Count);
            // Without Distinct, a count with no selected columns becomes COUNT(*).
            Assert.Equal("SELECT COUNT(*) FROM Jobs", command.Command.CommandText);
        }
    }
}
