using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Text;

namespace ElteLix.Library
{
	/// <summary>
	/// this static class contains operations on datasets
	/// </summary>
	public sealed class DataSetOperations
	{
		#region ctor
		/// <summary>
		/// Only static members follow, so the private constructor keeps instances from being
		/// created.
		/// </summary>
		private DataSetOperations()
		{
		}
		#endregion

		#region public methods
		/// <summary>
		/// returns whether two datasets are equal
		/// </summary>
		/// <param name="setA">dataset A</param>
		/// <param name="setB">dataset B</param>
		/// <returns>boolean indicating whether datasets are equal or not</returns>
		public static bool Compare( DataSet setA, DataSet setB )
		{
			if( null == setA )
			{
				throw( new ArgumentNullException( "setA" ) );
			}
			if( null == setB )
			{
				throw( new ArgumentNullException( "setB" ) );
			}
			// Each pass only checks that every table and row of its first argument has a match in
			// its second, so both directions are run; a table present only in setB is caught by
			// the second pass.
			return( CompareDataSets( setA, setB ) && CompareDataSets( setB, setA ) );
		}

		/// <summary>
		/// returns whether the contents of a dataset in file A are equal to the
		/// contents of a dataset in file B
		/// </summary>
		/// <param name="filenameA">filename of dataset A</param>
		/// <param name="filenameB">filename of dataset B</param>
		/// <returns>boolean indicating whether datasets are equal or not</returns>
		public static bool Compare( string filenameA, string filenameB )
		{
			DataSet
				setA = new DataSet(),
				setB = new DataSet();
			// The invariant locale keeps both sets reading values the same way whatever the
			// machine culture is.
			setA.Locale = CultureInfo.InvariantCulture;
			setA.ReadXml( filenameA );
			setB.Locale = CultureInfo.InvariantCulture;
			setB.ReadXml( filenameB );

			return( Compare( setA, setB ) );
		}
		#endregion

		#region private methods
		/// <summary>
		/// performs partial dataset comparison function
		/// </summary>
		/// <param name="setA">dataset A</param>
		/// <param name="setB">dataset B</param>
		/// <returns>are these datasets considered equal or not</returns>
		private static bool CompareDataSets( DataSet setA, DataSet setB )
		{
			bool
				retValue = true;

			// iterate over all the tables in the dataset 'setA'
			foreach( DataTable tableA in setA.Tables )
			{
				// check to see whether 'setB' has the current table in the 'setA' dataset
				if( !setB.Tables.Contains( tableA.TableName ) )
				{
					retValue = false;
					break;
				}

				// find the current table in the 'setB' dataset
				DataTable
					tableB = setB.Tables[ tableA.TableName ];

				// Equal row counts must hold before the row search, since the search alone would
				// accept a tableB with extra rows.
				if( tableA.Rows.Count != tableB.Rows.Count )
				{
					retValue = false;
					break;
				}

				if( tableA.Columns.Count != tableB.Columns.Count )
				{
					retValue = false;
					break;
				}

				// check column names
				for( int index = 0; index < tableA.Columns.Count; index++ )
				{
					// Columns are compared by position, so the same names in a different order
					// count as a difference.
					if( tableA.Columns[ index ].ColumnName != tableB.Columns[ index ].ColumnName )
					{
						retValue = false;
						break;
					}
				}

				bool[]
					usedB = new bool[ tableB.Rows.Count ];
				// iterate over all rows in tableA and check their presence in tableB (by value)
				for( int rowAIndex = 0; rowAIndex < tableA.Rows.Count; rowAIndex++ )
				{
					bool
						foundMatch = false;

					// iterate over all rows in tableB to find a match for the current rowA
					for( int rowBIndex = 0; rowBIndex < tableB.Rows.Count; rowBIndex++ )
					{
						// Rows are matched by value anywhere in tableB, so row order is ignored;
						// each row of tableB is matched at most once, so repeated rows must occur
						// equally often in both tables.
						if( !usedB[ rowBIndex ] && CompareRows( tableA.Rows[ rowAIndex ], tableB.Rows[ rowBIndex ], tableA.Columns.Count ) )
						{
							foundMatch = true;
							usedB[ rowBIndex ] = true;
							break;
						}
					}

					if( !foundMatch )
					{
						retValue = false;
						break;
					}
				}
				// This break sends the column-name mismatch and the missing-row result out of the
				// table loop; the break inside the column loop only leaves that loop.
				if( !retValue )
				{
					break;
				}
			}

			return( retValue );
		}

