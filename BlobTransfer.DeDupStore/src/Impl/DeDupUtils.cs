using Garrato.CsUtils.Logging;

namespace BlobTransfer.DeDupStore.Impl
{
	/// <summary>
	/// Walks the chunk tree of a blob. A chunk above level 0 holds part of the concatenated 44
	/// character hashes of the level below, so the children of a list of chunks are read by
	/// concatenating all of them before splitting.
	/// </summary>
	public class DeDupUtils
	{
		public const int HashLength = 44;

		private readonly BlobTransfer.ChunkStore.ChunkStore? chunkStore_;
		private readonly ALog alog_ = new("DeDupUtils");

		public DeDupUtils(BlobTransfer.ChunkStore.ChunkStore? chunkStore)
		{
			chunkStore_ = chunkStore;
		}

		/// <summary>
		/// The chunk store a Config names; null for a memory store or a store that fails to open.
		/// </summary>
		public static async Task<BlobTransfer.ChunkStore.ChunkStore?> GetChunkStoreFromConfig(Config config)
		{
			switch (config.store)
			{
				case Config.LiteChunkStore lite:
					return new BlobTransfer.ChunkStore.LiteChunkStore(lite.location, config.cancellationToken);
				case Config.MongoChunkStore mongo:
					return await BlobTransfer.ChunkStore.MongoChunkStore.Create(mongo.connectionString, mongo.db, config.cancellationToken);
			}
			return null;
		}

		/// <summary>
		/// The children of the chunks, in order; null when a chunk is missing.
		/// </summary>
		public async Task<List<string>?> GetChildHashes(List<string> parentList)
		{
			using var concatenated = new MemoryStream();
			if (!await chunkStore_!.FetchBlobsAsync(parentList, concatenated))
			{
				alog_.LogWarning("GetChildHashes: missing chunk among {0} parents.", parentList.Count);
				return null;
			}
			var text = System.Text.Encoding.ASCII.GetString(concatenated.GetBuffer(), 0, (int)concatenated.Length);
			var retVal = new List<string>(text.Length / HashLength);
			for (int pos = 0; pos + HashLength <= text.Length; pos += HashLength)
				retVal.Add(text.Substring(pos, HashLength));
			return retVal;
		}

		/// <summary>
		/// The children with their sizes, -1 for a child that is missing.
		/// </summary>
		public async Task<List<KeyValuePair<string, int>>?> GetNextLevelHashList(List<string> parentList)
		{
			var children = await GetChildHashes(parentList);
			if (children == null)
				return null;
			var sizes = await chunkStore_!.FetchBlobSizes(children.Distinct().ToArray());
			return children.Select(hash => new KeyValuePair<string, int>(hash, sizes != null && sizes.TryGetValue(hash, out var size) ? (int)size : -1)).ToList();
		}

		public async Task<List<KeyValuePair<string, int>>?> GetNextLevelHashList(List<KeyValuePair<string, int>> parentList)
		{
			return await GetNextLevelHashList(parentList.Select(kv => kv.Key).ToList());
		}

		public async Task<HashSet<KeyValuePair<string, int>>> GetNextLevelHashSet(List<string> parentList)
		{
			var list = await GetNextLevelHashList(parentList);
			return list == null ? new HashSet<KeyValuePair<string, int>>() : new HashSet<KeyValuePair<string, int>>(list);
		}

		/// <summary>
		/// Walks from level down to level 0: the level 0 hashes in blob order, and how many hashes
		/// were found on all levels walked.
		/// </summary>
		public async Task<(bool, List<string>?, int)> GetLevel0List(int level, List<string> topList)
		{
			var current = topList;
			int numFound = topList.Count;
			for (; level > 0; --level)
			{
				var next = await GetChildHashes(current);
				if (next == null)
					return (false, null, numFound);
				numFound += next.Count;
				current = next;
			}
			return (true, current, numFound);
		}

		/// <summary>
		/// Changes the reference count of every chunk of the trees, level by level from the top.
		/// The children are read before their parents' counts change, since a count of 0 lets the
		/// store remove a chunk.
		/// </summary>
		public async Task ChangeRefCountInChunks(int level, List<string> hashes, bool decrement)
		{
			var current = hashes;
			while (current != null && level >= 0)
			{
				var next = level > 0 ? await GetChildHashes(current) : null;
				await chunkStore_!.ChangeRefCount(new HashSet<string>(current), decrement);
				current = next;
				--level;
			}
		}
	}
}
