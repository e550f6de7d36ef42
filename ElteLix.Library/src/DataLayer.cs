/*
 * Runs ADO.NET commands and data adapters against a DataSet, using a connection taken from an
 * IDataProvider. The static helpers open the command's own connection, set its timeout and execute
 * it; on failure they log the command type, text and timeout with Log.ReportError and rethrow.
 * Select fills the DataSet from a set of adapters with constraints suspended. Update writes added,
 * then modified, then deleted rows, optionally inside one transaction. Both instance paths share
 * CommandTimeout and the provider's connection, which each public instance method opens itself and
 * closes before returning.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace ElteLix.Library {
	public class DataLayer {		
		/// <summary>
		/// Leaves DataSet and DataProvider null, so both must be assigned before Select or Update;
		/// Connection dereferences the provider on every use.
		/// </summary>
		public DataLayer() : this(null, null) {}
		public DataLayer(DataSet dataSet, IDataProvider dataProvider) {
			this.dataSet = dataSet;
			this.dataProvider = dataProvider;
			selectCommands = new ArrayList();
			storedProcs = new ArrayList();
		}

		public static DbCommand CloneCommand(DbCommand command) {
			if (command == null) {
				throw new ArgumentNullException(nameof(command));
			}
			// The cast through ICloneable needs a provider command class that implements it;
			// otherwise an InvalidCastException is thrown.
			return (DbCommand)((ICloneable)command).Clone();
		}

		public static DbConnection CloneConnection(DbConnection connection) {
			if (connection == null) {
				throw new ArgumentNullException(nameof(connection));
			}
			return (DbConnection)((ICloneable)connection).Clone();
		}

		/// <summary>
		/// With newConnection true the method opens and closes command.Connection itself; pass
		/// false when the caller already holds that connection open.
		/// </summary>
		public static int ExecuteNonQuery(DbCommand command, bool newConnection = true) {
			return ExecuteNonQuery(command, command.CommandTimeout, newConnection);
		}

		public static int ExecuteNonQuery(DbCommand command, int commandTimeout, bool newConnection = true) {
			// Sanity check...
			if (command == null) {
				throw new ArgumentNullException(nameof(command));
			}
			
			// Do it...
			try {
				// Need to open the connection?
				if (newConnection) {
					command.Connection.Open();
				}
				// The timeout is set after opening, so if Open fails the logged timeout is still
				// the command's previous value.
				command.CommandTimeout = commandTimeout;
				return command.ExecuteNonQuery();
			}
			catch (Exception exc) {
				Log.ReportError("The {0} command '{1}' with timeout {2}s failed. {3}", command.CommandType, command.CommandText, command.CommandTimeout, exc.Message);
				throw;
			}
			finally {
				// Need to close the connection?
				if (newConnection) {
					command.Connection.Close();
				}
			}
		}

		public static DbDataReader ExecuteReader(DbCommand command) {
			return ExecuteReader(command, CommandBehavior.Default, command.CommandTimeout);
		}

		public static DbDataReader ExecuteReader(DbCommand command, int commandTimeout) {
			return ExecuteReader(command, CommandBehavior.Default, commandTimeout);
		}

		public static DbDataReader ExecuteReader(DbCommand command, CommandBehavior behavior) {
			return ExecuteReader(command, behavior, command.CommandTimeout);
		}

		public static DbDataReader ExecuteReader(DbCommand command, CommandBehavior behavior, int commandTimeout) {
			// Sanity check...
			if (command == null) {
				throw new ArgumentNullException(nameof(command));
			}
			
			// Do it...
			try {
				command.Connection.Open();
				// CloseConnection ties the connection's lifetime to the returned reader, so
				// closing the reader closes the connection opened here; the caller owns the
				// reader.
				behavior |= CommandBehavior.CloseConnection;
				command.CommandTimeout = commandTimeout;
				return command.ExecuteReader(behavior);
			}
			catch (Exception exc) {
				Log.ReportError("The {0} command '{1}' with timeout {2}s failed. {3}", command.CommandType, command.CommandText, command.CommandTimeout, exc.Message);
				// There is no finally here because a successful call must leave the connection
				// open for the reader; on failure no reader escapes, so it is closed now.
				command.Connection.Close();
				throw;
			}
		}

		public static Object ExecuteScalar(DbCommand command) {
			return ExecuteScalar(command, command.CommandTimeout);
		}

		public static Object ExecuteScalar(DbCommand command, int commandTimeout) {
			// Sanity check...
			if (command == null) {
				throw new ArgumentNullException(nameof(command));
			}
			
			// Do it...
			try {
				command.Connection.Open();
				command.CommandTimeout = commandTimeout;
				return command.ExecuteScalar();
			}
			catch (Exception exc) {
				Log.ReportError("The {0} command '{1}' with timeout {2}s failed. {3}", command.CommandType, command.CommandText, command.CommandTimeout, exc.Message);
				throw;
			}
			finally {
				command.Connection.Close();
			}
		}

		public SelectCommand GetSelectCommand(int index) {
			return (SelectCommand)(SelectCommands[index]);
		}

		public SelectCommand GetSelectCommand(string tableName) {
			foreach (SelectCommand selectCommand in SelectCommands) {
				if (selectCommand.TableName == tableName) {
					return selectCommand;
				}
			}
			// Matching uses string equality, so it is exact and case-sensitive; the unmatched name
			// becomes the exception's parameter name.
			throw new ArgumentOutOfRangeException(tableName);
		}

		public StoredProc GetStoredProc(int index) {
			return (StoredProc)(StoredProcs[index]);
		}

		public StoredProc GetStoredProc(string storedProcName) {
			foreach (StoredProc storedProc in StoredProcs) {
				if (storedProc.StoredProcName == storedProcName) {
					return storedProc;
				}
			}
			throw new ArgumentOutOfRangeException(storedProcName);
		}

		public int Select(DbDataAdapter dataAdapter, bool clearTables) {
			if (dataAdapter == null) {
				throw new ArgumentNullException(nameof(dataAdapter));
			}
			return Select(new DbDataAdapterCollection(new DbDataAdapter[] { dataAdapter }), clearTables);
		}

		public int Select(DbDataAdapter[] dataAdapters, bool clearTables) {
			return Select(new DbDataAdapterCollection(dataAdapters), clearTables);
		}

		public int Select(DbDataAdapterCollection dataAdapters, bool clearTables) {
			// Sanity check...
			int retVal = 0;
			if (dataAdapters == null) {
				throw new ArgumentNullException(nameof(dataAdapters));
			}
			// An empty set returns 0 without opening the connection or touching constraints.
			if (dataAdapters.Count == 0) {
				return retVal;
			}
			
			// Do it...
			bool enforceConstraints = DataSet.EnforceConstraints;
			try {
				Connection.Open();

				// Disable constraints so that referential integrity does not get violated...
				// Constraints stay off while parent and child tables load in any order; if a fill
				// throws they are restored in the finally block.
				DataSet.EnforceConstraints = false;

				foreach (DbDataAdapter dataAdapter in dataAdapters) {
					// Do we need to clear the tables first?
					if (clearTables) {
						// The table to clear comes from the adapter's first table mapping with any
						// schema prefix removed, so an adapter with no mappings throws here.
						string tableName = RemoveSchemaPrefix(dataAdapter.TableMappings[0].DataSetTable);
						DataSet.Tables[tableName].Clear();
					}

					// Execute the query...
					if (dataAdapter.SelectCommand != null) {
						// The instance CommandTimeout replaces whatever timeout the adapter's
						// select command already had.
						dataAdapter.SelectCommand.CommandTimeout = commandTimeout;
					}
					// Fill returns the number of rows added or refreshed, so the result is the
					// total across all adapters.
					retVal += dataAdapter.Fill(DataSet);
				}

				// Re-enable constraints...
				DataSet.EnforceConstraints = enforceConstraints;
			}
			finally {
				try {
					// Restores the caller's original setting on both paths; after success it has
					// already been restored, so this only matters when a fill threw.
					DataSet.EnforceConstraints = enforceConstraints;
				}
				catch (ConstraintException) {
					// Throws only after a failure, when partial data breaks them; the first error goes on.
				}
				finally {
					Connection.Close();
				}
			}
			return retVal;
		}

		/// <summary>
		/// Sends a single row with no transaction, and its commands use the fixed 30-second
		/// DefaultCommandTimeout rather than CommandTimeout.
		/// </summary>
		public int Update(DbDataAdapter dataAdapter, DataRow dataRow) {
			int retVal = 0;
			try {
				Connection.Open();
				retVal = Update(dataAdapter, dataRow, null);
			}
			finally {
				Connection.Close();
			}
			return retVal;
		}

		public int Update(DbDataAdapter dataAdapter, bool beginTransaction) {
			return Update(new DbDataAdapter[] {dataAdapter}, beginTransaction);
		}

		public int Update(DbDataAdapter[] dataAdapters, bool beginTransaction) {
			return Update(new DbDataAdapterCollection(dataAdapters), beginTransaction);
		}

		public int Update(DbDataAdapterCollection dataAdapters, bool beginTransaction) {
			// Sanity check...
			int retVal = 0;
			if (dataAdapters == null) {
				throw new ArgumentNullException(nameof(dataAdapters));
			}
			if (dataAdapters.Count == 0) {
				return retVal;
			}

			// Do it...
			var transaction = (DbTransaction)null;
			try {
				Connection.Open();

				// Open a transaction...
				if (beginTransaction) {
					// The same transaction is attached to every insert, update and delete command,
					// so all adapters' changes commit or roll back together.
					transaction = Connection.BeginTransaction();                    
				}

				// Execute the updates...
				retVal = Update(dataAdapters, transaction);

				// Commit the updates...
				if (transaction != null) {
					transaction.Commit();
				}
			}
			catch (Exception) {
				// Rollback the updates...
				if (transaction != null) {
					try {
						// A rollback failure is only logged, so the exception that caused the
						// rollback is the one rethrown below.
						transaction.Rollback();
					}
					catch (Exception exc) {
						Log.ReportException(exc);
					}
				}
				throw;
			}
			finally {
				Connection.Close();
			}
			return retVal;
		}

		/// <summary>
		/// In seconds; it starts at DefaultCommandTimeout and applies to Select and the batch
		/// Update, not to the static helpers.
		/// </summary>
		public virtual int CommandTimeout {
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		public DataSet DataSet {
			get { return dataSet; }
			set { dataSet = value; }
		}

		public IDataProvider DataProvider {
			get { return dataProvider; }
			set { dataProvider = value; }
		}

		public DbConnection Connection {
			// Not cached: every read asks the provider, and the instance methods rely on getting
			// the same connection each time they open, use and close it.
			get { return dataProvider.Connection; }
		}

		public ArrayList SelectCommands {
			get { return selectCommands; }
		}

		public ArrayList StoredProcs {
			get { return storedProcs; }
		}

		public virtual object SyncRoot {
			get { return this; }
		}
		
		static int Update(DbDataAdapter dataAdapter, DataRow dataRow, DbTransaction transaction) {
			if (dataAdapter.InsertCommand != null) {
				dataAdapter.InsertCommand.CommandTimeout = DefaultCommandTimeout;
				dataAdapter.InsertCommand.Transaction = transaction;
			}
			if (dataAdapter.UpdateCommand != null) {
				dataAdapter.UpdateCommand.CommandTimeout = DefaultCommandTimeout;
				dataAdapter.UpdateCommand.Transaction = transaction;
			}
			if (dataAdapter.DeleteCommand != null) {
				dataAdapter.DeleteCommand.CommandTimeout = DefaultCommandTimeout;
				dataAdapter.DeleteCommand.Transaction = transaction;
			}
			return dataAdapter.Update(new DataRow[] { dataRow });
		}

		/// <summary>
		/// Writes in three passes, each over every adapter: inserts in list order, then
		/// modifications, then deletions in reverse order. With adapters [Orders, OrderLines],
		/// Orders rows are inserted before OrderLines rows, and OrderLines rows are deleted before
		/// Orders rows, so list parent tables before their children.
		/// </summary>
		int Update(DbDataAdapterCollection dataAdapters, DbTransaction transaction) {
			var retVal = 0;

			// Add updates...
			foreach (DbDataAdapter dataAdapter in dataAdapters) {
				if (dataAdapter.InsertCommand != null) {
					dataAdapter.InsertCommand.CommandTimeout = commandTimeout;
					dataAdapter.InsertCommand.Transaction = transaction;
				}
				var tableName = RemoveSchemaPrefix(dataAdapter.TableMappings[0].DataSetTable);
				// An empty filter and sort with DataViewRowState.Added select every newly added
				// row in the table.
				var dataRows = DataSet.Tables[tableName].Select("", "", DataViewRowState.Added);
				retVal += dataAdapter.Update(dataRows);
			}

			// Apply modifications...
			foreach (DbDataAdapter dataAdapter in dataAdapters) {
				if (dataAdapter.UpdateCommand != null) {
					dataAdapter.UpdateCommand.CommandTimeout = commandTimeout;
					dataAdapter.UpdateCommand.Transaction = transaction;
				}
				var tableName = RemoveSchemaPrefix(dataAdapter.TableMappings[0].DataSetTable);
				var dataRows = DataSet.Tables[tableName].Select("", "", DataViewRowState.ModifiedCurrent);
				retVal += dataAdapter.Update(dataRows);
			}

			// Apply deletions, but we need these in the reverse order...
			for (var index = dataAdapters.Count - 1; index >= 0; index--) {
				// Indexing backwards makes the last adapter's deletions run first, the mirror of
				// the insert order.
				DbDataAdapter dataAdapter = dataAdapters[index];
				if (dataAdapter.DeleteCommand != null) {
					dataAdapter.DeleteCommand.CommandTimeout = commandTimeout;
					dataAdapter.DeleteCommand.Transaction = transaction;
				}
				var tableName = RemoveSchemaPrefix(dataAdapter.TableMappings[0].DataSetTable);
				// DataViewRowState.Deleted picks rows marked for deletion, which Update sends
				// through DeleteCommand.
				var dataRows = DataSet.Tables[tableName].Select("", "", DataViewRowState.Deleted);
				retVal += dataAdapter.Update(dataRows);
			}

			// Done...
			return retVal;
		}

		static string RemoveSchemaPrefix(string qualifiedName) {
			// Keeps only the part after the first dot: "dbo.Orders" becomes "Orders", "a.b.c"
			// becomes "b", and a name without a dot is returned unchanged.
			return qualifiedName.Contains(".") ? qualifiedName.Split(new char[] {'.'})[1] : qualifiedName;
		}

		/// <summary>
		/// In seconds; it is the starting value of CommandTimeout and the fixed timeout of the
		/// single-row Update.
		/// </summary>
		const int DefaultCommandTimeout = 30;
		ArrayList selectCommands;
		int commandTimeout = DefaultCommandTimeout;
		DataSet dataSet;
		IDataProvider dataProvider;
		ArrayList storedProcs;
	}
}
