/*
 * Stores and retrieves large blobs as deduplicated chunks held in a chunk store, and binds caller
 * GUIDs (external keys) to the resulting chunk trees. The store connection is opened lazily: most
 * public methods first run CheckDbConnectionAsync, which connects on demand, and they throw
 * DrapiServerException when the store cannot be reached. Writing follows BeginStore, then any
 * number of AppendStore calls, then StoreFinal, all feeding one Chunker actor through
 * chunkerAddress_. Reading follows BeginFetch, then repeated FetchNextPart calls that exchange
 * request and reply messages with a Fetcher actor. Connecting, deleting, idling and detaching each
 * ping a process-wide BackgroundProcess actor, which StartBackgroundProcess starts and configures.
 */
using System.Security.Cryptography;
using BlobTransfer.ChunkStore;
using BlobTransfer.DeDupStore.Impl;
using BlobTransfer.DeDupStoreApi;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Logging;
using static BlobTransfer.DeDupStore.Impl.BackgroundProcess;
using static BlobTransfer.DeDupStore.Impl.BackgroundProcess.ConfigMessage;

namespace BlobTransfer.DeDupStore;

/// <summary>
/// Disposing an instance runs DisConnectAsync, which flushes the chunk store and tears down any
/// chunker or fetcher that is still alive.
/// </summary>
public class DeDupStore : IDeDupStore, IAsyncDisposable
{
    /// <summary>
    /// The run context of parentLogger is copied in by the constructor, and the same context is
    /// handed to the chunk store and to each new Chunker.
    /// </summary>
    private readonly ALog alog_ = new("DeDupStore");
    /// <summary>
    /// Supplies the settings passed to DeDupUtils.GetChunkStoreFromConfig and the cancellation
    /// token given to every Chunker this instance creates.
    /// </summary>
    private Config config_;
    /// <summary>
    /// Stays null until ConnectToDbAsync succeeds and is set back to null by DisConnectAsync;
    /// methods use it with ! only after CheckDbConnectionAsync has returned true.
    /// </summary>
    private ChunkStore.ChunkStore? chunkStore_;
    /// <summary>
    /// Holds the reason the last connect attempt failed; GetLastErrorInternal reports it while
    /// chunkStore_ is null, and CheckDbConnectionAsync copies it into lastErrMsg_ when the store is
    /// not Ready.
    /// </summary>
    private string notConnectedExceptionMessage_ = "";

    /// <summary>
    /// Most operations clear this at their start; when it is non-empty it takes precedence over the
    /// chunk store's own last error.
    /// </summary>
    private String lastErrMsg_ = "";

    /// <summary>
    /// The chunker and its address are created together in DoAppend and cleared together by
    /// BeginStore, a successful StoreFinalAsync, or a chunker that has stopped.
    /// </summary>
    public Chunker? chunker_;
    public Address? chunkerAddress_;
    /// <summary>
    /// Counts the bytes of non-null blobs the chunker has accepted since BeginStore last reset it
    /// to zero.
    /// </summary>
    public long numStoredBytes_;

    /// <summary>
    /// Set by BeginFetch and cleared by DisConnectAsync or by a FetchNextPart timeout;
    /// FetchNextPart refuses to run while either field is null.
    /// </summary>
    public Fetcher? fetcher_;
    public Address? fetcherAddress_;

    /// <summary>
    /// No connection is opened here; the first operation that calls CheckDbConnectionAsync opens
    /// it.
    /// </summary>
    public DeDupStore(Config config, ALog parentLogger)
    {
        config_ = config;
        alog_.InheritRunContext(parentLogger);
        alog_.LogTrace($"DeDupStore(). config_.cancellationToken.GetHashCode: {config_.cancellationToken.GetHashCode()}.");
    }

    /// <summary>
    /// This is not a passive query: while disconnected it attempts a connection, and it returns
    /// true only when the store exists and reports Ready.
    /// </summary>
    public async Task<bool> IsConnectedAsync()
    {
        var returnStatus = await CheckDbConnectionAsync();
        return returnStatus;
    }

    /// <summary>
    /// The flush runs first so the store can write out anything it still holds before its reference
    /// is dropped, and each actor is stopped before it is disposed.
    /// </summary>
    public async Task DisConnectAsync()
    {
        alog_.LogDebug("BlobTransfer.DeDupStore.DisConnectAsync()");
        if (chunkStore_ != null) await chunkStore_.FlushAsync();

        if (chunker_ != null)
        {
            await chunker_.StopAsync();
            await chunker_.DisposeAsync();
        }
        if (fetcher_ != null)
        {
            await fetcher_.StopAsync();
            await fetcher_.DisposeAsync();
        }

        chunker_ = null;
        fetcher_ = null;
        chunkStore_ = null;
    }

    /// <summary>
    /// Returns false rather than throwing: either a null store or an exception ends the attempt,
    /// and an exception's message is recorded in both error fields.
    /// </summary>
    public async Task<bool> ConnectToDbAsync()
    {
        lastErrMsg_ = ""; 
        notConnectedExceptionMessage_ = "";
        try
        {
            chunkStore_ = await DeDupUtils.GetChunkStoreFromConfig(config_);

            if (chunkStore_ == null)
            {
                notConnectedExceptionMessage_ = lastErrMsg_;
                alog_.LogError(notConnectedExceptionMessage_);
                return false;
            };

            // The store shares this instance's run context, so its log lines carry the same keys.
            chunkStore_.SetLogContext(alog_.GetRunContext());
                
            alog_.LogInformation($"ConnectToDb: Connected OK. IsMongo: {chunkStore_ is MongoChunkStore}");

            // Every successful connect pings the background process.
            DereferenceOutdatedExternalKeys();
            return true;
        }
        catch (Exception e)
        {
            notConnectedExceptionMessage_ = e.Message;
            lastErrMsg_ = e.Message;
            alog_.LogError(notConnectedExceptionMessage_);
        }
        return false;
    }

