/*
 * Client-side proxy for a deduplicating blob store, reached over a DRApi Connection. Every
 * override of Store_V0 follows one pattern: it calls CheckConnection, writes its arguments in
 * parameter order into a Serializer, and sends them with CallMethod under a fixed short method ID.
 * It then awaits the reply with GetReplyAsync and reads one typed result from it with a
 * DeSerializer. A connection has to be attached through SetConnectionAsync before any proxy method
 * is useful; the factories and ConnectAsync overloads all end in that call. Each proxy method
 * awaits its own reply before returning, so one request/reply pair completes per call.
 */
#pragma warning disable CS1591

using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Drapi.Tcp;

using Garrato.CsUtils.Drapi.Ws;

namespace Ralneren.DeDupStore;

/// <summary>
/// Method IDs run consecutively from 99 to 130, one per override, 32 in all. The ID is the only
/// thing in the request that selects the server-side operation, so renumbering or reusing an ID
/// silently routes calls to a different handler.
/// </summary>
public class StoreProxy_V0 : Store_V0
{
    #region Construction

    // ------------------------------------------------------------------
    // Construction
    //
    // There are two "external" (ie. public) way to construct this object:
    //
    //    1. A static method taking an externally constructed DRApi Connection as parameter
    //    2. A static method taking an externally NetClient as paramter along with the address
    //       to connect to
    //
    // The second method will by way of a private constructor create an "internal" Connection
    // object and pass that to (1) above.
    //
    // The default empty constructor exists to allow for a manual Connection setting.



    private StoreProxy_V0(Connection connection, bool connectionIsInternal, CancellationToken ct = default, byte[] constructorParams = null) :
      base(-1, ct, constructorParams)
    {
        // The connection is only recorded here when this class opened it itself. A caller-supplied
        // connection leaves internalConnection_ unassigned, and the base class alone holds it
        // after SetConnectionAsync.
        if (connectionIsInternal)
        {
            this.internalConnection_ = connection;
        }
    }


    /// <summary>
    /// Default base constructor - use if to construct and use SetConnection methods to
    /// set connection.
    /// <param name="constructorParams">May be passed if the server actor is aware</param>
    /// </summary>
    public StoreProxy_V0(CancellationToken ct = default, byte[] constructorParams = null) : base(-1, ct, constructorParams)

    {
    }

    /// <summary>
    /// Factory method to construct a proxy using a externally constructed connection
    /// </summary>
    /// 
    public static async Task<StoreProxy_V0> CreateAsync(Connection connection, CancellationToken ct = default, byte[] constructorParams = null)
    {
        // Passing false keeps the caller's Connection out of internalConnection_. The proxy still
        // communicates through it, because the next line attaches it to the base class.
        StoreProxy_V0 retVal = new StoreProxy_V0(connection, false, ct, constructorParams);
        // The connection is attached after construction because SetConnectionAsync is asynchronous
        // and a constructor cannot await it.
        await retVal.SetConnectionAsync(connection);

        return retVal;
    }

    /// <summary>
    /// Factory method to construct a local connection proxy given  netclient that handles 
    /// the connection to the actor, and an NetAddress to connect to. Uses the Connection
    /// '''factory''' method to create an instance and connect.
    /// </summary>
    public static async Task<StoreProxy_V0> CreateAsync(NetClient netClient, string netAddr, CancellationToken ct = default, byte[] constructorParams = null)
    {

        // The cancellation token goes both to Connection.Connect here and later to the base
        // constructor.
        Connection connection = await Connection.Connect(netClient, netAddr, ct);

        // A failed connect yields null from this factory instead of an exception, so callers of
        // this overload must test the result before use.
        if (connection == null)
        {
            return null;
        }

        // Passing true stores the freshly opened connection in internalConnection_, marking it as
        // one created by this proxy.
        StoreProxy_V0 retVal = new StoreProxy_V0(connection, true, ct, constructorParams);
        await retVal.SetConnectionAsync(connection);

        return retVal;


    }


    /// <summary>
    /// When the default constructor has been used this method may be used to connect
    /// to the actor using the given netclient and address.
    /// </summary>
    public async Task<bool> ConnectAsync(NetClient netClient, string netAddr)
    {
        // Unlike the factory overload, no cancellation token is forwarded to Connect here.
        Connection connection = await Connection.Connect(netClient, netAddr);

        // The field is assigned before the null test. A failed attempt therefore overwrites any
        // earlier value with null.
        this.internalConnection_ = connection;

        // On a null connection the method returns false without touching the base connection
        // state.
        if (internalConnection_ == null)
        {
            return false;
        }

        // False comes back in two separate cases: no connection could be opened, or the base class
        // rejected it here. Callers cannot tell them apart from the return value.
        bool subRet = await base.SetConnectionAsync(internalConnection_);

        if (!subRet)
        {
            return false;
        }

        // True requires both that SetConnectionAsync succeeded and that IsConnected reports a live
        // link afterwards.
        return base.IsConnected();
    }