		/// <summary>
		/// compares two rows
		/// </summary>
		/// <param name="rowA">A</param>
		/// <param name="rowB">B</param>
		/// <param name="columns">number of columns to check</param>
		/// <returns>whether the rows are equal or not</returns>
		private static bool CompareRows( DataRow rowA, DataRow rowB, int columns )
		{
			bool
				retValue = true;

			for( int index = 0; index < columns; index++ )
			{
				// check to see whether the values differ
				string
					currValueA = rowA[ index ].ToString(),
					currValueB = rowB[ index ].ToString();

				if( currValueA != currValueB )
				{
					retValue = false;
					break;
				}
			}
			return( retValue );
		}

		/// <summary>
		/// escapes a string into an SQL string
		/// </summary>
		/// <param name="raw">raw SQL-string</param>
		/// <returns>escaped SQL-string</returns>
		public static string EscapeString( string raw )
		{
			if( null == raw )
			{
				throw new ArgumentNullException( "raw" );
			}
			// Doubling each quote keeps the value a single literal, e.g. O'Neil becomes 'O''Neil'.
			return( "'" + raw.Replace( "'", "''" ) + "'" );
		}

		/// <summary>
		/// gets all the values for the specified column in the specified datatable
		/// </summary>
		/// <param name="table">table</param>
		/// <param name="columnName">name of column</param>
		/// <param name="targetList">target list of string - needs empty</param>
		public static void GetFieldValueList( DataTable table, string columnName, IList targetList )
		{
			if( null == table )
			{
				throw new ArgumentNullException( "table" );
			}
			if( null == targetList )
			{
				throw new ArgumentNullException( "targetList" );
			}
			foreach( DataRow row in table.Rows )
			{
				// Contains is checked against the list as it stands, so values already in the list
				// are not added again; DBNull and empty strings are skipped.
				if( !targetList.Contains( row[ columnName ].ToString() ) && ( DBNull.Value != row[ columnName ] ) )
				{
					if( ( !( row[ columnName ] is string ) ) || ( ( row[ columnName ] as string ).Length != 0 ) )
					{
						// A non-string value is added in its string form.
						targetList.Add( row[ columnName ].ToString() );
					}
				}
			}
		}


		/// <summary>
		/// gets sorted field values
		/// </summary>
		/// <param name="table">table</param>
		/// <param name="columnName">name of column</param>
		/// <param name="targetList">target list of string</param>
		public static void GetSortedFieldValueList( DataTable table, string columnName, IList targetList )
		{
			if( null == table )
			{
				throw new ArgumentNullException( "table" );
			}
			if( null == targetList )
			{
				throw new ArgumentNullException( "targetList" );
			}
			ArrayList
				tempList = new ArrayList();
			foreach( DataRow row in table.Rows )
			{
				// Duplicates are checked against both targetList and tempList, so a value repeated in
				// the table is added once here.
				if( !targetList.Contains( row[ columnName ].ToString() ) && !tempList.Contains( row[ columnName ].ToString() ) && ( DBNull.Value != row[ columnName ] ) )
				{
					if( ( !( row[ columnName ] is string ) ) || ( ( row[ columnName ] as string ).Length != 0 ) )
					{
						tempList.Add( row[ columnName ].ToString() );
					}
				}
			}
			// sort the list
			tempList.Sort();
			foreach( System.Object obj in tempList )
			{
				targetList.Add( obj );
			}
		}