    /// <summary>
    /// Chooses the message by precedence. While disconnected it returns the connect failure or a
    /// fixed text; once connected it returns lastErrMsg_ when set, and otherwise the store's own
    /// last error. For example, after a failed MarkExternalKeyDeleted, lastErrMsg_ holds the
    /// store's message, and that message is returned.
    /// </summary>
    private string GetLastErrorInternal()
    {
        if (chunkStore_ == null)
        {
            if (notConnectedExceptionMessage_.Length > 0)
            {
                return notConnectedExceptionMessage_;
            }
            return "Not connected to local chunkStore.";
        }
        if (lastErrMsg_.Length > 0)
        {
            return lastErrMsg_;
        }
        return chunkStore_.GetLastError();
    }

    /// <summary>
    /// Wraps the synchronous lookup because the interface exposes it as a Task.
    /// </summary>
    public Task<String> GetLastError()
    {
        return Task.FromResult(GetLastErrorInternal());
    }


    /// <summary>
    /// Blocks the calling thread on the async start and on the address lookup, so it can be called
    /// from synchronous code. The actor is registered under the name "BackgroundProcess", which
    /// DereferenceOutdatedExternalKeys and StopBackgroundProcess look up again.
    /// </summary>
    public static bool StartBackgroundProcess(ImplConfig config)
    {
        {
            // The inner block confines this throwaway logger to the single log line.
            var alog = new ALog("static");
            alog.LogInformation("StartBackgroundProcess()");
        }
        var backgroundProcessStore = UniqueActorStore<BackgroundProcess>.Instance;

        backgroundProcessStore.StartAsync("BackgroundProcess").GetAwaiter().GetResult();


        var address = backgroundProcessStore.GetAddressAsync("BackgroundProcess").GetAwaiter().GetResult();
        // The settings reach the actor as a mailbox message once it has started, not through its
        // constructor.
        address.Send(new ConfigMessage() { config= config.ddConfig});

        return false;
    }

    /// <summary>
    /// Stops the singleton actor that StartBackgroundProcess started, found through the same
    /// UniqueActorStore instance.
    /// </summary>
    public static void StopBackgroundProcess()
    {
        {
            var alog = new ALog("static");
            alog.LogInformation("StopBackgroundProcess()");
        }

        var backgroundProcessStore = UniqueActorStore<BackgroundProcess>.Instance;

        backgroundProcessStore.Stop();
    }

    /// <summary>
    /// Starts a new store from an empty state by discarding any chunker left over from an
    /// unfinished store. firstBlob is passed to DoAppend unchanged, so a null here reaches the
    /// chunker as an AddBlockMessage with a null block.
    /// </summary>
    public async Task<bool> BeginStore(byte[]? firstBlob)
    {
        alog_.LogDebug("BeginStore");
        lastErrMsg_ = "";
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        // The chunker is stopped before disposal and its address is disposed separately; both
        // fields are then nulled so that DoAppend builds a fresh chunker.
        if (chunker_ != null)
        {
            await chunker_.StopAsync();
            await chunker_.DisposeAsync();
        }
        if (chunkerAddress_ != null)
        {
            await chunkerAddress_.DisposeAsync();
        }

        chunker_ = null;
        chunkerAddress_ = null;

        numStoredBytes_ = 0;
        var retVal = await DoAppend(firstBlob);
        return retVal;
    }
    //==========================================
    public async Task<bool> AppendStore(byte[]? nextBlob)
    {
        alog_.LogDebug("AppendStore");
        lastErrMsg_ = "";
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var returnStatus = await DoAppend(nextBlob);
        if (!returnStatus) return false;
        return true;
    }

    //===============================
    public async Task<Ralneren.DeDupStore.StoreReport?> StoreFinalAsync(byte[]? finalBlob, String userProperty = "", bool doBind = true)
    {
        lastErrMsg_ = "";
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        // With no chunker and no final blob, nothing has been appended since the last BeginStore
        // or successful store.
        if ((chunker_ == null) && (finalBlob == null))
        {
            return MakeStoreReport("No blobs provided!");
        }

        // When finalBlob is null, this append itself sends the null block, so the separate
        // finalize step below is skipped. Otherwise the data goes first and a null block follows.
        var appendSuccess = await DoAppend(finalBlob);
        if (!appendSuccess)
        {
            return MakeStoreReport("Failed to add final blob to chunker.");
        }

        alog_.LogDebug($"StoreFinalAsync. Num bytes in Blob: {numStoredBytes_}");

        // DoAppend can null both fields when it finds the chunker stopped, so they are checked
        // again after the append.
        if ((chunker_ == null) || (chunkerAddress_ == null))
        {
            return MakeStoreReport("Failed to initialize Chunker!");
        }

        if (finalBlob != null)
        {
            // signal finalize
            if (!await DoAppend(null))
            {
                return MakeStoreReport("Failed finalize chunking process.");
            }
        }

        var retVal = await chunker_.WaitForEndResult(userProperty, doBind);

        if (retVal == null)
        {
            return MakeStoreReport("Store Failed. Chunker return NULL.");
        }
        // A result is treated as failed if it has an empty hash, a negative level, or an empty
        // blobHash; the chunker's errMsg is quoted in the report.
        if ((retVal.blobKey.hash.Length == 0) || (retVal.blobKey.level < 0) || (retVal.blobHash.Length == 0))
        {
            return MakeStoreReport("Store Failed or was Interrupted (" + retVal.errMsg + ").");
        }
         
        // Reads the size back through the chunk tree to confirm the stored blob can be resolved.
        // GetBlobSizeAsync returns -1 on failure, which leads to one FlushAsync and one more read,
        // and a second negative result fails the store.
        var blobSize = await GetBlobSizeAsync(retVal.blobKey);
        if (blobSize < 0)
        {
            alog_.LogWarning("Readback Size Failed. Flush and retry.");
            await chunkStore_!.FlushAsync();
            var blobSizeAfterFlush = await GetBlobSizeAsync(retVal.blobKey);
            if (blobSizeAfterFlush < 0)
            {
                return MakeStoreReport("Store Failed. Readback Size Failed!).");
            }
        }

        // The chunker is released only on this success path. After a failure it stays assigned
        // until the next BeginStore stops and disposes it.
        await chunker_.DisposeAsync();
        chunker_ = null;

        await chunkerAddress_.DisposeAsync();
        chunkerAddress_ = null;

        alog_.LogDebug("StoreFinalAsync return externalKey: " + retVal.externalKey.ToString() + ", blobHash: " + retVal.blobHash);
        return retVal;
    }