    /// <summary>
    /// Connect to the connnection of choice
    /// </summary>
    public async Task<bool> ConnectAsync(Connection connection)
    {
        // Same sequence as the NetClient overload, but the supplied connection is not recorded in
        // internalConnection_.
        bool subRet = await base.SetConnectionAsync(connection);

        if (!subRet)
        {
            return false;
        }

        return base.IsConnected();
    }
    #endregion
    #region Proxy Methods

    /// <summary>
    /// Proxy method to the server .
    /// @id 99
    /// </summary>
    /// 
    public override async Task<string> _GetHash()
    {
        // Every proxy method runs CheckConnection before building any request, so connection
        // problems surface before anything is serialized or sent.
        base.CheckConnection();
        // A null SerializerState sends method ID 99 with no argument payload. Parameterless calls
        // use this instead of an empty Serializer.
        SerializerState ss = null;
        base.CallMethod((short)99, ss);
        // The reply message is disposed when the using block ends. The result is read and returned
        // from inside the block, so it is extracted before disposal.
        using (ToClientMessage retMsg = await base.GetReplyAsync(true))
        {
            // The reply is expected to hold exactly one string. Reading it as another type would
            // misinterpret the payload.
            DeSerializer _deserializer = new DeSerializer(retMsg);
            _deserializer.DeSerialize(out string res);
            return res;
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 100
    /// </summary>
    /// 
    public override async Task<bool> BeginStore(byte[] firstBlobPart)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The single byte-array argument is written into the serializer before the state is
            // handed to CallMethod.
            _serializer.Serialize(firstBlobPart);
            // TakeStateOwnership is called inside the serializer's using block. The state reaches
            // CallMethod before the Serializer is disposed at the block's end.
            base.CallMethod((short)100, _serializer.TakeStateOwnership());
            // The reply is awaited within the serializer's block, so the serializer stays alive
            // until the reply has been read.
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                // A single bool is read back. Its meaning is whatever the server returns for ID
                // 100.
                _deserializer.DeSerialize(out bool res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 101
    /// </summary>
    /// 
    public override async Task<bool> AppendStore(byte[] blobPart)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(blobPart);
            // AppendStore differs from BeginStore only in its method ID, 101 against 100. The
            // request bytes carry the same kind of argument.
            base.CallMethod((short)101, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out bool res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 102
    /// </summary>
    /// 
    public override async Task<StoreReport> StoreFinal(byte[] blobPart)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(blobPart);
            // This single-argument StoreFinal is sent as ID 102.
            base.CallMethod((short)102, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                // StoreReport is read straight from the reply. This proxy does no conversion or
                // validation of its fields.
                _deserializer.DeSerialize(out StoreReport res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 103
    /// </summary>
    /// 
    public override async Task<StoreReport> StoreFinal(byte[] blobPart, string userProperty)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The two StoreFinal overloads differ on the wire both by ID (103 versus 102) and by
            // the extra string written after the blob part.
            _serializer.Serialize(blobPart);
            // userProperty is written second. Swapping the two Serialize calls would change the
            // payload order the ID 103 handler receives.
            _serializer.Serialize(userProperty);
            base.CallMethod((short)103, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out StoreReport res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 104
    /// </summary>
    /// 
    public override async Task<StoreReport> StoreFinalNoBinding(byte[] blobPart)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(blobPart);
            // StoreFinalNoBinding sends the same single blob part as StoreFinal(byte[]) but under
            // ID 104.
            base.CallMethod((short)104, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out StoreReport res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 105
    /// </summary>
    /// 
    public override async Task<bool> DeleteBlob(Guid externalKey, double delayRemovalInDays)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The Guid is written first and the double second. For example, DeleteBlob(key, 0.5)
            // sends the key and then 0.5 unchanged, with no rounding or range check here.
            _serializer.Serialize(externalKey);
            _serializer.Serialize(delayRemovalInDays);
            base.CallMethod((short)105, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out bool res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 106
    /// </summary>
    /// 
    public override async Task<bool> BeginFetch(Guid externalKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // BeginFetch sends only the external key under ID 106 and returns the server's bool.
            _serializer.Serialize(externalKey);
            base.CallMethod((short)106, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out bool res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 107
    /// </summary>
    /// 
    public override async Task<FetchPartReport> FetchNextPart()
    {
        base.CheckConnection();
        // FetchNextPart sends no arguments under ID 107, so nothing in the request names a blob.
        // Any link to an earlier BeginFetch lies with the server side of this connection.
        SerializerState ss = null;
        base.CallMethod((short)107, ss);
        using (ToClientMessage retMsg = await base.GetReplyAsync(true))
        {
            DeSerializer _deserializer = new DeSerializer(retMsg);
            // The whole FetchPartReport arrives in one reply per call. Reading a blob part by part
            // means calling this method repeatedly.
            _deserializer.DeSerialize(out FetchPartReport res);
            return res;
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 108
    /// </summary>
    /// 
    public override async Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKey, bool scanForLength)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(externalKey);
            // scanForLength is passed through as written. This proxy does not act on it.
            _serializer.Serialize(scanForLength);
            base.CallMethod((short)108, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out BlobBasicInfo res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 109
    /// </summary>
    /// 
    public override async Task<string> GetBlobHash(BlobKey blobKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // GetBlobHash and GetBlobSize address a blob by BlobKey, while GetBlobBasicInfo and
            // GetBlobDeepInfo take the Guid external key.
            _serializer.Serialize(blobKey);
            base.CallMethod((short)109, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out string res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 110
    /// </summary>
    /// 
    public override async Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(externalKey);
            base.CallMethod((short)110, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out BlobDeepInfo res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 111
    /// </summary>
    /// 
    public override async Task<long> GetBlobSize(BlobKey blobKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The BlobKey is serialized as a single value. The reply is read as a long.
            _serializer.Serialize(blobKey);
            base.CallMethod((short)111, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out long res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 112
    /// </summary>
    /// 
    public override async Task<List<BlobBasicInfo>> ListBlobs(int max, int skip, bool scanForLength)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // Values are written in parameter order. For example, ListBlobs(50, 100, true) writes
            // 50, then 100, then true, and sends ID 112.
            _serializer.Serialize(max);
            _serializer.Serialize(skip);
            _serializer.Serialize(scanForLength);
            base.CallMethod((short)112, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                // The list is deserialized as returned by the server. Its count is whatever the
                // server sends, with no check against max here.
                _deserializer.DeSerialize(out List<BlobBasicInfo> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 113
    /// </summary>
    /// 
    public override async Task<string> GetLastError()
    {
        base.CheckConnection();
        // GetLastError takes no arguments, so the string returned is whatever the server reports
        // for this call under ID 113.
        SerializerState ss = null;
        base.CallMethod((short)113, ss);
        using (ToClientMessage retMsg = await base.GetReplyAsync(true))
        {
            DeSerializer _deserializer = new DeSerializer(retMsg);
            _deserializer.DeSerialize(out string res);
            return res;
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 114
    /// </summary>
    /// 
    public override async Task<int> GetChunkSize(string hash)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The hash string is sent unaltered. No format check happens in the proxy.
            _serializer.Serialize(hash);
            base.CallMethod((short)114, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out int res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 115
    /// </summary>
    /// 
    public override async Task<bool> Flush()
    {
        base.CheckConnection();
        // Flush is another argument-free call and reads a single bool back.
        SerializerState ss = null;
        base.CallMethod((short)115, ss);
        using (ToClientMessage retMsg = await base.GetReplyAsync(true))
        {
            DeSerializer _deserializer = new DeSerializer(retMsg);
            _deserializer.DeSerialize(out bool res);
            return res;
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 116
    /// </summary>
    /// 
    public override async Task<bool> Upgrade(Guid externalKey, BlobKey blobKey, long length, string userProperty)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // Upgrade and BindExternalKey write the same four values in the same order (Guid,
            // BlobKey, long, string). Only their IDs, 116 and 126, tell the server which operation
            // to run.
            _serializer.Serialize(externalKey);
            _serializer.Serialize(blobKey);
            _serializer.Serialize(length);
            _serializer.Serialize(userProperty);
            base.CallMethod((short)116, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out bool res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 117
    /// </summary>
    /// 
    public override async Task<List<KeyValuePair<string, int>>> GetNextLevelHashList(List<string> parentList)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // GetNextLevelHashList and GetNextLevelHashSet send the same List<string> argument.
            // They differ in ID (117 versus 119) and in whether the reply is read as a List or a
            // HashSet.
            _serializer.Serialize(parentList);
            base.CallMethod((short)117, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out List<KeyValuePair<string, int>> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 118
    /// </summary>
    /// 
    public override async Task<List<string>> GetLevel0List(BlobKey parentKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // GetLevel0List takes a BlobKey, unlike the neighbouring hash-list calls that take a
            // list of strings.
            _serializer.Serialize(parentKey);
            base.CallMethod((short)118, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out List<string> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 119
    /// </summary>
    /// 
    public override async Task<HashSet<KeyValuePair<string, int>>> GetNextLevelHashSet(List<string> parentList)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(parentList);
            base.CallMethod((short)119, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                // The reply must have been encoded as a set of string/int pairs for this
                // DeSerialize overload to read it.
                _deserializer.DeSerialize(out HashSet<KeyValuePair<string, int>> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 120
    /// </summary>
    /// 
    public override async Task<byte[]> GetChunk(string hash)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // GetChunk fetches one chunk by hash under ID 120. GetChunks sends a whole set of
            // hashes in one request under ID 121.
            _serializer.Serialize(hash);
            base.CallMethod((short)120, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out byte[] res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 121
    /// </summary>
    /// 
    public override async Task<Dictionary<string, byte[]>> GetChunks(HashSet<string> hashes)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(hashes);
            base.CallMethod((short)121, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                // The dictionary is read as sent. Missing or extra hashes relative to the request
                // are not checked here.
                _deserializer.DeSerialize(out Dictionary<string, byte[]> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 122
    /// </summary>
    /// 
    public override async Task<string> PutChunk(byte[] chunk)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // PutChunk sends one chunk and reads back a single string.
            _serializer.Serialize(chunk);
            base.CallMethod((short)122, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out string res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 123
    /// </summary>
    /// 
    public override async Task<List<string>> PutChunks(List<byte[]> chunks)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The whole list of chunks goes into one request, so the payload size grows with the
            // total chunk bytes.
            _serializer.Serialize(chunks);
            base.CallMethod((short)123, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out List<string> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 124
    /// </summary>
    /// 
    public override async Task<Dictionary<string, bool>> PutChunksEx(Dictionary<string, byte[]> chunksWithHash)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // PutChunksEx sends a hash-to-bytes dictionary and reads back a hash-to-bool
            // dictionary.
            _serializer.Serialize(chunksWithHash);
            base.CallMethod((short)124, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out Dictionary<string, bool> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 125
    /// </summary>
    /// 
    public override async Task IncrementRefCount(HashSet<string> chunkIncMap)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // The set is sent as one argument under ID 125.
            _serializer.Serialize(chunkIncMap);
            base.CallMethod((short)125, _serializer.TakeStateOwnership());
            // Even with no result to read, the reply is awaited and disposed. The task therefore
            // completes only after the server has answered.
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 126
    /// </summary>
    /// 
    public override async Task<bool> BindExternalKey(Guid externalKey, BlobKey blobKey, long blobLength, string userProperty)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(externalKey);
            _serializer.Serialize(blobKey);
            _serializer.Serialize(blobLength);
            // userProperty is the last of the four values, matching the order used by Upgrade.
            _serializer.Serialize(userProperty);
            base.CallMethod((short)126, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out bool res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 127
    /// </summary>
    /// 
    public override async Task UnBindExternalKey(Guid externalKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(externalKey);
            base.CallMethod((short)127, _serializer.TakeStateOwnership());
            // As with IncrementRefCount, the empty using block still waits for and disposes the
            // reply before the task completes.
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 128
    /// </summary>
    /// 
    public override async Task<Dictionary<int, List<KeyValuePair<string, int>>>> Dump(BlobKey blobKey)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            _serializer.Serialize(blobKey);
            base.CallMethod((short)128, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                // The result is a dictionary keyed by int whose values are lists of string/int
                // pairs, read in one DeSerialize call.
                _deserializer.DeSerialize(out Dictionary<int, List<KeyValuePair<string, int>>> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 129
    /// </summary>
    /// 
    public override async Task<List<string>> PutChunk_Update_From_Grpc_Version(List<byte[]> chunks)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // This method uses the same argument and result types as PutChunks (ID 123) but is
            // sent as ID 129, so the server runs a separate handler.
            _serializer.Serialize(chunks);
            base.CallMethod((short)129, _serializer.TakeStateOwnership());
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
                DeSerializer _deserializer = new DeSerializer(retMsg);
                _deserializer.DeSerialize(out List<string> res);
                return res;
            }
        }
    }

    /// <summary>
    /// Proxy method to the server .
    /// @id 130
    /// </summary>
    /// 
    public override async Task SetLogContext(string contextKey, string contextValue)
    {
        base.CheckConnection();
        using (Serializer _serializer = new Serializer())
        {
            // contextKey is written before contextValue, and both strings travel in one request
            // under ID 130.
            _serializer.Serialize(contextKey);
            _serializer.Serialize(contextValue);
            base.CallMethod((short)130, _serializer.TakeStateOwnership());
            // The reply carries no result but is still awaited, so the call completes only after
            // the server has answered.
            using (ToClientMessage retMsg = await base.GetReplyAsync(true))
            {
            }
        }
    }

    #endregion
    #region Internal or protected methods

    protected override void Dispose(bool disposing)
    {
        // Disconnecting only on explicit disposal, and only while connected, avoids a network call
        // during finalization or on an already closed link.
        if (disposing && base.IsConnected())
        {
            // DisConnect runs before base.Dispose, so the base object still exists while the
            // connection is torn down.
            DisConnect(true);
        }

        // base.Dispose runs on every path, whether or not a disconnect was attempted.
        base.Dispose(disposing);
    }


    #endregion
}