		/// <summary>
		/// returns a sorted table column
		/// </summary>
		/// <param name="table">table</param>
		/// <param name="columnName">name of column</param>
		/// <param name="targetList">target list of string - requires initialized</param>
		public static void GetSortedTableColumn( DataTable table, string columnName, IList targetList )
		{
			if( null == table )
			{
				throw new ArgumentNullException( "table" );
			}
			if( null == targetList )
			{
				throw new ArgumentNullException( "targetList" );
			}

			// The list is cleared first, so earlier contents are replaced rather than extended.
			targetList.Clear();

			ArrayList
				tempList = new ArrayList();
			foreach( DataRow row in table.Rows )
			{
				// Every row is kept, duplicates included; a DBNull or non-string value makes the
				// cast throw.
				tempList.Add( (string) row[ columnName ] );
			}
			tempList.Sort();
			foreach( System.Object obj in tempList )
			{
				targetList.Add( obj );
			}
		}

		/// <summary>
		/// does the same as the table-based overload, but looks up the table by name in a dataset
		/// </summary>
		/// <param name="dataset">dataset holding the table</param>
		/// <param name="tableName">name of table</param>
		/// <param name="columnName">name of column</param>
		/// <param name="targetList">target list of string</param>
		public static void GetFieldValueList( DataSet dataset, string tableName, string columnName, IList targetList )
		{
			if( null == dataset )
			{
				throw new ArgumentNullException( "dataset" );
			}
			if( null == targetList )
			{
				throw new ArgumentNullException( "targetList" );
			}
			// A missing table adds nothing and raises no error.
			if( dataset.Tables.Contains( tableName ) )
			{
				DataTable
					table = dataset.Tables[ tableName ];
				foreach( DataRow row in table.Rows )
				{
					if( !targetList.Contains( row[ columnName ].ToString() ) && ( DBNull.Value != row[ columnName ] ) )
					{
						// we can't be sure whether it's actually a string because the colum itself was
						// NOT constrained to being of string type when the data was defined
						if( ( !( row[ columnName ] is string ) ) || ( ( row[ columnName ] as string ).Length != 0 ) )
						{
							targetList.Add( row[ columnName ].ToString() );
						}
					}
				}
			}
		}

		/// <summary>
		/// This function converts a wildcard expression into a suitable expression
		/// for DataTable.Select() - meaning that more complex operations can possibly be performed.
		/// The syntax '*' is used as the most common placeholder.
		/// </summary>
		/// <param name="source">source expression with wildcards</param>
		/// <param name="columnName">name of column on which to perform wildcard matching</param>
		/// <returns>filter expression</returns>
		public static string PrepareWildcardForDataTableSelect( string source, string columnName )
		{
			if( null == source )
			{
				throw new ArgumentNullException( "source" );
			}
			if( null == columnName )
			{
				throw new ArgumentNullException( "columnName" );
			}

			// trim the source expression for whitespace
			string
				sourceTmp = source.Trim();

			// Replace the '%' sign with a '[%]' in order to make
			// that is used in the like argument is correct

			sourceTmp = sourceTmp.Replace( "%", "[%]" );

			// collapse multiple '*' (the logic is as follows:
			//		set flag initially to false
			//		check the current char if '*':
			//			yes: 
			//				first, check the boolean flag to see if the last char was not '*'
			//					yes: set current char to '*'
			//				set boolean flag to True
			//			no:
			//				set current char to current char
			//				set boolean flag to False

			// try to replace '?' by '*'
			sourceTmp = sourceTmp.Replace( '?', '*' );

			bool
				appendedStar = false;

			StringBuilder
				preprocSource = new StringBuilder( sourceTmp.Length );

			for( int index = 0; index < sourceTmp.Length; index++ )
			{
				// A run of stars collapses to one, e.g. "a**b" becomes "a*b".
				if( '*' == sourceTmp[ index ] )
				{
					// we found a star, and also appended it
					if( !appendedStar )
					{
						preprocSource.Append( sourceTmp[ index ] );
					}
					appendedStar = true;
				}
				else
				{
					preprocSource.Append( sourceTmp[ index ] );
					appendedStar = false;
				}
			}

			StringBuilder
				retExpression = new StringBuilder();
			PrepareWildcardForDataTableSelectRecursive( retExpression, preprocSource.ToString(), columnName );
			
			return( retExpression.ToString() );
		}