    /// <summary>
    /// Same as StoreFinalAsync with binding enabled.
    /// </summary>
    public async Task<Ralneren.DeDupStore.StoreReport?> StoreFinal(byte[] finalBlob, string userProperty = "")
    {
        alog_.LogDebug("StoreFinal");

        var retVal = await StoreFinalAsync(finalBlob, userProperty, true);
        return retVal;
    }

    /// <summary>
    /// Passes doBind false and an empty userProperty to the chunker.
    /// </summary>
    public async Task<Ralneren.DeDupStore.StoreReport?> StoreFinalNoBinding(byte[]? finalBlob)
    {
        alog_.LogDebug("StoreFinal");

        var retVal = await StoreFinalAsync(finalBlob, userProperty: "", false);
        return retVal;
    }

    //=========================
    public async Task<Boolean> DeleteBlob(Guid externalKey, double delayDeleteInDays)
    {
        var externalKeyStr = externalKey.ToString();
        alog_.LogInformation("DeleteBlob {0}, {1}", externalKeyStr, delayDeleteInDays);
               
        lastErrMsg_ = "";
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        // When this returns false, the store's own error is copied into lastErrMsg_ so
        // GetLastError reports it.
        var retVal = await chunkStore_!.MarkExternalKeyDeleted(externalKey.ToByteArray(), delayDeleteInDays);
        if (!retVal)
        {
            lastErrMsg_ = chunkStore_.GetLastError();
            return false;
        }

        DereferenceOutdatedExternalKeys();
        return retVal;
    }
    //============
    public async Task<Boolean> Flush()
    {
        alog_.LogDebug("Flush");
        lastErrMsg_ = "";
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retContent = await chunkStore_!.FlushAsync();
        return retContent;
    }
    //=========================
    public async Task<Boolean> BeginFetch(Guid externalKey)
    {
        alog_.AddRunContext("Key", externalKey);

        alog_.LogDebug("BeginFetch");
        lastErrMsg_ = "";
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        if (fetcher_ != null)
        {
            await fetcher_.StopAsync();
        }

        fetcher_ = await Fetcher.Create(chunkStore_!, externalKey);
        if (fetcher_ == null) return false;

        fetcherAddress_ = fetcher_.GetAddress();

        return true;
    }
    //=========================
    public async Task<Ralneren.DeDupStore.FetchPartReport> FetchNextPart()
    {
        alog_.LogTrace("FetchNextPart");
        lastErrMsg_ = "";

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retVal = new Ralneren.DeDupStore.FetchPartReport();
        retVal.status = Ralneren.DeDupStore.FetchPartReport.Status.UNDEFINED;

        // Both the fetcher and its address must exist; a timeout below nulls fetcher_, so later
        // calls end here until BeginFetch runs again.
        if ((fetcher_ == null) || (fetcherAddress_ == null))
        {
            lastErrMsg_ = "No Fetch job started.";
            retVal.errMsg = lastErrMsg_;
            return retVal;
        }

        var ourAddress = new Address(1);

        var request = new FetchRequest();
        request.fetchCollector = ourAddress;
        request.waitForLevel0List = 10000;
        request.waitForNextPartBlock = 500;
        fetcherAddress_.Send(request);

        var message = await ourAddress.WaitAsync(milliSec: 60000);
        var reply = message as FetchReply;

        // A timeout, or a reply of any type other than FetchReply, stops the fetcher and clears
        // it, which ends this fetch job.
        if (reply == null)
        {
            retVal.status = Ralneren.DeDupStore.FetchPartReport.Status.UNDEFINED;
            lastErrMsg_ = "Failed to Fetch next part of the Blob. Timeout while waiting for Next Part!";
            retVal.errMsg = lastErrMsg_;
            alog_.LogError(lastErrMsg_);

            await fetcher_!.StopAsync();
            fetcher_ = null;
            return retVal;
        }
        retVal.status = reply.status;
        if ((reply.status == Ralneren.DeDupStore.FetchPartReport.Status.DONE) || (reply.status == Ralneren.DeDupStore.FetchPartReport.Status.OK))
        {
            // Exactly Count bytes are copied out of the pooled array into a new one before the
            // pooled buffer is handed back, so the result does not share memory with a buffer that
            // will be reused.
            retVal.blobPart = new byte[reply.blobPart.Count];
            Array.Copy(reply.blobPart.Array!, retVal.blobPart, reply.blobPart.Count);
            reply.blobPart.Dispose(); // Put it back in the pool
            reply.blobPart = null;

            alog_.LogDebug($"FetchNextPart return blobPart with size: {retVal.blobPart.Length}.");
            return retVal;
        }
        // Not an error: lastErrMsg_ is left empty and the fetcher stays in place, so the caller
        // can call again.
        if (reply.status == Ralneren.DeDupStore.FetchPartReport.Status.TEMPORARY_UNAVAILABLE)
        {
            retVal.errMsg = reply.errMsg;
            alog_.LogDebug("Fetcher is preparing data: " + retVal.errMsg + ".");
            return retVal;
        }

        // The fetcher's own message is used when it gives one, and a fixed text about a missing
        // chunk is used otherwise.
        if (reply.status == Ralneren.DeDupStore.FetchPartReport.Status.NOT_COMPLETE)
        {
            if (reply.errMsg.Length > 0)
            {
                lastErrMsg_ = reply.errMsg;
            } else
            {
                lastErrMsg_ = "Unable to Fetch complete Blob. At least one missing chunk.";
            }
            retVal.errMsg = lastErrMsg_;
            alog_.LogWarning(lastErrMsg_);
            return retVal;
        }

        // ERROR, and NOT_ONLINE
        lastErrMsg_ = "Error in fetching part of Blob: " + chunkStore_!.GetLastError() + ".";
        retVal.errMsg = lastErrMsg_;
        alog_.LogError(lastErrMsg_);
        return retVal;
        
    }

