using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BlobTransfer.ChunkStore
{
	/// <summary>
	/// A store of chunks keyed by the Base64 SHA-256 of their content (44 characters), with
	/// external keys bound to the root chunk of a blob and reference counts on the chunks.
	/// </summary>
	public abstract class ChunkStore : IAsyncDisposable
	{
		protected CancellationToken cancellationToken_;

		/// <summary>
		/// The categories of top keys, under the names the stores and their callers use.
		/// </summary>
		public enum TopKeyCategory
		{
			NotAssigned = 0,
			/// <summary>Delete time has passed; listing them also removes them.</summary>
			TKC_Outdated = 1,
			MARKED_FOR_DELETE = TKC_Outdated,
			externalOutdated = TKC_Outdated,
			TKC_All = 2,
			NON_FILTERED = TKC_All,
			/// <summary>Has a delete time.</summary>
			TKC_DeleteMarked = 3,
			ALL_INVALID = TKC_DeleteMarked,
			/// <summary>Has no delete time.</summary>
			TKC_Active = 4,
			SUCCESS = TKC_Active,
			VALID = TKC_Active
		}

		/// <summary>
		/// An external key and what it is bound to; blobLevel stays -1 when the key is unknown.
		/// </summary>
		public class TopKeyInfo
		{
			public byte[] externalKey = Array.Empty<byte>();
			public string blobKey = "";
			public int blobLevel = -1;
			public long length;
			public string userProperty = "";
			public string createTime = "";
			public string lastAccessTime = "";
			public string deleteTime = "";
		}

		/// <summary>
		/// A write-only stream that hashes and counts what a blob fetch writes into it.
		/// </summary>
		public class InternalBlobInfo : Stream
		{
			public IncrementalHash incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			public long length;

			public override void Write(byte[] buffer, int offset, int count)
			{
				incrementalHash.AppendData(buffer, offset, count);
				length += count;
			}

			public override bool CanRead => false;
			public override bool CanSeek => false;
			public override bool CanWrite => true;
			public override long Length => length;
			public override long Position { get => length; set => throw new NotSupportedException(); }
			public override void Flush() { }
			public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
		}

		public static string ComputeHashStr(byte[] blob)
		{
			return Convert.ToBase64String(SHA256.HashData(blob));
		}

		public static string ComputeHashStr(byte[] blob, SHA256 sha256)
		{
			return Convert.ToBase64String(sha256.ComputeHash(blob));
		}

		/// <summary>
		/// The key a chunk is stored under: the hash of its hash, salted with iv.
		/// </summary>
		public static string MakeHashOfHash(string hash, string iv = "")
		{
			return ComputeHashStr(Encoding.UTF8.GetBytes(iv + hash));
		}

		/// <summary>
		/// Chunks are stored as they are.
		/// </summary>
		public byte[] EncodeBlob(byte[] blob)
		{
			return blob;
		}

		public byte[]? DecodeBlob(byte[] blob)
		{
			return blob;
		}

		/// <summary>
		/// Writes the chunks to targetStream in list order, 500 at a time; false when one is
		/// missing. A null stream only checks that all of them are there.
		/// </summary>
		public virtual async Task<bool> FetchBlobsAsync(List<string> blobHashes, Stream? targetStream)
		{
			for (int start = 0; start < blobHashes.Count; start += 500)
			{
				var part = blobHashes.GetRange(start, Math.Min(500, blobHashes.Count - start));
				var blobs = await FetchBlobsAsync(part);
				if (blobs == null)
					return false;
				foreach (var hash in part)
				{
					if (!blobs.TryGetValue(hash, out var blob) || blob == null)
						return false;
					if (targetStream != null)
						await targetStream.WriteAsync(blob, cancellationToken_);
				}
			}
			return true;
		}

		public abstract bool Ready();
		public abstract void SetLogContext(Dictionary<string, object> logContext);
		public abstract bool FlushSync();
		public abstract Task<bool> FlushAsync();
		public abstract Task<(bool OK, bool Stored)> StoreBlobAsync(byte[] blob, string knownHash);
		public abstract Task<(bool OK, bool Stored, string Hash)> StoreBlobAsync(byte[] blob);
		public abstract Task<Dictionary<string, bool>?> StoreMultiBlob(Dictionary<string, byte[]> blobsWithHash);
		public abstract Task<byte[]?> FetchBlobAsync(string blobHash);
		public abstract Task<Dictionary<string, byte[]>?> FetchBlobsAsync(List<string> blobHashes);
		/// <summary>The summed size, or -1 when a chunk is missing.</summary>
		public abstract Task<long> FetchBlobSize(string[] blobHashes);
		public abstract Task<long> FetchBlobSize(string blobHash);
		public abstract Task<Dictionary<string, long>> FetchBlobSizes(string[] blobHashes);
		public abstract Task<bool> Exist(string blobHash);
		public abstract Task<bool> BindExternalKey(byte[] externalKey, string hash, int level, long length, string userProperty);
		public abstract Task UpdateLastAccessTime(byte[] externalKey);
		public abstract Task<bool> MarkExternalKeyDeleted(byte[] externalKey, double delayDays = 0);
		public abstract Task<TopKeyInfo> GetTopKeyInfo(byte[] externalKey);
		public abstract Task<Dictionary<byte[], TopKeyInfo>> GetTopKeys(TopKeyCategory categoryToList, int maxNum = -1, int skip = -1);
		public abstract Task ChangeRefCount(HashSet<string>? chunks, bool decrement);
		public abstract Task UnBindExternalKey(byte[] externalKey);
		public abstract Task<Dictionary<string, byte[]>?> ListChunks(int maxNumChunks, int skip);
		public abstract Task<List<string>?> PutChunk_Update_From_Grpc_Version(List<byte[]> chunks);
		public abstract string GetLastError();
		public abstract ValueTask DisposeAsync();
	}
}