		/// <summary>
		/// Recursive part of preceding function
		/// </summary>
		/// <param name="expression">expression being built</param>
		/// <param name="source">source expression with wildcards</param>
		/// <param name="columnName">name of column on which to perform wildcard matching</param>
		private static void PrepareWildcardForDataTableSelectRecursive( StringBuilder expression, string source, string columnName )
		{
			int
				indexOfStar = ( source.Length > 2 ) ? source.IndexOf( '*', 1, ( source.Length - 2 ) ) : -1;
			if( -1 == indexOfStar )
			{
				// not found, process this entity directly
				if( expression.Length > 0 )
				{
					expression.Append( " AND " );
				}
				expression.Append( "(" + columnName + " like " + EscapeString( source ) + ")" );
				return;
			}
			else
			{
				// recursive call to process first part of expression
				PrepareWildcardForDataTableSelectRecursive( expression, source.Substring( 0, indexOfStar + 1 ), columnName );

				// other call to process second part
				PrepareWildcardForDataTableSelectRecursive( expression, source.Substring( indexOfStar ), columnName );
			}
		}


		/// <summary>
		/// this method converts the '*' and '?' wildcards to '%' and '_' wildcards
		/// respectively, which can be used as arguments for functions like
		/// SqlCommandBuilder.GetInsertCommand()
		/// </summary>
		/// <param name="source">source expression with wildcards</param>
		/// <returns>converted expression</returns>
		public static string ReplaceWildcards( string source )
		{
			return( ReplaceWildcards( source, false ) );
		}
		
		/// <summary>
		/// this method converts the '*' and '?' wildcards to '%' and '_' wildcards
		/// respectively, and only escapes the '%' and '_' if necessery, depending on
		/// the escapeOnly parameter.
		/// </summary>
		/// <param name="source">source expression with wildcards</param>
		/// <param name="escapeOnly">whether to only escape '%' and '_'</param>
		/// <returns>converted expression</returns>
		public static string ReplaceWildcards( string source, bool escapeOnly )
		{
			if( null == source )
			{
				throw new ArgumentNullException( "source" );
			}

			// trim the source expression for whitespace
			string
				sourceTmp = source.Trim();

			// Replace the '%' sign with a '|%' in order to make that is used in the like argument is correct
			sourceTmp = sourceTmp.Replace( "%", "|%" );
			// replace the '_' wildcard with an escaped version
			sourceTmp = sourceTmp.Replace( "_", "|_" );

			if( !escapeOnly )
			{
				// try to replace '*' by '%'
				sourceTmp = sourceTmp.Replace( "*", "%" );
				// try to replace '?' by '_'
				sourceTmp = sourceTmp.Replace( "?", "_" );
			}

			return( sourceTmp );
		}

		/// <summary>
		/// TableContains() returns whether the specified table contains a row with the specified
		/// value as it's value.  This is a special kind of "Contains()" function, in which can be
		/// searched for "table level equality" (using an additional paramater 'column')
		/// </summary>
		/// <param name="table">the table to search in</param>
		/// <param name="column">the column to search for 'val'</param>
		/// <param name="val">the value</param>
		/// <returns>whether a matching row was found</returns>
		public static bool TableContains( DataTable table, string column, Object val )
		{
			if( null == table )
			{
				throw new ArgumentNullException( "table" );
			}
			foreach( DataRow r in table.Rows )
			{
				// A DBNull cell is an object, so this does not throw; values are compared with
				// Equals, so the type of val must match the column type.
				if( r[ column ].Equals( val ) )
				{
					return( true );
				}
			}
			return( false );
		}
		#endregion
	}
}