    //==============
    public async Task<Ralneren.DeDupStore.BlobBasicInfo?> GetBlobBasicInfo(Guid externalKey, Boolean scanForLength)
    {
        // The key is logged in Base64 of its 16 GUID bytes, not in GUID text form.
        alog_.LogDebug("GetBlobBasicInfo " + Convert.ToBase64String(externalKey.ToByteArray()));

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";

        var utils = new DeDupUtils(chunkStore_!);

        var topKeyInfo = await chunkStore_!.GetTopKeyInfo(externalKey.ToByteArray());

        if (topKeyInfo.blobLevel < 0)
        {
            lastErrMsg_ = "GetBlobInfo: Key not found: " + externalKey.ToString() + ".";
            alog_.LogInformation(lastErrMsg_);
            return null;
        }

        var retVal = new Ralneren.DeDupStore.BlobBasicInfo()
        {
            createTime = topKeyInfo.createTime,
            blobKey = new Ralneren.DeDupStore.BlobKey()
            {
                level = topKeyInfo.blobLevel,
                hash = topKeyInfo.blobKey,
            },
            externalKey = externalKey,
            lastAccessTime = topKeyInfo.lastAccessTime,

            userProperty = topKeyInfo.userProperty,
        };

        if (scanForLength)
        {
            retVal.length = await GetBlobSize(retVal.blobKey);
        }
        else
        {
            retVal.length = topKeyInfo.length;
        }

        // If the key exists but its tree cannot be sized, the info is still returned, with the
        // blob key blanked to hash "" and level -1, so callers can tell this case apart from a
        // missing key, which returns null.
        if (scanForLength && (retVal.length < 0))
        {
            lastErrMsg_ = "GetBlobInfo: Key (" + externalKey.ToString() + ") found, but Blob still not available. DB inconsistent!";
            alog_.LogError(lastErrMsg_);
            retVal.blobKey.hash = "";
            retVal.blobKey.level = -1;
            return retVal;
        }
        await chunkStore_!.UpdateLastAccessTime(externalKey.ToByteArray());

        alog_.LogInformation("GetBlobInfo: Info Ok for {0}. Length: {1}.", externalKey.ToString(), retVal.length);
        return retVal;
    } 
    //================
    public async Task<Ralneren.DeDupStore.BlobDeepInfo?> GetBlobDeepInfo(Guid externalKey)
    {
        alog_.LogDebug("GetBlobBasicInfo " + Convert.ToBase64String(externalKey.ToByteArray()));

        var blobInfo = await GetBlobBasicInfo(externalKey, scanForLength: false);
        if (blobInfo == null) return null;

        var blobKey = blobInfo.blobKey;
        var topList = new List<string>() { blobKey.hash };

        var utils = new DeDupUtils(chunkStore_!);
        var (success, level0Hashes, numFoundLevelHashes) = await utils.GetLevel0List(blobKey.level, topList);

        if (!success)
        {
            lastErrMsg_ = $"GetBlobInfo: Failed to load blob hashlist for key: ({blobKey.level}:{blobKey.hash})";
            alog_.LogInformation(lastErrMsg_);
            return null;
        }

        var info = new ChunkStore.ChunkStore.InternalBlobInfo();

        // FetchBlobsAsync is given this info object, and its length and incrementalHash are read
        // once the call returns.
        info.incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var blobLoadSuccess = await chunkStore_!.FetchBlobsAsync(level0Hashes, info);

        if (!blobLoadSuccess)
        {
            lastErrMsg_ = $"GetBlobInfo: Failed to load all chunks for key: ({blobKey.level}:{blobKey.hash})";
            alog_.LogInformation(lastErrMsg_);
            return null;
        }
        blobInfo.length = info.length;

        var retVal = new Ralneren.DeDupStore.BlobDeepInfo()
        {
            basicInfo = blobInfo,
            blobHash = Convert.ToBase64String(info.incrementalHash.GetHashAndReset()),
            numChunks = level0Hashes.Count,
            numLevel0Chunks = level0Hashes.Count,
        };

        return retVal;
    }

