/*
 * Describes a stored blob's SQLite row: its key, its container path and offset, and its stored and
 * plain lengths. CreateTable writes the table schema by hand. AlterTable upgrades an existing
 * database file at most once per process. It first rebuilds the table without LastRequested when
 * that column exists, then adds RefCount when it is absent. Every helper opens its own connection
 * from the file name.
 */
using System;
using System.ComponentModel;
using SQLite;
using Garrato.CsUtils.Logging;

namespace LiteBlobStore.Impl
{
	public class Blob
	{
		[PrimaryKey]
		public string Key { get; set; }
		[NotNull]
		public string PartialPathToContainer { get; set; }
		[NotNull]
		public long Offset { get; set; }
		[NotNull]
		public long StoreLength { get; set; }  // Blob can get smaller with compression. 
		public long PlainLength { get; set; }  // Used if >= 0 && != StoreLength. 

		[DefaultValue(0)]
		public int DeleteCandidate { get; set; }

		public static void CreateTable(SQLiteConnection db)
		{
			var alog = new ALog("Blob");
			string stmt = @"CREATE TABLE IF NOT EXISTS Blob (" +
							"Key text PRIMARY KEY, " +
							"PartialPathToContainer text NOT NULL, " +
							"Offset integer NOT NULL, " +
							"StoreLength integer NOT NULL, " +
							"PlainLength integer, " +
							"RefCount NOT NULL DEFAULT 1)";
			db.Execute(stmt);
		}

		static bool altered_ = false;
		public static void AlterTable(string dbFName)
		{
			if (altered_)
				return;
			// The flag is set before any work, so a failed upgrade is not retried until the
			// process restarts.
			altered_ = true;	// Perform only one attempt after start of Jam

			var alog = new ALog(nameof(Blob));
			alog.LogDebug($"AlterTable: {dbFName}");

			// Order matters: the rebuilt table has no RefCount column, so the following check adds
			// it back with default -1.
			var hasDeprecatedColumn = ColumnExist(dbFName, nameof(Blob), "LastRequested");
			if (hasDeprecatedColumn)
			{
				alog.LogInformation($"{"LastRequested"} COLUMN exist in TABLE {nameof(Blob)}. Must Migrate table.");
				MigrateBlobTable(dbFName, alog);
			}
			if (!ColumnExist(dbFName, nameof(Blob), "RefCount"))
				AddRefCount(dbFName, alog);
		}

        private static void AddRefCount(string dbFName, ALog alog)
        {
            // With new SqlLite API, AND backward compatible in DB structure.

            SQLiteConnection conn = null;
            // SQLite accepts NOT NULL here only because a non-null default fills existing rows.
            string stmt = $"ALTER TABLE Blob ADD COLUMN RefCount integer NOT NULL DEFAULT -1";
            try
            {
                conn = new SQLiteConnection(dbFName, true);
                conn.Execute(stmt);
            }
            catch (Exception x)
            {
                // Failure is logged at debug level only; the connection is still closed below.
                alog.LogDebug($"SQL error in {nameof(AddRefCount)}: ({x.Message}). Stmt: {stmt}.");
            }
            if (conn != null)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Returns false on any exception or missing table, so a failed check looks like an absent
        /// column.
        /// </summary>
        private static bool ColumnExist(string dbFName, string tableName, string columnName)
		{
			SQLiteConnection conn = null;
			try
			{
				using (conn = new SQLiteConnection(dbFName, true))
				{
					var names = conn.GetTableInfo(tableName);
					if (names == null)
						return false;
					foreach (var name in names)
					{
						if (name.Name == columnName)
							return true;
					}
					return false;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

		/*
		 *  Migrate BlobTable: 
		 *		Drop LastRequested, 
		 */
		private static void MigrateBlobTable(string dbFName, ALog alog)
		{
			SQLiteConnection conn = null;
			try
			{
				using (conn = new SQLiteConnection(dbFName, true))
				{
					// Clears a backup left by an earlier migration so the CREATE TABLE AS below
					// can succeed.
					conn.Execute("DROP TABLE IF EXISTS BlobBackupOnMigrate");
					// Only these five columns survive the copy, so any other column, including
					// RefCount, is dropped.
					string copyStmt = "CREATE TABLE BlobBackupOnMigrate AS SELECT Key, PartialPathToContainer, Offset, StoreLength, PlainLength FROM Blob";
					conn.Execute(copyStmt);
					conn.Execute($"DROP TABLE IF EXISTS {nameof(Blob)}");
					// The rebuilt table keeps the key and NOT NULL constraints of CreateTable.
					string recreateStmt = "CREATE TABLE Blob (Key text PRIMARY KEY, PartialPathToContainer text NOT NULL, " +
											"Offset integer NOT NULL, StoreLength integer NOT NULL, PlainLength integer)";
					conn.Execute(recreateStmt);
					// SELECT * relies on the backup's columns matching the new table's order,
					// which both statements fix as the same five.
					conn.Execute("INSERT INTO Blob SELECT * FROM BlobBackupOnMigrate");
					conn.Commit();
					alog.LogInformation($"{nameof(MigrateBlobTable)} done. Leave backup table: BlobBackupOnMigrate.");
				}
			}
			catch (Exception x)
			{
				// Errors are logged and not rethrown, so AlterTable goes on to the RefCount check.
				alog.LogError($"SQL error in {nameof(MigrateBlobTable)}: ({x.Message}). .");
			}
		}
	}
}
