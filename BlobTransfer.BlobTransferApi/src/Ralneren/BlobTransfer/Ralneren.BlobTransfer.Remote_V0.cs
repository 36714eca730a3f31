/*
 * Declares version 0 of the Remote interface as an abstract contract: the blob and chunk
 * operations a server implements and RemoteProxy_V0 calls, a Methods enum giving each operation a
 * fixed number, and the NextBatch reply struct. Both constructors set interfaceHash_, which
 * _Verify compares with the hash returned by _GetHash to check that both ends use the same
 * interface. The static Proxy helpers build a RemoteProxy_V0 either from an existing Connection or
 * from a new NetClient of type T plus a network address.
 */
namespace Ralneren.BlobTransfer{
    using Garrato.CsUtils.Drapi;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System;
    using Ralneren.DeDupStore;
    using System.Threading;

    /// <summary>
    /// Passes fixed interface and group names plus the given version to the base Interface; the
    /// second constructor is used on the server side with a ServerImplContext.
    /// </summary>
    public abstract class Remote : Interface
    {
        public Remote(long interfaceInstance, short version, CancellationToken ct) : base("BlobTransfer", "Remote", (short)2, version, interfaceInstance, ct)
        {
        }
        public Remote(short version, ServerImplContext serverImplContext) : base(version, serverImplContext) { }
    }

	public abstract class Remote_V0 : Remote {
		/// <summary>
		/// constructorParams is optional and is stored as given.
		/// </summary>
		public Remote_V0(long interfaceInstance, CancellationToken ct = default(CancellationToken), byte[]? constructorParams = null) : base(interfaceInstance, (short)0, ct)
		{
			constructorParameters_ = constructorParams;
			interfaceHash_ = "4d7d75cd0acf48d4e19aed5abc61ef678cea86c4";
		}
		public Remote_V0(ServerImplContext serverImplContext) : base((short)0, serverImplContext) {
			interfaceHash_ = "4d7d75cd0acf48d4e19aed5abc61ef678cea86c4";
		}
		/// <summary>
		/// Values run from 99 for _GetHash up to 114 for SetLogContext; changing one would break
		/// agreement with code using the old number.
		/// </summary>
		public enum Methods
		{
			_GetHash = 99,
			GetDeDupStore = 100,
			GetBlobBasicInfo_Bgu_Bbo = 101,
			GetBlobDeepInfo_Bgu = 102,
			GetBlobHash_DeDupStoreBlobKey = 103,
			GetBlobSize_DeDupStoreBlobKey = 104,
			SetTopLevel_Bst_Bin = 105,
			GetMissingCurrentLevel_Bin_Bin = 106,
			PrepareNextLevel = 107,
			SendChunk_Bst_Bbl = 108,
			SendChunks_CmaBstBbl = 109,
			Bind_Bgu_DeDupStoreBlobKey_Blo_Bst = 110,
			GetChunks_CseBst = 111,
			GetChunk_Bst = 112,
			DeleteBlob_Bgu_Bdo = 113,
			SetLogContext_CmaBstBst = 114,
		}

		/// <summary>
		/// Reply to GetMissingCurrentLevel: the chunk hashes still needed and whether this is the
		/// last batch of the level.
		/// </summary>
		public class NextBatch : RalnerenBaseStruct {
			public bool ok;
			public string message = "";
			public HashSet<string> neededChunks = new HashSet<string>();
			public bool finalBatchInLevel;
			public long bmg;

			/// <summary>
			/// Fields are written in a fixed order that DoDeSerialize reads back in the same order;
			/// adding or reordering a field must change both methods together.
			/// </summary>
			public void Serialize(SerializerState state)
			{
			var ser = new Serializer(state);
			ser.Serialize(ok);
			ser.Serialize(message);
			ser.Serialize(neededChunks);
			ser.Serialize(finalBatchInLevel);
			ser.Serialize(bmg);
			}

			public override void DoDeSerialize(DeSerializerState state)
			{
			var ser = new DeSerializer(state);
			ser.DeSerialize(out ok);
			ser.DeSerialize(out message);
			ser.DeSerialize(out neededChunks);
			ser.DeSerialize(out finalBatchInLevel);
			ser.DeSerialize(out bmg);
			}
			public static NextBatch DeSerialize(DeSerializerState state)
			{
				var value = new NextBatch();
				value.DoDeSerialize(state);
				return value;
			}
		}
		public abstract Task<string> GetDeDupStore();
		public abstract Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKeyin,bool scanForLength);
		public abstract Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey);
		public abstract Task<string> GetBlobHash(BlobKey blobKey);
		public abstract Task<long> GetBlobSize(BlobKey blobKey);
		public abstract Task<bool> SetTopLevel(string hash,int level);
		public abstract Task<NextBatch> GetMissingCurrentLevel(int fetchedSoFar,int maxNoofReplies);
		public abstract Task<long> PrepareNextLevel();
		public abstract Task<KeyValuePair<string,bool>> SendChunk(string chunkHash,byte[] chunk);
		public abstract Task<Dictionary<string,bool>> SendChunks(Dictionary<string,byte[]>chunkMap);
		public abstract Task Bind(Guid externalKey,BlobKey blobKey,long length,string userProperty);
		public abstract Task<Dictionary<string,byte[]>> GetChunks(HashSet<string>chunkHashes);
		public abstract Task<byte[]> GetChunk(string chunkHash);
		public abstract Task<bool> DeleteBlob(Guid externalKey,double delayDeleteInDays);
		public abstract Task SetLogContext(Dictionary<string,string>logContext);
		/// <summary>
		/// Returns true only when the hash returned by _GetHash equals this class's interfaceHash_.
		/// </summary>
		public async Task<bool> _Verify()
		{
			var hash = interfaceHash_;		
			var otherHash = await _GetHash();
			return hash == otherHash;
		}
		public static async Task<RemoteProxy_V0> Proxy(Connection connection, CancellationToken ct = default(CancellationToken), byte[]? constructorParams = null)
		{
			var realStub = await RemoteProxy_V0.CreateAsync(connection, ct, constructorParams);
			return realStub;
		}
		/// <summary>
		/// T needs a parameterless constructor, since a fresh NetClient is created for every call.
		/// </summary>
		public static async Task<RemoteProxy_V0> Proxy<T>(string netAddr, CancellationToken ct = default(CancellationToken), byte[]? constructorParams = null) where T : NetClient, new()
		{
			var realStub = await RemoteProxy_V0.CreateAsync(new T(), netAddr, ct, constructorParams);
			return realStub;
		}

	}
}
