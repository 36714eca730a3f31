using BlobTransfer.DeDupStore;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Logging;
using Ralneren.BlobTransfer;
using Ralneren.DeDupStore;

namespace BlobTransfer.Impl;

/// <summary>
/// This node's side of the Remote interface: a peer's SyncActor, Senders and Fetchers exchange
/// chunks through it with this node's de-dup store. A sync towards this node names the top chunk
/// (SetTopLevel), then goes down one level at a time: it asks for the missing chunks
/// (GetMissingCurrentLevel), sends them (SendChunks, on any pooled connection) and asks for the
/// level below (PrepareNextLevel). At level 0 it checks the size and binds the key (Bind).
/// </summary>
public class RemoteImpl : BaseImpl
{
    private readonly RemoteConfig config_;
    private readonly LevelInfoStore levels_ = new();
    private int currentLevel_ = -1;
    private DeDupStoreClientPool? ddPool_;

    public RemoteImpl(RemoteConfig config, CancellationToken ct, ALog? parentLogger) : base(config.ddConnection, ct)
    {
        config_ = config;
        alog_ = new ALog("RemoteImpl");
        alog_.InheritRunContext(parentLogger);
    }

    /// <summary>
    /// Runs one call on a client from the de-dup store pool and hands the client back.
    /// </summary>
    private async Task<T> WithStore<T>(Func<DeDupStoreClient, Task<T>> call)
    {
        ddPool_ ??= await DeDupStoreClientPool.Create(config_.ddConnection, config_.ddTokenFunc!, cancellationToken_);
        var deDupStore = ddPool_ == null ? null : await ddPool_.GetAsync(cancellationToken_);
        if (deDupStore == null)
            throw new DrapiServerException("No connection to the de-dup store at " + ddConnection_ + ".");
        try
        {
            return await call(deDupStore);
        }
        finally
        {
            await ddPool_!.PutAsync(deDupStore);
        }
    }

    /// <summary>
    /// Less than 0 when the blob or one of its chunks is missing.
    /// </summary>
    public Task<long> GetBlobSize(BlobKey blobKey) => WithStore(dd => dd.GetBlobSize(blobKey));

    public Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKey, bool scanForLength) => WithStore(dd => dd.GetBlobBasicInfo(externalKey, scanForLength));

    public Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey) => WithStore(dd => dd.GetBlobDeepInfo(externalKey));

    public Task<string> GetBlobHash(BlobKey blobKey) => WithStore(dd => dd.GetBlobHash(blobKey));

    /// <summary>
    /// Starts a sync towards this node at the top chunk: missing unless the store has it, and
    /// then counted once more.
    /// </summary>
    public async Task<bool> SetTopLevel(string hash, int level)
    {
        levels_.ClearAll();
        var top = new LevelInfo(level, 1);
        top.AddToAllChunks(hash);
        await WithStore(async dd =>
        {
            if (await dd.ChunkExist(hash))
                await dd.IncrementRefCount(new HashSet<string> { hash });
            else
                top.AddToMissingChunks(hash);
            return true;
        });
        currentLevel_ = level;
        levels_.Add(level, top);
        alog_.LogDebug($"SetTopLevel ({level}:{hash}). Missing: {top.MissingChunksCount}.");
        return true;
    }

    /// <summary>
    /// The missing chunks of the current level from fetchedSoFar, at most maxNoofReplies of them;
    /// bmg is the size of the level 0 chunks the store already has.
    /// </summary>
    public Task<Remote_V0.NextBatch> GetMissingCurrentLevel(int fetchedSoFar, int maxNoofReplies)
    {
        if (!levels_.LevelExist(currentLevel_))
            return Task.FromResult(new Remote_V0.NextBatch { ok = false, message = "No sync level prepared (SetTopLevel first)." });

        var level = levels_.GetLevelInfo(currentLevel_);
        var batch = new Remote_V0.NextBatch { ok = true, bmg = level.bmg };
        for (int pos = fetchedSoFar; pos < level.MissingChunksCount && batch.neededChunks.Count < maxNoofReplies; ++pos)
            batch.neededChunks.Add(level.GetMissingChunk(pos));
        batch.finalBatchInLevel = fetchedSoFar + batch.neededChunks.Count >= level.MissingChunksCount;
        return Task.FromResult(batch);
    }

    /// <summary>
    /// Once the current level is complete in the store, moves to the level below: its chunks
    /// that the store has are counted once more, and the number still missing is returned; less
    /// than 0 on failure.
    /// </summary>
    public async Task<long> PrepareNextLevel()
    {
        if (currentLevel_ <= 0 || !levels_.LevelExist(currentLevel_))
            return -1;

        var current = levels_.GetLevelInfo(currentLevel_);
        var children = await WithStore(dd => dd.GetNextLevelHashList(current.AllChunks!));
        if (children == null)
        {
            alog_.LogWarning($"PrepareNextLevel: level {currentLevel_} is not complete in the store.");
            return -1;
        }

        var next = new LevelInfo(currentLevel_ - 1, children.Count);
        var present = new HashSet<string>();
        var missing = new HashSet<string>();
        foreach (var (hash, size) in children)
        {
            next.AddToAllChunks(hash);
            if (size < 0)
            {
                if (missing.Add(hash))
                    next.AddToMissingChunks(hash);
            }
            else
            {
                present.Add(hash);
                if (currentLevel_ == 1)
                    next.bmg += size;
            }
        }
        if (present.Count > 0)
            await WithStore(async dd => { await dd.IncrementRefCount(present); return true; });

        levels_.Clear(currentLevel_);
        currentLevel_--;
        levels_.Add(currentLevel_, next);
        alog_.LogDebug($"PrepareNextLevel: level {currentLevel_} has {children.Count} chunks, {next.MissingChunksCount} missing.");
        return next.MissingChunksCount;
    }

    /// <summary>
    /// The hash the store computed for the chunk, and whether it is the one sent.
    /// </summary>
    public async Task<KeyValuePair<string, bool>> SendChunk(string chunkHash, byte[] chunk)
    {
        var storedHash = await WithStore(dd => dd.PutChunk(chunk));
        return new KeyValuePair<string, bool>(storedHash, storedHash == chunkHash);
    }

    public Task<Dictionary<string, bool>> SendChunks(Dictionary<string, byte[]> chunkMap) => WithStore(dd => dd.PutChunksEx(chunkMap));

    public Task<Dictionary<string, byte[]>> GetChunks(HashSet<string> chunkHashes) => WithStore(dd => dd.GetChunks(chunkHashes));

    public Task<byte[]> GetChunk(string chunkHash) => WithStore(dd => dd.GetChunk(chunkHash));

    /// <summary>
    /// Binds the key to the synced tree and flushes the store.
    /// </summary>
    public Task Bind(Guid externalKey, BlobKey blobKey, long length, string userProperty)
    {
        return WithStore(async dd =>
        {
            if (!await dd.BindExternalKey(externalKey, blobKey, length, userProperty))
                throw new DrapiServerException("Bind of " + externalKey + " failed: " + await dd.GetLastError());
            return await dd.Flush();
        });
    }

    public Task<bool> DeleteBlob(Guid externalKey, double delayDeleteInDays) => WithStore(dd => dd.DeleteBlob(externalKey, delayDeleteInDays));

    public void SetLogContext(Dictionary<string, string> logContext)
    {
        alog_.SetRunContext(logContext);
    }

    public Task OnInterfaceDetach()
    {
        levels_.ClearAll();
        return Task.CompletedTask;
    }
}
