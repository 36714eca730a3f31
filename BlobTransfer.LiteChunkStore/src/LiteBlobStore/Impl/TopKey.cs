using SQLite;

namespace LiteBlobStore.Impl
{
	/// <summary>
	/// An external key bound to the root chunk of a blob. Times are CompactTime text, so they
	/// compare in time order; DeleteTime is NULL until the key is marked deleted.
	/// </summary>
	public class TopKey
	{
		[PrimaryKey]
		public byte[] ExternalKey { get; set; } = null!;
		[NotNull]
		public string BlobKey { get; set; } = "";
		public int BlobLevel { get; set; }
		public long AssumedLength { get; set; }
		public string UserProperty { get; set; } = "";
		public string CreateTime { get; set; } = "";
		public string LastAccessTime { get; set; } = "";
		public string? DeleteTime { get; set; }

		public static void CreateTable(SQLiteConnection db)
		{
			string stmt = @"CREATE TABLE IF NOT EXISTS TopKey (" +
							"ExternalKey blob PRIMARY KEY, " +
							"BlobKey text NOT NULL, " +
							"BlobLevel integer NOT NULL, " +
							"AssumedLength integer, " +
							"UserProperty text, " +
							"CreateTime text, " +
							"LastAccessTime text, " +
							"DeleteTime text)";
			db.Execute(stmt);
		}

		/// <summary>
		/// The table has had one layout so far, so there is nothing to migrate.
		/// </summary>
		public static void AlterTable(string dbFName)
		{
		}
	}
}
