/*
 * Maps a chunk-store contract onto one BlobStoreAccess instance, which the constructor builds and
 * every later call uses. Single-item calls wrap their argument in a one-entry list, array or map,
 * call the matching batch method, then pick their own key from the result. A null, empty or
 * keyless result counts as failure: null for fetches and (false, false) for stores. When the
 * caller gives no hash, ChunkStore.ComputeHashStr derives one from the content.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Common;
using System.Security.Cryptography;

using LiteBlobStore.Impl;
using LiteBlobStore.Impl.Messages;


namespace BlobTransfer.ChunkStore
{
	/// <summary>
	/// Lite implementation of ChunkStore
	/// </summary>
	  
	public class LiteChunkStore : ChunkStore
	{
		/// <summary>
		/// ct is only kept in the field; the config passed to BlobStoreAccess carries its own new
		/// default token instead.
		/// </summary>
		public LiteChunkStore(string blobStorageLocation, CancellationToken ct)
		{
			var configRequest = new ConfigRequest
			{
				blobStorageLocation = blobStorageLocation,
				DecodeBlob = DecodeBlob,
				EncodeBlob = EncodeBlob,
				MakeHashOfHash = MakeHashOfHash,
				cancelSingleton = new CancellationToken(),
			};

			cancellationToken_ = ct;
			// Runs before BlobStoreAccess is constructed, so the storage location is prepared
			// before the store opens it.
			Dir.DirCreateOrThrow(configRequest.blobStorageLocation);
			dbAccess_ = new BlobStoreAccess(configRequest);
		}

		private BlobStoreAccess dbAccess_;

		public override bool Ready()
		{
			return true;
		}

		public override void SetLogContext(Dictionary<string, object> logContext)
		{
			dbAccess_.SetLogContext(logContext);
		}

		public override bool FlushSync()
		{
			// Blocks the calling thread until the async flush finishes and passes its result
			// through.
			var result = dbAccess_.FlushAsync().GetAwaiter().GetResult();
			return result;
		}

		public override async Task<bool> FlushAsync()
		{
			bool result = await dbAccess_.FlushAsync();
			return result;
		}

		/// <summary>
		/// Returns (stored, storedNow): (false, false) when the map is null, empty or lacks
		/// knownHash, otherwise true plus the map's value for that hash.
		/// </summary>
		public override async Task<(bool, bool)> StoreBlobAsync(byte[] blob, string knownHash)
		{
			var blobMap = new Dictionary<string, byte[]>(1);
			// The key is taken as given; nothing here checks it against the blob's content.
			blobMap[knownHash] = blob;
			var storedStatusMap = await StoreMultiBlob(blobMap);
			if (storedStatusMap == null || storedStatusMap.Count == 0)
				return (false, false);
			if (!storedStatusMap.TryGetValue(knownHash, out var wasStoredNow))
				return (false, false);
			return (true, wasStoredNow);
		}

		public override async Task<Dictionary<string, bool>> StoreMultiBlob(Dictionary<string, byte[]> blobsWithHash)
		{
			// The batch path used by PutChunk_Update_From_Grpc_Version passes -1, -1 here instead.
			var result = await dbAccess_.StoreMultiBlob(blobsWithHash, 1, 1000001);
			return result;
		}

		public override async Task<(bool, bool, string)> StoreBlobAsync(byte[] blob)
		{
			// The content hash becomes the key and is returned so the caller can fetch the blob
			// later.
			var blobHash = ChunkStore.ComputeHashStr(blob);
			var (stored, storedNow) = await StoreBlobAsync(blob, blobHash);
			return (stored, storedNow, blobHash);
		}

		public override async Task<byte[]> FetchBlobAsync(string blobHash)
		{
			var blobHashes = new List<string>(1);
			blobHashes.Add(blobHash);
			var blobMap = await FetchBlobsAsync(blobHashes);
			// A missing hash gives null, the same as an empty or null result map.
			if (blobMap == null || blobMap.Count == 0)
				return null;
			if (!blobMap.TryGetValue(blobHash, out var blob))
				return null;
			return blob;
		}

		public override async Task<Dictionary<string, byte[]>> FetchBlobsAsync(List<string> blobHashes)
		{
			var retval = await dbAccess_.FetchBlobsAsync(blobHashes);
			return retval;
		}

		// -1 if not Exist
		public override async Task<long> FetchBlobSize(string[] blobHashes)
		{
			var retval = await dbAccess_.FetchBlobSize(blobHashes);
			return retval;
		}

		public override async Task<long> FetchBlobSize(string blobHash)
		{
			// Goes through the array overload, so the single size follows its -1-when-absent rule.
			var retval = await FetchBlobSize(new string[] { blobHash });
			return retval;
		}

		// -1 if not Exist
		public override async Task<Dictionary<string, long>> FetchBlobSizes(string[] blobHashes)
		{
			var retval = await dbAccess_.FetchBlobSizes(blobHashes);
			return retval;
		}

		public override async Task<bool> Exist(string blobHash)
		{
			var length = await FetchBlobSize(blobHash);
			// Any non-negative size means present, so a zero-length blob (size 0) still exists.
			return length >= 0;
		}

		public override async Task<bool> BindExternalKey(byte[] externalKey, string hash, int level, long length, string userProperty)
		{
			bool retVal = false;
			bool result = await dbAccess_.BindExternalKey(externalKey, hash, level, length, userProperty);
			retVal = result;
			return retVal;
		}

		public override async Task UpdateLastAccessTime(byte[] externalKey)
		{
			await dbAccess_.UpdateLastAccessTime(externalKey);
		}

		public override async Task<bool> MarkExternalKeyDeleted(byte[] externalKey, double delayDays = 0)
		{
			bool retVal = false;
			bool result = await dbAccess_.MarkExternalKeyDeleted(externalKey, delayDays);
			retVal = result;
			return retVal;
		}

		public override async Task<TopKeyInfo> GetTopKeyInfo(byte[] externalKey)
		{
			var retVal = await dbAccess_.GetTopKeyInfo(externalKey);
			return retVal;
		}

		/// <summary>
		/// Defaults of -1 for maxNum and skip are passed through unchanged.
		/// </summary>
		public override async Task<Dictionary<byte[], TopKeyInfo>> GetTopKeys(ChunkStore.TopKeyCategory categoryToList, int maxNum = -1, int skip = -1)
		{
			var retVal = await dbAccess_.GetTopKeys(categoryToList, maxNum, skip);
			return retVal;
		}

		public override async Task ChangeRefCount(HashSet<string> chunks, bool decrement)
		{
			await dbAccess_.ChangeRefCount(chunks, decrement);
		}

		public override async Task UnBindExternalKey(byte[] externalKey)
		{
			await dbAccess_.UnBindExternalKey(externalKey);
		}

		public override async Task<Dictionary<string, byte[]>> ListChunks(int maxNumChunks, int skip)
		{
			var retVal = await dbAccess_.ListChunksAsync(maxNumChunks, skip);
			return retVal;
		}

		public override async Task<List<string>> PutChunk_Update_From_Grpc_Version(List<byte[]> chunks)
		{
			var retVal = new List<string>(chunks.Count);
			// Example: chunks [A, B, A] give retVal [hA, hB, hA] but only two map entries, since
			// the repeated hA overwrites the same key.
			var storeChunks = new Dictionary<string, byte[]>(chunks.Count);
			// Identical chunks hash to the same key and are stored once.
			foreach (var chunk in chunks)
			{
				var hash = ChunkStore.ComputeHashStr(chunk);
				storeChunks[hash] = chunk;
				retVal.Add(hash);
			}
			var storedStatusMap = await dbAccess_.StoreMultiBlob(storeChunks, -1, -1);
			// One hash per input chunk in input order, stored now or already present; "" for a
			// chunk that was not stored.
			for (int i = 0; i < retVal.Count; i++)
			{
				// Continuing the example, a map holding hA but not hB turns retVal into [hA, "",
				// hA]; a null map blanks every entry.
				if (storedStatusMap == null || !storedStatusMap.ContainsKey(retVal[i]))
					retVal[i] = "";
			}
			return retVal;
		}

		public override async ValueTask DisposeAsync()
		{
			// The flush result is discarded here.
			await dbAccess_.FlushAsync();
		}

		public override string GetLastError()
		{
			var retVal = dbAccess_.GetLastError();
			return retVal;
		}
	}
}