    //===============================
    public async Task<string> GetBlobHash(Ralneren.DeDupStore.BlobKey blobKey)
    {
        alog_.LogDebug($"GetBlobHash ({blobKey.level}:{blobKey.hash})");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }
        var topList = new List<string>() { blobKey.hash };

        var utils = new DeDupUtils(chunkStore_!);
        var (success, level0Hashes, numFoundLevelHashes) = await utils.GetLevel0List(blobKey.level, topList);

        if (!success)
        {
            lastErrMsg_ = $"GetBlobInfo: Failed to load blob hashlist for key: ({blobKey.level}:{blobKey.hash})";
            alog_.LogInformation(lastErrMsg_);
            return "";
        }

        var info = new ChunkStore.ChunkStore.InternalBlobInfo();

        info.incrementalHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var blobLoadSuccess = await chunkStore_!.FetchBlobsAsync(level0Hashes, info);

        if (!blobLoadSuccess)
        {
            lastErrMsg_ = $"GetBlobInfo: Failed to load all chunks for key: ({blobKey.level}:{blobKey.hash})";
            alog_.LogInformation(lastErrMsg_);
            return "";
        }
        var retVal = info.incrementalHash.GetHashAndReset();
        if ((retVal == null) || (retVal.Length == 0))
        {
            return "";
        }
        return Convert.ToBase64String(retVal);
    }
    //===============
    private async Task<long> GetBlobSizeAsync(Ralneren.DeDupStore.BlobKey blobKey)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var utils = new DeDupUtils(chunkStore_!);

        var topList = new List<string>() { blobKey.hash };

        var (success, level0Hashes, numFoundLevelHashes) = await utils.GetLevel0List(blobKey.level, topList);

        if (!success)
        {
            lastErrMsg_ = $"GetBlobSizeAsync: Failed to load chunks for key: ({blobKey.level}:{blobKey.hash})";
            alog_.LogInformation(lastErrMsg_);
            return -1;
        }

        var retVal = await chunkStore_!.FetchBlobSize(level0Hashes.ToArray());
        alog_.LogDebug("GetBlobSizeAsync: {0}", retVal);
        return retVal;
    }
    //=================
    public async Task<long> GetBlobSize(Ralneren.DeDupStore.BlobKey blobKey)
    {
        var retVal = await GetBlobSizeAsync(blobKey);
        return retVal;
    }

    //=================
    public async Task<List<Ralneren.DeDupStore.BlobBasicInfo>> ListBlobs(int max, int skip, bool scanForLength)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var list = await chunkStore_!.GetTopKeys(ChunkStore.ChunkStore.TopKeyCategory.SUCCESS, maxNum: max, skip: skip);
        var retVal = new List<Ralneren.DeDupStore.BlobBasicInfo>(list.Count);

        foreach (var listRow in list)
        {
            var topKeyInfo = listRow.Value;
            if (topKeyInfo.externalKey.Length == 16)
            {
                var basicInfo = new Ralneren.DeDupStore.BlobBasicInfo()
                {
                    blobKey = new Ralneren.DeDupStore.BlobKey()
                    {
                        hash = topKeyInfo.blobKey,
                        level = topKeyInfo.blobLevel
                    },
                    createTime = topKeyInfo.createTime,
                    lastAccessTime = topKeyInfo.lastAccessTime,
                    userProperty = topKeyInfo.userProperty,
                    externalKey = new Guid(topKeyInfo.externalKey),
                    deleteTime = topKeyInfo.deleteTime,
                    length = topKeyInfo.length
                };
                if (scanForLength)
                {
                    basicInfo.length = await GetBlobSize(basicInfo.blobKey);
                }

                retVal.Add(basicInfo);
            }
        }

        return retVal;
    }
    //=================
    public async Task<List<KeyValuePair<string, int>>> GetNextLevelHashList(List<string> parentList)
    {
        alog_.LogTrace("GetNextLevelHashList");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
        var utils = new DeDupUtils(chunkStore_!);
        var retVal = await utils.GetNextLevelHashList(parentList);

        return retVal;
    }

    //================
    public async Task<List<string>?> GetLevel0List(Ralneren.DeDupStore.BlobKey parentKey)
    {
        alog_.LogInformation("GetLevel0List");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";

        var utils = new DeDupUtils(chunkStore_!);

        var (status,retVal, numFoundLevelHashes) = await utils.GetLevel0List(parentKey.level, new List<string>() { parentKey.hash });

        return retVal;
    }
    //================
    public async Task<HashSet<KeyValuePair<string, int>>> GetNextLevelHashSet(List<string> parentList)
    {
        alog_.LogInformation("GetNextLevelHashSet");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";

        var utils = new DeDupUtils(chunkStore_!);

        var retVal = await utils.GetNextLevelHashSet(parentList);

        return retVal;
    }

    //================
    public async Task<Boolean> ChunkExist(string hash)
    {
        alog_.LogDebug("ChunkExist");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retVal = await chunkStore_!.Exist(hash);
        
        return retVal;
    }
    //================
    public async Task<Int32> GetChunkSize(string hash)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
       
        var retVal = await chunkStore_!.FetchBlobSize(hash);

        return (int)retVal;
    }

    //===================
    public async Task<Boolean> UpgradeAsync(Guid externalKey, Ralneren.DeDupStore.BlobKey blobKey, Int64 length, String userProperty)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
        var externalKeyStr = externalKey.ToString();
            
        if ((blobKey.level < 0) || (blobKey.hash.Length == 0)) return false;

        alog_.LogInformation($"UpgradeAsync(externalKeyStr) --> ({blobKey.level} : {blobKey.hash})");

        var topKeyInfo = await chunkStore_!.GetTopKeyInfo(externalKey.ToByteArray());

        // Already bound, just confirm
        if ((topKeyInfo.blobLevel == blobKey.level) && (topKeyInfo.blobKey == blobKey.hash) && (topKeyInfo.deleteTime.Length == 0))
        {
            lastErrMsg_ = $"Upgrade: Key({externalKeyStr}) already bound to BlobKey({blobKey.level}:{blobKey.hash})";
            alog_.LogInformation(lastErrMsg_);
            return true;
        }

        // Handle the Undelete situation
        if ((topKeyInfo.blobLevel == blobKey.level) && (topKeyInfo.blobKey == blobKey.hash) && (topKeyInfo.deleteTime.Length > 0))
        {
            var bindResult = await chunkStore_!.BindExternalKey(externalKey.ToByteArray(), blobKey.hash, blobKey.level, length, userProperty);
            return bindResult;
        }

        if (topKeyInfo.blobLevel >= 0)
        {
            lastErrMsg_ = $"Upgrade: Key({externalKeyStr}) already bound to a different BlobKey({topKeyInfo.blobLevel}:{topKeyInfo.blobKey})";
            alog_.LogError(lastErrMsg_);
            return false;
        }

        // Walks the tree top-down one level per pass. For level 2: pass 2 raises {top}, then loads
        // its level-1 children; pass 1 raises those, then loads the level-0 hashes; pass 0 raises
        // the level-0 hashes and loads nothing; level becomes -1 and the loop ends.
        int level = blobKey.level;
        var thisLevelKeyList = new List<string>();
        thisLevelKeyList.Add(blobKey.hash);
        // The set gives each distinct hash one increment per level, while the list keeps every
        // entry for the next-level lookup.
        var thisLevelKeySet = new HashSet<string>();
        thisLevelKeySet.Add(blobKey.hash);

        while (level >= 0)
        {
            await chunkStore_!.ChangeRefCount(thisLevelKeySet, false);

            if (level > 0)
            {
                // Must update REF count for all level (Level -1--> N). 
                // Level0 is the last chunks, and will be handled separately
                var nextLevelHashes = await GetNextLevelHashList(thisLevelKeyList);
                if (nextLevelHashes == null)
                {
                    lastErrMsg_ = $"Upgrade failed to obtain hashes for level {level - 1}.";
                    alog_.LogError(lastErrMsg_);
                    return false;
                }
                thisLevelKeyList.Clear();
                thisLevelKeySet.Clear();

                foreach (var levelHash in nextLevelHashes)
                {
                    if (levelHash.Value < 0)
                    {
                        lastErrMsg_ = $"Upgrade: Key({externalKeyStr}) Failed due to missing intermediate Chunk ({levelHash.Key}) on level {level - 1}.)";
                        alog_.LogError(lastErrMsg_);
                        return false;
                    }

                    thisLevelKeySet.Add(levelHash.Key);
                    thisLevelKeyList.Add(levelHash.Key);
                }
            }
            level--;
        }


        // Success needs the bind too.
        return await BindExternalKey(externalKey, blobKey, length, userProperty);
    }

    /// <summary>
    /// Any exception from UpgradeAsync is rethrown as DrapiServerException carrying only the
    /// original message.
    /// </summary>
    public async Task<Boolean> Upgrade(Guid externalKey, Ralneren.DeDupStore.BlobKey blobKey, Int64 length, String userProperty)
    {
        try
        {
            var retVal = await UpgradeAsync(externalKey, blobKey, length, userProperty);
            return retVal;
        }
        catch (Exception e)
        {
            throw new DrapiServerException(e.Message);
        }
    }

    //==================
    public async Task<byte[]> GetChunk(string hash)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retVal = await chunkStore_!.FetchBlobAsync(hash);
        alog_.LogDebug("GetChunk {0}. Hash: {1}", retVal != null ? retVal.Length : -1, hash);
        return retVal;
    }
    /// <summary>
    /// Hashes the bytes locally with the store's hash function; the store is only checked for a
    /// connection, not read.
    /// </summary>
    [Obsolete]
    public async Task<String> GetHashAsync(byte[] blob)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
        var retVal = ChunkStore.ChunkStore.ComputeHashStr(blob);
        return retVal;
    }

    [Obsolete]
    public String GetHash(byte[] blob)
    {
        throw new NotImplementedException("GetHash (sync version) is not supported for server side code.");
    }

    public async Task<byte[]?> GetChunkAsync(string hash)
    {
        alog_.LogDebug("GetChunkAsync");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retVal = await chunkStore_!.FetchBlobAsync(hash);
        return retVal;
    }
    //================
    public async Task<string> PutChunk(byte[]? chunk)
    {
        alog_.LogDebug("PutChunk");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var (success, isNew, retKey) = await chunkStore_!.StoreBlobAsync(chunk);
        if (!success)
        {
            return "";
        }
        return retKey;
    }

    //===================

    public async Task<Dictionary<String, byte[]?>> GetChunks(HashSet<String> hashes)
    {
        alog_.LogDebug("GetChunks");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
        var hashList = new List<string>(hashes.Count);
        foreach (var hash in hashes)
        {
            hashList.Add(hash);
        }

        var retVal = await chunkStore_!.FetchBlobsAsync(hashList);
        return retVal;
    }
    //======================
    public async Task<Dictionary<String, byte[]?>> GetChunksAsync(HashSet<String> hashes)
    {
        alog_.LogDebug("GetChunksAsync");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
        var hashList = new List<string>(hashes.Count);
        foreach (var hash in hashes)
        {
            hashList.Add(hash);
        }

        var retVal = await chunkStore_!.FetchBlobsAsync(hashList);
        return retVal;
    }

    //===================
    public async Task<Dictionary<string, bool>?> PutChunksExAsync(Dictionary<string, byte[]?> chunksWithHash)
    {
        alog_.LogTrace("PutChunksExAsync. Num: {0}.", chunksWithHash.Count);

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retVal = await chunkStore_!.StoreMultiBlob(chunksWithHash);
        return retVal;
    }
    //================
    public async Task<Dictionary<string, bool>?> PutChunksExAsync(List<byte[]?> chunks)
    {
        alog_.LogDebug("PutChunksExAsync. Num: {0}.", chunks.Count);

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";
        var chunksWithHash = new Dictionary<string, byte[]?>(chunks.Count);
        var shaAlgorithm = SHA256.Create();
        foreach (var chunk in chunks)
        {
            var hash = ChunkStore.ChunkStore.ComputeHashStr(chunk, shaAlgorithm);
            chunksWithHash[hash] = chunk;
        }
        var retVal = await chunkStore_!.StoreMultiBlob(chunksWithHash);
        return retVal;
    }

    //====================
    public async Task<List<String>?> PutChunksAsync(List<byte[]?> chunks)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        lastErrMsg_ = "";

        var stored = await PutChunksExAsync(chunks);
        if (stored == null)
        {
            return null;
        }
        var retVal = new List<string>(stored.Count);
        foreach (var addItem in stored)
        {
            retVal.Add(addItem.Key);
        }
        return retVal;
    }
    [Obsolete]
    public async Task<List<string>?> PutChunks(List<byte[]?> chunks)
    {
        var retVal = await PutChunksAsync(chunks);
        return retVal;
    }
    [Obsolete]
    public async Task<Dictionary<string, bool>?> PutChunksEx(Dictionary<string, byte[]?> chunksWithHash)
    {
        var retVal = await PutChunksExAsync(chunksWithHash);
        return retVal;
    }
    //==================
    public async Task IncrementRefCount(HashSet<string> chunkIncSet)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }
        await chunkStore_!.ChangeRefCount(chunkIncSet, decrement: false);
    }
    //===================
    public async Task<Boolean> BindExternalKey(Guid externalKey, Ralneren.DeDupStore.BlobKey blobKey, Int64 length, String userProperty)
    {
        alog_.LogInformation($"BindExternalKey: {externalKey.ToString()} --> ({blobKey.level}:{blobKey.hash})  {userProperty}");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var retVal = await chunkStore_!.GetTopKeyInfo(externalKey.ToByteArray());

        if ((retVal.blobLevel >= 0) && (retVal.blobKey.Length > 0))
        {
            if ((retVal.blobLevel != blobKey.level) || (retVal.blobKey != blobKey.hash))
            {
                alog_.LogInformation("BindExternalKey: Bind on EXISTING Key. ");
            }
            else
            {
                alog_.LogDebug($"BindExternalKey: {externalKey.ToString()} --> IDENTICAL ({blobKey.level}:{blobKey.hash})  {userProperty}");
            }
        }

        lastErrMsg_ = "";
        var bindResult = await chunkStore_!.BindExternalKey(externalKey.ToByteArray(), blobKey.hash, blobKey.level, length, userProperty);
        return bindResult;
    }

    public async Task UnBindExternalKey(Guid externalKey)
    {
        alog_.LogInformation("UnBindExternalKey: " + externalKey.ToString() + ".");

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        await chunkStore_!.UnBindExternalKey(externalKey.ToByteArray());
    }

    //================
    private async Task<Dictionary<int, List<KeyValuePair<string, int>>>> DumpLevel(int level, List<KeyValuePair<string, int>> reconstructionHashes)
    {
        if (level == 0)
        {
            var levelZeroRetVal = new Dictionary<int, List<KeyValuePair<string, int>>>();
            levelZeroRetVal[0] = reconstructionHashes;
            return levelZeroRetVal;
        }

        var utils = new DeDupUtils(chunkStore_!);
        var parentList = await utils.GetNextLevelHashList(reconstructionHashes);

        var retVal = new Dictionary<int, List<KeyValuePair<string, int>>>();
        retVal[level] = reconstructionHashes;

        var nextLevelDict = await DumpLevel(level - 1, parentList);
        foreach (var levelAndList in nextLevelDict)
        {
            retVal[levelAndList.Key] = levelAndList.Value;
        }
        return retVal;
    }

    //================
    public async Task<Dictionary<int, List<KeyValuePair<string, int>>>?> Dump(Ralneren.DeDupStore.BlobKey blobKey)
    {
        if ((blobKey.level < 0) || (blobKey.hash.Length == 0))
        {
            return null;
        }

        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }

        var topLen = await chunkStore_!.FetchBlobSize(blobKey.hash);
        if (topLen < 0) return null;

        var reconstructionHashes = new List<KeyValuePair<string, int>>();
        reconstructionHashes.Add(new KeyValuePair<string, int>(blobKey.hash, (int)topLen));

        var retVal = await DumpLevel(blobKey.level, reconstructionHashes);
        return retVal;
    }

    public async Task<List<String>?> PutChunk_Update_From_Grpc_Version(List<byte[]?> chunks)
    {
        if (!await CheckDbConnectionAsync())
        {
            throw new DrapiServerException(GetLastErrorInternal());
        }
        var hashList = await chunkStore_!.PutChunk_Update_From_Grpc_Version(chunks);
        return hashList;
    }

    /// <summary>
    /// Context keys added here stay on the logger for later calls on this instance.
    /// </summary>
    public Task SetLogContext(string contextKey, string contextValue)
    {
        alog_.AddRunContext(contextKey, contextValue);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Idle time is used only to ping the background process.
    /// </summary>
    public Task OnIdle()
    {
        DereferenceOutdatedExternalKeys();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pings the background process before disconnecting, so the ping goes out while this instance
    /// is still attached.
    /// </summary>
    public async Task OnInterfaceDetach()
    {
        alog_.LogDebug("BlobTransfer.DeDupStore.OnInterfaceDetach()");
        DereferenceOutdatedExternalKeys();
        await DisConnectAsync();
    }

    /// <summary>
    /// The constructor parameters are ignored.
    /// </summary>
    public Task OnInterfaceAttach(ReadOnlyMemory<byte> constructorParams)
    {
        alog_.LogDebug("BlobTransfer.DeDupStore.OnInterfaceAttach()");
        return Task.CompletedTask;
    }

    //=========================== Helpers ======================
    private async Task<Boolean> CheckDbConnectionAsync()
    {
        if (chunkStore_ == null)
        {
            await ConnectToDbAsync();
        }
        if (chunkStore_ == null)
        {
            return false;
        }

        if (!chunkStore_.Ready())
        {
            lastErrMsg_ = notConnectedExceptionMessage_;
            return false;
        }

        return true;
    }

    //==========================
    private async Task<Boolean> DoAppend(byte[]? blob)
    {
        // Create Chunker if needed.
        if ((chunker_ == null) || (chunkerAddress_ == null))
        {
            alog_.LogDebug("DoAppend: Create new Chunker!");
            chunker_ = new Chunker(chunkStore_!, chunkStore_! is MongoChunkStore, alog_.GetRunContext(), config_.cancellationToken);
            var started = await chunker_.StartAsync();
            if (!started)
            {
                lastErrMsg_ = "Failed to Start New Chunker.";
                alog_.LogError(lastErrMsg_);
                await chunker_.DisposeAsync();
                chunker_ = null;
                return false;
            }
            chunkerAddress_ = chunker_.GetAddress();
        }

        // Send Blob To Chunker
        var rand = new Random();
        TimeMeasure timeMeasure = new TimeMeasure();

        var abMessage = new Chunker.AddBlockMessage(blob);
        // SendAsync is retried each time the chunker does not accept the message within its 2000
        // limit. A chunker that has stopped is disposed and both fields are cleared. Once
        // timeMeasure.Get() passes 3*60*1000 = 180000, the call gives up but keeps the chunker.
        while (!await chunkerAddress_!.SendAsync(abMessage, 2000))
        {
            // Chunker did not accept the blob fast enough.
            if (!chunker_!.IsRunning())
            {
                lastErrMsg_ = "Chunker has stopped. Give up.";
                alog_.LogError(lastErrMsg_);

                await chunker_.DisposeAsync();
                await chunkerAddress_.DisposeAsync();

                chunker_ = null;
                chunkerAddress_ = null;

                return false;
            }

            if (timeMeasure.Get() > 3 * 60 * 1000)
            {
                lastErrMsg_ = "Append: Chunker Too Busy. Give up.";
                alog_.LogError(lastErrMsg_);
                return false;
            }
            alog_.LogDebug($"Append: Chunker Busy. Slowing down.... Bytes added so far: {numStoredBytes_}");
        }

        // Bytes are counted only after the chunker accepts them, and a null block adds nothing.
        if (blob != null) numStoredBytes_ += blob.Length;

        return true;
    }


    /// <summary>
    /// Besides building the failure report, it records the message in lastErrMsg_ and logs it as an
    /// error.
    /// </summary>
    private Ralneren.DeDupStore.StoreReport MakeStoreReport(string errMsg)
    {
        lastErrMsg_ = errMsg;
        alog_.LogError(lastErrMsg_);
        return new Ralneren.DeDupStore.StoreReport()
        {
            errMsg = errMsg,
            status = Ralneren.DeDupStore.StoreReport.Status.UNDEFINED
        };
    }

    /// <summary>
    /// Blocks on the address lookup, then sends a Ping without waiting for any reply.
    /// </summary>
    public void DereferenceOutdatedExternalKeys() 
    {
        var backgroundProcessStore = UniqueActorStore<BackgroundProcess>.Instance;

        var address = backgroundProcessStore.GetAddressAsync("BackgroundProcess").GetAwaiter().GetResult();
        address.Send(new Ping());
    }

    /// <summary>
    /// Subclasses can extend teardown by overriding this; the base version only disconnects.
    /// </summary>
    protected virtual async ValueTask DisposeAsyncCore()
    {
        await DisConnectAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }
    //============================
    private async Task DereferenceOutdatedKeyAsync(string blobHash, int blobLevel)
    {
        if ((blobHash.Length == 0) || (blobLevel < 0)) return;
        var utils = new DeDupUtils(chunkStore_!);

        var foundHashes = new List<string>();
        foundHashes.Add(blobHash);

        await utils.ChangeRefCountInChunks(blobLevel, foundHashes, true);

    }
}
