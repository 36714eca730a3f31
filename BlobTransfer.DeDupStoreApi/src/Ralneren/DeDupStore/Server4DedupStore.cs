/*
 * Declares the message types, the abstract service contract and the serialization code for a
 * remote blob store that works on blobs, chunks and hashes. Each data class writes its fields in a
 * fixed order through Serializer and reads them back in the same order through DeSerializer.
 * Nested objects are written by handing the shared state to the child's own Serialize, so the
 * whole message is one flat stream. Collections are written as a count followed by their items,
 * with -1 standing for null. Store_V0 lists the remote operations, numbers them in Methods, and
 * can check its interface hash against the peer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Garrato.CsUtils.Drapi;

namespace Ralneren.DeDupStore
{
    /// <summary>
    /// Identifies a blob by a hash string and an integer level. It is embedded in StoreReport and
    /// BlobBasicInfo and passed directly to several Store_V0 methods.
    /// </summary>
    public class BlobKey : RalnerenBaseStruct
    {
        /// <summary>
        /// Starts as "" so a newly built key never carries a null hash.
        /// </summary>
        public string hash = "";
        public int level;

        /// <summary>
        /// Parameterless construction is needed by the static DeSerialize factory and by
        /// Serializer, which substitutes a new instance for null.
        /// </summary>
        public BlobKey()
        {
        }

        /// <summary>
        /// Wraps the caller's state in a new Serializer, so the fields land in the caller's stream
        /// at the current position. The order hash, then level, is the wire layout and must match
        /// DoDeSerialize.
        /// </summary>
        public void Serialize(SerializerState state)
        {
            Serializer serializer = new Serializer(state);
            serializer.Serialize(hash);
            serializer.Serialize(level);
        }

        /// <summary>
        /// Reads in the same order Serialize writes. Swapping the two reads would misalign every
        /// later field in the enclosing message.
        /// </summary>
        public override void DoDeSerialize(DeSerializerState state)
        {
            DeSerializer deserializer = new DeSerializer(state);
            deserializer.DeSerialize(out hash);
            deserializer.DeSerialize(out level);
        }

        /// <summary>
        /// Always returns a new non-null key filled from the stream; DeSerializer.DeSerialize(out
        /// BlobKey) goes through here.
        /// </summary>
        public static BlobKey DeSerialize(DeSerializerState state)
        {
            BlobKey result = new BlobKey();
            result.DoDeSerialize(state);
            return result;
        }
    }

    /// <summary>
    /// Five 64-bit counters reported after a store operation, carried inside StoreReport.
    /// </summary>
    public class StoreStatistic : RalnerenBaseStruct
    {
        public long noofBytesStored;
        public long noofBytesReused;
        public long noofNewChunks;
        public long noofReusedChunks;
        public long noofOverheadBytes;

        public StoreStatistic()
        {
        }

        /// <summary>
        /// Writes the five counters in declaration order; DoDeSerialize reads them back in the same
        /// order.
        /// </summary>
        public void Serialize(SerializerState state)
        {
            Serializer serializer = new Serializer(state);
            serializer.Serialize(noofBytesStored);
            serializer.Serialize(noofBytesReused);
            serializer.Serialize(noofNewChunks);
            serializer.Serialize(noofReusedChunks);
            serializer.Serialize(noofOverheadBytes);
        }

        /// <summary>
        /// Reads by ref into the existing fields, in the order Serialize wrote them.
        /// </summary>
        public override void DoDeSerialize(DeSerializerState state)
        {
            DeSerializer deserializer = new DeSerializer(state);
            deserializer.DeSerialize(ref noofBytesStored);
            deserializer.DeSerialize(ref noofBytesReused);
            deserializer.DeSerialize(ref noofNewChunks);
            deserializer.DeSerialize(ref noofReusedChunks);
            deserializer.DeSerialize(ref noofOverheadBytes);
        }

        public static StoreStatistic DeSerialize(DeSerializerState state)
        {
            StoreStatistic result = new StoreStatistic();
            result.DoDeSerialize(state);
            return result;
        }
    }

    /// <summary>
    /// Result of the StoreFinal and StoreFinalNoBinding calls, combining a status, an error text,
    /// statistics, the blob hash and the blob key.
    /// </summary>
    public class StoreReport : RalnerenBaseStruct
    {
        public StoreReport.Status status;
        public Guid externalKey;
        /// <summary>
        /// The nested objects start non-null, so a fresh report can be read without null checks.
        /// </summary>
        public StoreStatistic storeStatistic = new StoreStatistic();
        public string errMsg = "";
        public string blobHash = "";
        public BlobKey blobKey = new BlobKey();

        public StoreReport()
        {
        }

        /// <summary>
        /// The nested storeStatistic and blobKey go through Serializer overloads that call their
        /// own Serialize on the same state. The stream is therefore status, Guid, five longs,
        /// errMsg, blobHash, hash, level.
        /// </summary>
        public void Serialize(SerializerState state)
        {
            Serializer serializer = new Serializer(state);
            serializer.Serialize(status);
            serializer.Serialize(externalKey);
            serializer.Serialize(storeStatistic);
            serializer.Serialize(errMsg);
            serializer.Serialize(blobHash);
            serializer.Serialize(blobKey);
        }

        /// <summary>
        /// The out reads of storeStatistic and blobKey replace the pre-built instances with freshly
        /// constructed ones read from the stream.
        /// </summary>
        public override void DoDeSerialize(DeSerializerState state)
        {
            DeSerializer deserializer = new DeSerializer(state);
            deserializer.DeSerialize(out status);
            deserializer.DeSerialize(ref externalKey);
            deserializer.DeSerialize(out storeStatistic);
            deserializer.DeSerialize(out errMsg);
            deserializer.DeSerialize(out blobHash);
            deserializer.DeSerialize(out blobKey);
        }

        public static StoreReport DeSerialize(DeSerializerState state)
        {
            StoreReport result = new StoreReport();
            result.DoDeSerialize(state);
            return result;
        }

        /// <summary>
        /// Sent as its underlying int through the Serializer and DeSerializer overloads.
        /// </summary>
        public enum Status : int
        {
            /// <summary>
            /// Two naming sets share values: Ok is the same value as OK (0), and UnexpectedError is
            /// the same value as UnknownError (-10). ToString on an aliased value may print either
            /// name.
            /// </summary>
            UnknownError = -10,
            ConnectionError = -9,
            OK = 0,
            // The names the store uses.
            UNDEFINED = -1,
            Ok = OK,
            UnexpectedError = UnknownError,
        }
    }

    /// <summary>
    /// Carries one piece of a fetched blob, together with a status and an error text. It is what
    /// FetchNextPart returns.
    /// </summary>
    public class FetchPartReport : RalnerenBaseStruct
    {
        public FetchPartReport.Status status;
        public string errMsg = "";
        /// <summary>
        /// Unlike the other fields, it is not initialised, so it is null on a new instance and on a
        /// report Serializer creates in place of null.
        /// </summary>
        public byte[] blobPart;

        public FetchPartReport()
        {
        }

        public void Serialize(SerializerState state)
        {
            Serializer serializer = new Serializer(state);
            serializer.Serialize(status);
            serializer.Serialize(errMsg);
            serializer.Serialize(blobPart);
        }

        public override void DoDeSerialize(DeSerializerState state)
        {
            DeSerializer deserializer = new DeSerializer(state);
            deserializer.DeSerialize(out status);
            deserializer.DeSerialize(out errMsg);
            deserializer.DeSerialize(ref blobPart);
        }

        public static FetchPartReport DeSerialize(DeSerializerState state)
        {
            FetchPartReport result = new FetchPartReport();
            result.DoDeSerialize(state);
            return result;
        }

        /// <summary>
        /// Zero and positive values are non-error states: OK 0, Final 1, PreparingData 2. Negative
        /// values are failures.
        /// </summary>
        public enum Status : int
        {
            UnknownError = -10,
            Missing = -9,
            OK = 0,
            Final = 1,
            PreparingData = 2,
            // The names the store uses.
            UNDEFINED = -1,
            /// <summary>
            /// NOT_ONLINE (-2) and UNDEFINED (-1) have no counterpart in the first set. The rest
            /// are aliases: ERROR is -10, NOT_COMPLETE is -9, DONE is 1 and TEMPORARY_UNAVAILABLE
            /// is 2.
            /// </summary>
            NOT_ONLINE = -2,
            ERROR = UnknownError,
            NOT_COMPLETE = Missing,
            DONE = Final,
            TEMPORARY_UNAVAILABLE = PreparingData,
        }
    }

    /// <summary>
    /// Describes a blob bound to an external Guid: its key, length, a user property string and
    /// three time stamps.
    /// </summary>
    public class BlobBasicInfo : RalnerenBaseStruct
    {
        public Guid externalKey;
        public BlobKey blobKey = new BlobKey();
        public long length;
        public string userProperty = "";
        /// <summary>
        /// The time stamps are plain strings that this code passes through unchanged. It neither
        /// parses nor checks their format.
        /// </summary>
        public string createTime = "";
        public string lastAccessTime = "";
        public string deleteTime = "";

        public BlobBasicInfo()
        {
        }

        /// <summary>
        /// Writes the Guid first, then the nested key inline (hash, level), then the length and the
        /// four strings. DoDeSerialize must keep this order.
        /// </summary>
        public void Serialize(SerializerState state)
        {
            Serializer serializer = new Serializer(state);
            serializer.Serialize(externalKey);
            serializer.Serialize(blobKey);
            serializer.Serialize(length);
            serializer.Serialize(userProperty);
            serializer.Serialize(createTime);
            serializer.Serialize(lastAccessTime);
            serializer.Serialize(deleteTime);
        }

        public override void DoDeSerialize(DeSerializerState state)
        {
            DeSerializer deserializer = new DeSerializer(state);
            deserializer.DeSerialize(ref externalKey);
            deserializer.DeSerialize(out blobKey);
            deserializer.DeSerialize(ref length);
            deserializer.DeSerialize(out userProperty);
            deserializer.DeSerialize(out createTime);
            deserializer.DeSerialize(out lastAccessTime);
            deserializer.DeSerialize(out deleteTime);
        }

        public static BlobBasicInfo DeSerialize(DeSerializerState state)
        {
            BlobBasicInfo result = new BlobBasicInfo();
            result.DoDeSerialize(state);
            return result;
        }
    }

    /// <summary>
    /// Extends the basic info with the blob hash and two chunk counts by containing a BlobBasicInfo
    /// rather than inheriting from it.
    /// </summary>
    public class BlobDeepInfo : RalnerenBaseStruct
    {
        public BlobBasicInfo basicInfo = new BlobBasicInfo();
        public string blobHash = "";
        public int numChunks;
        public int numLevel0Chunks;

        public BlobDeepInfo()
        {
        }

        /// <summary>
        /// basicInfo is written first and inline, so a BlobDeepInfo stream begins with exactly the
        /// bytes of a BlobBasicInfo, followed by the hash and the two ints.
        /// </summary>
        public void Serialize(SerializerState state)
        {
            Serializer serializer = new Serializer(state);
            serializer.Serialize(basicInfo);
            serializer.Serialize(blobHash);
            serializer.Serialize(numChunks);
            serializer.Serialize(numLevel0Chunks);
        }

        /// <summary>
        /// Mirrors Serialize. The out read replaces the pre-built basicInfo with a new instance.
        /// </summary>
        public override void DoDeSerialize(DeSerializerState state)
        {
            DeSerializer deserializer = new DeSerializer(state);
            deserializer.DeSerialize(out basicInfo);
            deserializer.DeSerialize(out blobHash);
            deserializer.DeSerialize(out numChunks);
            deserializer.DeSerialize(out numLevel0Chunks);
        }

        public static BlobDeepInfo DeSerialize(DeSerializerState state)
        {
            BlobDeepInfo result = new BlobDeepInfo();
            result.DoDeSerialize(state);
            return result;
        }
    }

    /// <summary>
    /// Supplies the fixed names "DeDupStore" and "Store" and the number 1 to the Interface base,
    /// plus the caller's version. The second constructor takes a ServerImplContext instead of an
    /// instance id and a token.
    /// </summary>
    public abstract class Store : Interface
    {
        public Store(long interfaceInstance, short version, CancellationToken ct)
            : base("DeDupStore", "Store", 1, version, interfaceInstance, ct)
        {
        }

        public Store(short version, ServerImplContext serverImplContext)
            : base(version, serverImplContext)
        {
        }
    }

    /// <summary>
    /// Fixes the version at 0 and declares every remote operation as an abstract task.
    /// </summary>
    public abstract class Store_V0 : Store
    {
        public Store_V0(long interfaceInstance, CancellationToken ct = default, byte[] constructorParams = null)
            : base(interfaceInstance, 0, ct)
        {
            // Only this constructor records constructor parameters, which default to null. The
            // ServerImplContext path leaves them untouched.
            constructorParameters_ = constructorParams;
            // Both constructors set the same hash literal, which _Verify compares with the peer's.
            // If this value is changed in one place, it must be changed in both.
            interfaceHash_ = "WPrZKYUt47j2/SjzV3+RLof6VtU=";
        }

        public Store_V0(ServerImplContext serverImplContext)
            : base(0, serverImplContext)
        {
            interfaceHash_ = "WPrZKYUt47j2/SjzV3+RLof6VtU=";
        }

        /// <summary>
        /// Each abstract method corresponds to one Methods entry, numbered in declaration order
        /// starting at 100.
        /// </summary>
        public abstract Task<bool> BeginStore(byte[] firstBlobPart);
        public abstract Task<bool> AppendStore(byte[] blobPart);
        /// <summary>
        /// The two StoreFinal overloads differ only by the userProperty argument and are told apart
        /// by separate Methods ids, 102 and 103.
        /// </summary>
        public abstract Task<StoreReport> StoreFinal(byte[] blobPart);
        public abstract Task<StoreReport> StoreFinal(byte[] blobPart, string userProperty);
        public abstract Task<StoreReport> StoreFinalNoBinding(byte[] blobPart);
        public abstract Task<bool> DeleteBlob(Guid externalKey, double delayRemovalInDays);
        public abstract Task<bool> BeginFetch(Guid externalKey);
        public abstract Task<FetchPartReport> FetchNextPart();
        public abstract Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKey, bool scanForLength);
        public abstract Task<string> GetBlobHash(BlobKey blobKey);
        public abstract Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey);
        public abstract Task<long> GetBlobSize(BlobKey blobKey);
        public abstract Task<List<BlobBasicInfo>> ListBlobs(int max, int skip, bool scanForLength);
        public abstract Task<string> GetLastError();
        public abstract Task<int> GetChunkSize(string hash);
        public abstract Task<bool> Flush();
        public abstract Task<bool> Upgrade(Guid externalKey, BlobKey blobKey, long length, string userProperty);
        public abstract Task<List<KeyValuePair<string, int>>> GetNextLevelHashList(List<string> parentList);
        public abstract Task<List<string>> GetLevel0List(BlobKey parentKey);
        public abstract Task<HashSet<KeyValuePair<string, int>>> GetNextLevelHashSet(List<string> parentList);
        public abstract Task<byte[]> GetChunk(string hash);
        public abstract Task<Dictionary<string, byte[]>> GetChunks(HashSet<string> hashes);
        public abstract Task<string> PutChunk(byte[] chunk);
        public abstract Task<List<string>> PutChunks(List<byte[]> chunks);
        public abstract Task<Dictionary<string, bool>> PutChunksEx(Dictionary<string, byte[]> chunksWithHash);
        public abstract Task IncrementRefCount(HashSet<string> chunkIncMap);
        public abstract Task<bool> BindExternalKey(Guid externalKey, BlobKey blobKey, long blobLength, string userProperty);
        public abstract Task UnBindExternalKey(Guid externalKey);
        public abstract Task<Dictionary<int, List<KeyValuePair<string, int>>>> Dump(BlobKey blobKey);
        public abstract Task<List<string>> PutChunk_Update_From_Grpc_Version(List<byte[]> chunks);
        public abstract Task SetLogContext(string contextKey, string contextValue);

        /// <summary>
        /// Builds a proxy over an existing connection. The token and the optional constructor
        /// parameters are passed straight to StoreProxy_V0.CreateAsync.
        /// </summary>
        public static async Task<StoreProxy_V0> Proxy(Connection connection, CancellationToken ct = default, byte[] constructorParams = null)
        {
            StoreProxy_V0 proxy = await StoreProxy_V0.CreateAsync(connection, ct, constructorParams);
            return proxy;
        }

        /// <summary>
        /// Creates a new client of type T on every call, which is why T needs a parameterless
        /// constructor, and connects the proxy to netAddr.
        /// </summary>
        public static async Task<StoreProxy_V0> Proxy<T>(string netAddr, CancellationToken ct = default, byte[] constructorParams = null) where T : NetClient, new()
        {
            StoreProxy_V0 proxy = await StoreProxy_V0.CreateAsync(new T(), netAddr, ct, constructorParams);
            return proxy;
        }

        /// <summary>
        /// Asks the peer for its interface hash and returns true only when it is exactly equal to
        /// interfaceHash_. Any exception from _GetHash propagates to the caller instead of
        /// producing false.
        /// </summary>
        public async Task<bool> _Verify()
        {
            string localHash = interfaceHash_;
            string remoteHash = await _GetHash();
            return localHash == remoteHash;
        }

        /// <summary>
        /// Numeric ids for the operations: 99 for the hash query, then 100 to 130 in the order the
        /// abstract methods are declared. Changing a value changes the id used for that operation.
        /// </summary>
        public enum Methods : int
        {
            _GetHash = 99,
            BeginStore_Bbl = 100,
            AppendStore_Bbl = 101,
            StoreFinal_Bbl = 102,
            StoreFinal_Bbl_Bst = 103,
            StoreFinalNoBinding_Bbl = 104,
            DeleteBlob_Bgu_Bdo = 105,
            BeginFetch_Bgu = 106,
            FetchNextPart = 107,
            GetBlobBasicInfo_Bgu_Bbo = 108,
            GetBlobHash_S0 = 109,
            GetBlobDeepInfo_Bgu = 110,
            GetBlobSize_S0 = 111,
            ListBlobs_Bin_Bin_Bbo = 112,
            GetLastError = 113,
            GetChunkSize_Bst = 114,
            Flush = 115,
            Upgrade_Bgu_S0_Blo_Bst = 116,
            GetNextLevelHashList_CveBst = 117,
            GetLevel0List_S0 = 118,
            GetNextLevelHashSet_CveBst = 119,
            GetChunk_Bst = 120,
            GetChunks_CseBst = 121,
            PutChunk_Bbl = 122,
            PutChunks_CveBbl = 123,
            PutChunksEx_CmaBstBbl = 124,
            IncrementRefCount_CseBst = 125,
            BindExternalKey_Bgu_S0_Blo_Bst = 126,
            UnBindExternalKey_Bgu = 127,
            Dump_S0 = 128,
            PutChunk_Update_From_Grpc_Version_CveBbl = 129,
            SetLogContext_Bst_Bst = 130,
        }
    }

    /// <summary>
    /// Adds overloads to BaseSerializer for this file's data classes, their Status enums and the
    /// collection shapes used by Store_V0.
    /// </summary>
    public class Serializer : BaseSerializer
    {
        public Serializer(byte protocolVersion) : base(protocolVersion)
        {
        }

        public Serializer()
        {
        }

        /// <summary>
        /// Continues writing into an existing state. The data classes use this to write their
        /// nested fields inline.
        /// </summary>
        public Serializer(SerializerState state) : base(state)
        {
        }

        /// <summary>
        /// A null list is written as the count -1, which is distinct from an empty list with count
        /// 0. A list of two items becomes 2 followed by each item's fields in turn.
        /// </summary>
        public void Serialize(List<BlobBasicInfo> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (BlobBasicInfo item in csInput)
            {
                Serialize(item);
            }
        }

        public void Serialize(List<string> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (string item in csInput)
            {
                base.Serialize(item);
            }
        }

        /// <summary>
        /// Writes the key, then the value, with no null marker of its own. A null key is left to
        /// the base string overload.
        /// </summary>
        public void Serialize(KeyValuePair<string, int> csInput)
        {
            base.Serialize(csInput.Key);
            base.Serialize(csInput.Value);
        }

        public void Serialize(List<KeyValuePair<string, int>> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (KeyValuePair<string, int> item in csInput)
            {
                Serialize(item);
            }
        }

        /// <summary>
        /// HashSet enumeration order is not defined, so two equal sets can produce different byte
        /// sequences, although they read back to equal sets.
        /// </summary>
        public void Serialize(HashSet<KeyValuePair<string, int>> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (KeyValuePair<string, int> item in csInput)
            {
                Serialize(item);
            }
        }

        public void Serialize(HashSet<string> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (string item in csInput)
            {
                base.Serialize(item);
            }
        }

        /// <summary>
        /// Each entry is written as its key followed by its byte array, after the count.
        /// </summary>
        public void Serialize(Dictionary<string, byte[]> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (KeyValuePair<string, byte[]> item in csInput)
            {
                base.Serialize(item.Key);
                base.Serialize(item.Value);
            }
        }

        public void Serialize(List<byte[]> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (byte[] item in csInput)
            {
                base.Serialize(item);
            }
        }

        public void Serialize(Dictionary<string, bool> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (KeyValuePair<string, bool> item in csInput)
            {
                base.Serialize(item.Key);
                base.Serialize(item.Value);
            }
        }

        /// <summary>
        /// Each entry is written as its int key followed by the inner list with its own count. For
        /// example, {0: [("a", 1)]} becomes 1, 0, 1, "a", 1.
        /// </summary>
        public void Serialize(Dictionary<int, List<KeyValuePair<string, int>>> csInput)
        {
            if (csInput == null)
            {
                base.Serialize(-1);
                return;
            }
            base.Serialize(csInput.Count);
            foreach (KeyValuePair<int, List<KeyValuePair<string, int>>> item in csInput)
            {
                base.Serialize(item.Key);
                Serialize(item.Value);
            }
        }

        /// <summary>
        /// A null argument is replaced by a default instance, so the receiver gets a populated
        /// object and never null.
        /// </summary>
        public void Serialize(BlobBasicInfo csInput)
        {
            if (csInput == null)
            {
                csInput = new BlobBasicInfo();
            }
            csInput.Serialize(base.GetState());
        }

        public void Serialize(BlobDeepInfo csInput)
        {
            if (csInput == null)
            {
                csInput = new BlobDeepInfo();
            }
            csInput.Serialize(base.GetState());
        }

        /// <summary>
        /// A null key is written as hash "" and level 0.
        /// </summary>
        public void Serialize(BlobKey csInput)
        {
            if (csInput == null)
            {
                csInput = new BlobKey();
            }
            csInput.Serialize(base.GetState());
        }

        /// <summary>
        /// A null report is written with the default status 0, which reads back as OK, and with a
        /// null blobPart.
        /// </summary>
        public void Serialize(FetchPartReport csInput)
        {
            if (csInput == null)
            {
                csInput = new FetchPartReport();
            }
            csInput.Serialize(base.GetState());
        }

        /// <summary>
        /// A null report arrives as status OK, an empty Guid, zeroed statistics and empty strings.
        /// </summary>
        public void Serialize(StoreReport csInput)
        {
            if (csInput == null)
            {
                csInput = new StoreReport();
            }
            csInput.Serialize(base.GetState());
        }

        public void Serialize(StoreStatistic csInput)
        {
            if (csInput == null)
            {
                csInput = new StoreStatistic();
            }
            csInput.Serialize(base.GetState());
        }

        /// <summary>
        /// Written as the underlying int, so the aliased names produce identical bytes.
        /// </summary>
        public void Serialize(FetchPartReport.Status csInput)
        {
            base.Serialize((int)csInput);
        }

        public void Serialize(StoreReport.Status csInput)
        {
            base.Serialize((int)csInput);
        }
    }

    /// <summary>
    /// Mirrors Serializer: each overload reads exactly what the matching Serialize overload wrote,
    /// in the same order.
    /// </summary>
    public class DeSerializer : BaseDeSerializer
    {
        public DeSerializer(Garrato.CsUtils.Drapi.Net.BaseMessage inMessage) : base(inMessage)
        {
        }

        public DeSerializer(DeSerializerState state) : base(state)
        {
        }

        /// <summary>
        /// Any negative count yields null, not only -1. A count of 0 yields an empty list.
        /// </summary>
        public void DeSerialize(out List<BlobBasicInfo> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new List<BlobBasicInfo>();
            for (int i = 0; i < count; i++)
            {
                BlobBasicInfo item;
                DeSerialize(out item);
                csOutput.Add(item);
            }
        }

        public void DeSerialize(out List<string> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string item;
                base.DeSerialize(out item);
                csOutput.Add(item);
            }
        }

        /// <summary>
        /// Reads the key first and the value second, as Serializer writes them.
        /// </summary>
        public void DeSerialize(out KeyValuePair<string, int> csOutput)
        {
            string key;
            base.DeSerialize(out key);
            int value;
            base.DeSerialize(out value);
            csOutput = new KeyValuePair<string, int>(key, value);
        }

        public void DeSerialize(out List<KeyValuePair<string, int>> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < count; i++)
            {
                KeyValuePair<string, int> item;
                DeSerialize(out item);
                csOutput.Add(item);
            }
        }

        /// <summary>
        /// Items are inserted into a set, so duplicates in the stream collapse and the result can
        /// hold fewer items than the count read.
        /// </summary>
        public void DeSerialize(out HashSet<KeyValuePair<string, int>> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new HashSet<KeyValuePair<string, int>>();
            for (int i = 0; i < count; i++)
            {
                KeyValuePair<string, int> item;
                DeSerialize(out item);
                csOutput.Add(item);
            }
        }

        public void DeSerialize(out HashSet<string> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                string item;
                base.DeSerialize(out item);
                csOutput.Add(item);
            }
        }

        /// <summary>
        /// Entries are stored through the indexer, so a duplicate key in the stream overwrites the
        /// earlier value instead of throwing as Add would.
        /// </summary>
        public void DeSerialize(out Dictionary<string, byte[]> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new Dictionary<string, byte[]>();
            string key;
            byte[] value = default;
            for (int i = 0; i < count; i++)
            {
                base.DeSerialize(out key);
                base.DeSerialize(ref value);
                csOutput[key] = value;
            }
        }

        public void DeSerialize(out List<byte[]> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new List<byte[]>();
            byte[] item = default;
            for (int i = 0; i < count; i++)
            {
                base.DeSerialize(ref item);
                csOutput.Add(item);
            }
        }

        /// <summary>
        /// Repeated keys behave as in the byte-array dictionary: the last value read wins.
        /// </summary>
        public void DeSerialize(out Dictionary<string, bool> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new Dictionary<string, bool>();
            string key;
            bool value = default;
            for (int i = 0; i < count; i++)
            {
                base.DeSerialize(out key);
                base.DeSerialize(ref value);
                csOutput[key] = value;
            }
        }

        /// <summary>
        /// Each inner list is read with its own count, so an inner count below zero leaves a null
        /// list under that key.
        /// </summary>
        public void DeSerialize(out Dictionary<int, List<KeyValuePair<string, int>>> csOutput)
        {
            int count;
            base.DeSerialize(out count);
            if (count < 0)
            {
                csOutput = null;
                return;
            }
            csOutput = new Dictionary<int, List<KeyValuePair<string, int>>>();
            for (int i = 0; i < count; i++)
            {
                int key;
                base.DeSerialize(out key);
                List<KeyValuePair<string, int>> value;
                DeSerialize(out value);
                csOutput[key] = value;
            }
        }

        /// <summary>
        /// Always produces a new non-null object, even when the sender passed null and Serializer
        /// wrote default values.
        /// </summary>
        public void DeSerialize(out BlobBasicInfo csOutput)
        {
            csOutput = BlobBasicInfo.DeSerialize(base.GetState());
        }

        public void DeSerialize(out BlobDeepInfo csOutput)
        {
            csOutput = BlobDeepInfo.DeSerialize(base.GetState());
        }

        public void DeSerialize(out BlobKey csOutput)
        {
            csOutput = BlobKey.DeSerialize(base.GetState());
        }

        public void DeSerialize(out FetchPartReport csOutput)
        {
            csOutput = FetchPartReport.DeSerialize(base.GetState());
        }

        public void DeSerialize(out StoreReport csOutput)
        {
            csOutput = StoreReport.DeSerialize(base.GetState());
        }

        public void DeSerialize(out StoreStatistic csOutput)
        {
            csOutput = StoreStatistic.DeSerialize(base.GetState());
        }

        /// <summary>
        /// The int is cast without a range check, so a value outside the listed names is kept as a
        /// bare numeric enum value.
        /// </summary>
        public void DeSerialize(out FetchPartReport.Status csOutput)
        {
            int value;
            base.DeSerialize(out value);
            csOutput = (FetchPartReport.Status)value;
        }

        public void DeSerialize(out StoreReport.Status csOutput)
        {
            int value;
            base.DeSerialize(out value);
            csOutput = (StoreReport.Status)value;
        }
    }
}
