using System;
using System.Collections.Generic;
using System.Threading;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using BlobTransfer.ChunkStore;

namespace LiteBlobStore.Impl.Messages
{
    /// <summary>
    /// Base of everything BlobStoreAccess sends to the DbInterfaceActor.
    /// </summary>
    public class Request : Message
    {
    }

    public class Response : Message
    {
        public bool ok;
        public string errMsg = "";
    }

    /// <summary>
    /// The first request: where the store lives and how chunks are encoded and keyed.
    /// </summary>
    public class ConfigRequest : Request
    {
        public string blobStorageLocation = "";
        public Func<byte[], byte[]?> DecodeBlob = null!;
        public Func<byte[], byte[]> EncodeBlob = null!;
        public Func<string, string, string> MakeHashOfHash = null!;
        public CancellationToken cancelSingleton;
    }

    public class FlushRequest : Request
    {
    }

    public class StoreMultiBlobRequest : Request
    {
        public Dictionary<string, byte[]> blobsWithHash = new();
        public int refCountForNewEntries;
        public int refCountForExistingUnset;
    }

    /// <summary>
    /// storedHashes: false for a chunk written now, true for one that was already there.
    /// </summary>
    public class StoreMultiBlobResponse : Response
    {
        public Dictionary<string, bool> storedHashes = new();
    }

    /// <summary>
    /// Null blobHashes lists the stored chunks instead, maxNumChunks from skip.
    /// </summary>
    public class FetchBlobRequest : Request
    {
        public List<string>? blobHashes;
        public int maxNumChunks;
        public int skip;
        public CancellationToken ct;
    }

    public class FetchBlobResponse : Response
    {
        public Dictionary<string, byte[]?> blobs = new();
    }

    public class BlobSizeRequest : Request
    {
        public List<string> blobHashes = new();
    }

    public class BlobSizeResponse : Response
    {
        public long size;
    }

    public class SizeMapRequest : Request
    {
        public List<string> blobHashes = new();
    }

    public class SizeMapResponse : Response
    {
        public Dictionary<string, long> blobSizes = new();
    }

    /// <summary>
    /// An empty hash or a negative level removes the binding.
    /// </summary>
    public class BindExternalKeyRequest : Request
    {
        public byte[] externalKey = Array.Empty<byte>();
        public string hash = "";
        public int level;
        public long length;
        public string userProperty = "";
    }

    public class UpdateLastAccessTimeRequest : Request
    {
        public byte[] externalKey = Array.Empty<byte>();
    }

    public class MarkExternalKeyDeletedRequest : Request
    {
        public byte[] externalKey = Array.Empty<byte>();
        public double delayDays;
    }

    /// <summary>
    /// One key when externalKey is set, else the keys of a category, maxNum from skip.
    /// </summary>
    public class GetTopKeyInfoRequest : Request
    {
        public byte[]? externalKey;
        public ChunkStore.TopKeyCategory categoryToList;
        public int maxNum;
        public int skip;
    }

    public class GetTopKeyInfoResponse : Response
    {
        public Dictionary<byte[], ChunkStore.TopKeyInfo> topKeys = new(new ByteArrayComparer());
    }

    public class ChunkRefCountRequest : Request
    {
        public HashSet<string> chunkHashes = new();
        public bool decrement;
    }
}
