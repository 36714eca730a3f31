/*
 * Synchronizes one blob, named by an external key, between the local deduplication store and a
 * remote BlobTransfer service. Create builds a Reporter, Init copies the config, and StartAsync
 * leads to Run. Run borrows one client from each connection pool, and InnerRun then picks a
 * direction. If the local store holds a valid blob key the blob is pushed to the remote; otherwise
 * it is pulled from the remote. Multi-level blobs are moved level by level from the top key down
 * to level 0, with batches of chunk hashes handed to the shared SendManager or FetchManager actors
 * and each reply awaited. Batch sizes follow the measured network speed, and the transfer ends
 * with a size check on the receiving side and a Bind of the external key.
 */
using System;
using Ralneren.BlobTransfer;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralneren.DeDupStore;
using BlobTransfer.DeDupStore;
using System.Linq;

namespace BlobTransfer.Impl
{
    /// <summary>
    /// Holds the state of a single sync run. Run clears syncActorConfig_ when it finishes, so
    /// InnerRun and AssureManagerIsRunning, which read it, only work while Run is active.
    /// </summary>
    public class SyncActor : ActorBase
    {
        /// <summary>
        /// Settings passed to Create. Init fails unless syncServerConfig is set, and Run reads the
        /// connection strings, token functions and cancellation token from syncServerConfig.
        /// </summary>
        public class SyncActorConfig
        {
            public SyncServerConfig syncServerConfig;
            public Guid externalKey;
            public string context = "";
            public string ddConnection = "";
            public string remoteConnection = "";
            public ALog parentLogger;
        }
        /// <summary>
        /// Returns null if the config is null, if Init returns false or if StartAsync fails;
        /// otherwise returns an actor that is already running.
        /// </summary>
        public static async Task<SyncActor> Create(SyncActorConfig syncActorConfig)
        {
            if (syncActorConfig == null)
                return null;

            // The reporter is created before Init so that Init can report config errors. The sync
            // methods later replace it with one that also carries the blob's user property.
            Reporter reporter = await Reporter.Create(syncActorConfig.context, syncActorConfig.externalKey);

            SyncActor syncActor = new SyncActor();
            bool ok = await syncActor.Init(syncActorConfig, reporter);
            if (!ok)
                return null;
            ok = await syncActor.StartAsync();
            if (!ok)
                return null;
            return syncActor;
        }
        private SyncActor() : base(20)
        {
        }
        /// <summary>
        /// Upper bound applied in ComputeMaxNumOfChunks, so no single request to the remote or to a
        /// manager asks for more hashes than this.
        /// </summary>
        private const int MaxNumChunksPerBatch = 20000;
        /// <summary>
        /// Key used to look up the shared SendManager and FetchManager instances in
        /// UniqueActorStore, and passed to StartAsync when a manager has to be restarted.
        /// </summary>
        private string blobStoreId_ = "";
        private DeDupStoreClient deDupStore_;
        private DeDupStoreClientPool ddPool_;
        private RemoteProxy_V0 mainRemoteApi_;
        private RemoteBlobTransferPool remoteBtPool_;
        private string externalKeyAsStr_ = "";
        private byte[] externalKeyAsByteArr_;
        private Guid externalKeyAsGuid_;
        private BlobKey blobKey_;
        /// <summary>
        /// Set by InnerRun when local blob info exists but is not valid. When it is set, the fetch
        /// side does not increment reference counts on chunks that are already present.
        /// </summary>
        private bool repairMode_ = false;
        private string userProperty_ = "";
        private string context_ = "";
        /// <summary>
        /// Fetch side only: every hash of the level being processed, in the order returned by the
        /// store, duplicates included. PrepareNextLevelToFetch expands it into the next level.
        /// </summary>
        private List<string> currentCompleteHashList_;
        /// <summary>
        /// Fetch side only: the subset of currentCompleteHashList_ that is not yet stored locally
        /// and must be fetched for the current level.
        /// </summary>
        private List<string> currentMissingHashList_;

        private SyncActorConfig syncActorConfig_ = null;
        private Reporter reporter_ = null;
        private ALog alog_ = new ALog("SyncActor");
        /// <summary>
        /// Fed by NewMeasure after each successful batch and after the first remote round trip;
        /// ComputeMaxNumOfChunks reads its current speed to size the next batch.
        /// </summary>
        private NetSpeed netSpeed_ = new NetSpeed(50000);
        /// <summary>
        /// Restarted at the start of a multi-level transfer in either direction and read only in
        /// log messages.
        /// </summary>
        private TimeMeasure accumFetchTime_;

        /// <summary>
        /// Completes synchronously despite returning a Task. It returns false only when a config
        /// check fails; otherwise it stores the cancellation token and precomputes the key forms
        /// used later.
        /// </summary>
        private Task<bool> Init(SyncActorConfig syncActorConfig, Reporter reporter)
        {
            alog_.InheritRunContext(syncActorConfig.parentLogger);
            alog_.LogDebug("SyncActor created.");


            syncActorConfig_ = syncActorConfig;
            reporter_ = reporter;

            if (syncActorConfig == null)
            {
                reporter_.SendError("Bad Config provided to SyncActor. syncActorConfig is null.");
                return Task.FromResult(false);
            }
            if (syncActorConfig_.syncServerConfig == null)
            {
                reporter_.SendError("Bad Config provided to SyncActor. syncActorConfig_.syncServerConfig is null.");
                return Task.FromResult(false);
            }
            // The same token is passed to pool creation and to every GetAsync call in Run.
            cancellationToken_ = syncActorConfig_.syncServerConfig.cancellationToken;

            externalKeyAsGuid_ = syncActorConfig_.externalKey;
            externalKeyAsByteArr_ = externalKeyAsGuid_.ToByteArray();
            // The string form appears in error and log messages; the Guid form is what is sent to
            // the store and the remote.
            externalKeyAsStr_ = externalKeyAsGuid_.ToString();
            context_ = syncActorConfig_.context;

            return Task.FromResult(true);
        }
        /// <summary>
        /// Step order: create both pools, borrow a client from each, check both connections, then
        /// run InnerRun. Any exception is reported and logged rather than rethrown.
        /// </summary>
        protected override async Task Run()
        {
            alog_.LogInformation("SyncActor started.");

            try
            {
                // A null pool means the connection could not be set up; the run stops and nothing
                // is borrowed.
                ddPool_ = await DeDupStoreClientPool.Create(syncActorConfig_.syncServerConfig.ddConnection, syncActorConfig_.syncServerConfig.ddTokenFunc, cancellationToken_);
                if (ddPool_ == null)
                {
                    string txt = "Failed to establish connection to pool for DeDupStore Connections(" + syncActorConfig_.syncServerConfig.ddConnection + ").";
                    reporter_.SendError(txt);
                    alog_.LogError(txt);
                    return;
                }
                remoteBtPool_ = await RemoteBlobTransferPool.Create(syncActorConfig_.syncServerConfig.remoteConnection, syncActorConfig_.syncServerConfig.remoteTokenFunc, cancellationToken_);
                if (remoteBtPool_ == null)
                {
                    string txt = "Failed to establish connection to pool for Remote BlobTransfer Connections(" + syncActorConfig_.syncServerConfig.remoteConnection + ").";
                    reporter_.SendError(txt);
                    alog_.LogError(txt);
                    return;
                }

                deDupStore_ = await ddPool_.GetAsync(cancellationToken_);
                // A borrowed client is not trusted until it reports a live connection.
                if (deDupStore_ == null || !await deDupStore_.IsConnectedAsync())
                {
                    string txt = "No Connection to Deduplication Storage: " + syncActorConfig_.syncServerConfig.ddConnection;
                    reporter_.SendError(txt);
                    alog_.LogError(txt);
                    return;
                }

                mainRemoteApi_ = await remoteBtPool_.GetAsync(cancellationToken_);
                if (mainRemoteApi_ == null || !mainRemoteApi_.IsConnected())
                {
                    string txt = "No Connection to remote BlobTransfer " + syncActorConfig_.syncServerConfig.remoteConnection + ".";
                    reporter_.SendError(txt);
                    alog_.LogError(txt);
                    await deDupStore_.DisConnectAsync();
                    await deDupStore_.DisposeAsync();
                    return;
                }

                await InnerRun();
                alog_.LogInformation("SyncActor done.");
            }
            catch (Exception ex)
            {
                string txt = "Exception in Sync: " + ex.Message;
                reporter_.SendError(txt);
                alog_.LogError(txt);
            }

            // Reached only after InnerRun finishes or an exception is caught; the early returns
            // above leave the method before this point. Each client goes back only to the pool it
            // came from, and only if both exist.
            if (mainRemoteApi_ != null && remoteBtPool_ != null)
            {
                await remoteBtPool_.PutAsync(mainRemoteApi_);
            }

            if (deDupStore_ != null && ddPool_ != null)
            {
                await ddPool_.PutAsync(deDupStore_);
            }

            syncActorConfig_ = null;
        }
        /// <summary>
        /// Chooses the direction from the local blob info. A non-null info with a non-empty hash
        /// and a level of 0 or more means the blob is local, so it is pushed. Otherwise it is
        /// pulled. For example, local info with level -1 sets repairMode_ to true and calls
        /// SyncTowardsLocal, while no local info at all leaves repairMode_ false.
        /// </summary>
        protected async Task InnerRun()
        {
            alog_.LogDebug("InnerRun remote: {0}", syncActorConfig_.syncServerConfig.remoteConnection);

            repairMode_ = false;
            // Gives the remote this run's log context so that entries on both sides can be
            // matched.
            await mainRemoteApi_.SetLogContext(alog_.GetRunContextStr());
            BlobBasicInfo blobBasicInfo = await deDupStore_.GetBlobBasicInfo(externalKeyAsGuid_, true);
            if (blobBasicInfo != null && blobBasicInfo.blobKey.hash.Length > 0 && blobBasicInfo.blobKey.level >= 0)
            {
                await SyncTowardsRemote(blobBasicInfo);
            }
            else
            {
                repairMode_ = blobBasicInfo != null;
                await SyncTowardsLocal();
            }
        }

        // Sending side
        protected async Task SyncTowardsRemote(BlobBasicInfo blobBasicInfo)
        {
            // The remote drives the upload. SetTopLevel announces the top key, and then the remote
            // is asked repeatedly which chunks of the current level it lacks, starting at
            // posInList and returning at most numWanted. Each answer is sent through SendManager.
            // When an answer is marked as the final batch of its level, PrepareNextLevel moves the
            // remote one level down. The query for the next batch overlaps with the send still in
            // progress.
            alog_.LogInformation("SyncTowardsRemote Starting.");
            mainRemoteApi_.SetReplyTimeout(362000);

            // If the remote already binds this key to the same hash, a completed report is sent
            // and no data is moved.
            bool haveBlobOnRemoteServer = await IsPresentRemote(blobBasicInfo);
            if (haveBlobOnRemoteServer)
                return;

            userProperty_ = blobBasicInfo.userProperty;
            // Recreated with the user property, so every later report carries it. SetNull is
            // called on the new reporter.
            reporter_ = await Reporter.Create(context_, externalKeyAsGuid_, userProperty_);

            blobKey_ = blobBasicInfo.blobKey;
            reporter_.SetNull(blobBasicInfo.length);
            alog_.LogInformation($"SyncTowardsRemote({blobKey_.hash}). Size: {blobBasicInfo.length}.");

            // Level 0 means the whole blob is one chunk, which is sent directly over the remote
            // API without SendManager.
            if (blobKey_.level == 0)
            {
                await SendSingleChunkBlob(blobBasicInfo);
            }
            else
            {
                // Starts SendManager if needed and sends it the server config once for this run;
                // the per-batch calls in SendChunks skip the config.
                bool ok = await AssureManagerIsRunning(await UniqueActorStore<SendManager>.Instance.GetActorAsync(blobStoreId_), true, "SendManager");
                if (!ok)
                    return;

                // Started without awaiting, so it runs while SetTopLevel and the first
                // missing-chunk query go out. It is awaited below, before the first SendChunks.
                Task<bool> sendEmptyPackageToStartTransmittersTask = SendEmptyPackageToStartTransmitters(blobKey_.level);

                TimeMeasure clock = new TimeMeasure();
                accumFetchTime_ = new TimeMeasure();
                bool topLevelSet = await mainRemoteApi_.SetTopLevel(blobKey_.hash, blobKey_.level);
                if (!topLevelSet)
                {
                    reporter_.SendError("SetTopLevel failed in Sync operation towards remote site. Please try later.");
                    return;
                }
                // Records the SetTopLevel round trip as a 60-byte sample, so the first batch size
                // is based on a measured speed.
                netSpeed_.NewMeasure(60, clock);

                // posInList is the offset into the remote's missing list for the current level.
                // numWanted starts at 1 because the top level has a single chunk.
                // numChunksInNextLayer is only used in log messages.
                int currentLevel = blobKey_.level;
                int posInList = 0;
                int numWanted = 1;
                int numChunksInNextLayer = 1;
                alog_.LogDebug($"SyncTowardsRemote: Ask Remote for chunks missing on (top) level {currentLevel}.");
                var nextBatch = await GetMissingCurrentLevel(posInList, numWanted);
                if (nextBatch == null)
                    return;

                bool haveSentAllChunks = false;
                bool first = true;
                Task<bool> sendChunkTask = null;
                await sendEmptyPackageToStartTransmittersTask;
                // On entry to each pass, nextBatch holds the remote's answer for currentLevel,
                // starting at posInList.
                while (!haveSentAllChunks && KeepOn())
                {
                    int numChunksInCurrentBatch = nextBatch.neededChunks.Count;
                    if (currentLevel == 0 && nextBatch.bmg > 0)
                        reporter_.ReportBMG(nextBatch.bmg);

                    alog_.LogDebug($"SyncTowardsRemote: Initiate Sending of {numChunksInCurrentBatch} chunks at level {currentLevel}.");

                    // Keeps at most one SendChunks in flight: the previous batch must be confirmed
                    // before the next one is handed to SendManager.
                    if (sendChunkTask != null)
                    {
                        ok = await sendChunkTask;
                        if (!ok)
                            return;
                    }
                    sendChunkTask = SendChunks(nextBatch.neededChunks, currentLevel, first);
                    first = false;

                    // At the end of a level, the last send must finish before PrepareNextLevel, so
                    // the remote holds every chunk of this level before it works out the next. The
                    // level then drops by one and the offset restarts at 0.
                    if (nextBatch.finalBatchInLevel)
                    {
                        ok = await sendChunkTask;
                        if (!ok)
                            return;
                        sendChunkTask = null;

                        alog_.LogInformation($"SyncTowardsRemote: Done with Level {currentLevel} ({numChunksInNextLayer} chunks).");

                        // At level 0 there is no lower level to prepare; the decrement makes
                        // currentLevel -1 and the check below ends the loop.
                        if (currentLevel > 0)
                        {
                            numChunksInNextLayer = await PrepareNextLevel(currentLevel);
                            // PrepareNextLevel has already reported the failure when it returns
                            // -1.
                            if (0 > numChunksInNextLayer) // Number of chunks needed. May be zero.
                                return;
                        }
                        currentLevel--;
                        posInList = 0;
                    }
                    else
                    {
                        // An intermediate answer advances the offset by the number of hashes
                        // received. For example, an offset of 0 and a batch of 200 make the next
                        // query start at 200.
                        posInList += numChunksInCurrentBatch;
                    }

                    if (currentLevel < 0)
                    {
                        haveSentAllChunks = true;
                        break;
                    }

                    // Ask Remote what the need of the next layer
                    numWanted = (int)ComputeMaxNumOfChunks();
                    alog_.LogDebug($"SyncTowardsRemote: Ask Remote for chunks still missing on level {currentLevel}. Max wanted: {numWanted}");
                    nextBatch = await GetMissingCurrentLevel(posInList, numWanted);
                    if (nextBatch == null)
                        return;
                    // An empty answer on level 0 ends the loop. Any send still pending is awaited
                    // just below.
                    if ((nextBatch.neededChunks.Count == 0) && (currentLevel == 0))  // No need to revisit level 0
                    {
                        haveSentAllChunks = true;
                    }
                }
                // The loop can end through the level-0 check or through KeepOn with one send still
                // pending, and that send must succeed before verification starts.
                if (sendChunkTask != null)
                {
                    ok = await sendChunkTask;
                    if (!ok)
                        return;
                }

                alog_.LogInformation($"SyncTowardsRemote: Transmission Completed. Time(ms): {accumFetchTime_.Get()}. Now refetch from remote storage for control.");

                // Check binding
                long lengthOnRemote = await mainRemoteApi_.GetBlobSize(blobBasicInfo.blobKey);
                // A negative size from GetBlobSize means the remote cannot resolve the blob key.
                if (lengthOnRemote < 0)
                {
                    reporter_.SendError("Verification failed. Remote Blob still missing after transmission! Key: " + externalKeyAsStr_ + ". ");
                    return;
                }

                // Bind runs only after the remote confirms both that the blob exists and that its
                // length matches the local length.
                if (lengthOnRemote != blobBasicInfo.length)
                {
                    reporter_.SendError("Verification failed. Local Blob length different from original length on local site. Key: " + externalKeyAsStr_ + ". ");
                    return;
                }
                alog_.LogInformation($"Bind Remote: {externalKeyAsStr_} --> ({blobKey_.level}:{blobKey_.hash})  {blobBasicInfo.userProperty}");
                await mainRemoteApi_.Bind(externalKeyAsGuid_, blobKey_, lengthOnRemote, userProperty_);
                reporter_.SendCompletedReport(lengthOnRemote, false);
                alog_.LogInformation("SyncTowardsRemote: completed.");
            }
        }
        /// <summary>
        /// Sends a package with no hashes to SendManager at the top level, replying to this actor.
        /// Returns true only if the next message received is PackageDone.
        /// </summary>
        private async Task<bool> SendEmptyPackageToStartTransmitters(int currentLevel)
        {
            CommunicationManagerBase.TransmitPackage transmitPackage = new CommunicationManagerBase.TransmitPackage();
            transmitPackage.context = context_;
            transmitPackage.hashesToTransmit = new HashSet<string>();
            transmitPackage.level = currentLevel;
            transmitPackage.externalKey = externalKeyAsGuid_;
            transmitPackage.userProperty = userProperty_;
            transmitPackage.ReplyTo = GetAddress();
            transmitPackage.clientsLogger = alog_;

            SendManager sendManager = await UniqueActorStore<SendManager>.Instance.GetActorAsync(blobStoreId_);
            if (!sendManager.GetAddress().Send(transmitPackage))
                return false;

            Message sendResult = await WaitAsync();
            return sendResult is CommunicationManagerBase.PackageDone;
        }


        /// <summary>
        /// An empty set succeeds without contacting SendManager. Otherwise the manager is restarted
        /// if needed (without resending config), the package is posted, and the next message in
        /// this actor's mailbox is taken as the reply. A successful PackageDone adds a speed sample
        /// of its totalSize over the elapsed time.
        /// </summary>
        private async Task<bool> SendChunks(HashSet<string> hashesToSend, int currentLevel, bool firstSend)
        {

            if (hashesToSend.Count == 0)
                return true;

            SendManager sendManager = await UniqueActorStore<SendManager>.Instance.GetActorAsync(blobStoreId_);
            bool ok = await AssureManagerIsRunning(sendManager, false, "SendManager");
            if (!ok)
                return false;

            TimeMeasure clock = new TimeMeasure();
            CommunicationManagerBase.TransmitPackage transmitPackage = new CommunicationManagerBase.TransmitPackage();
            transmitPackage.context = context_;
            transmitPackage.hashesToTransmit = hashesToSend;
            transmitPackage.level = currentLevel;
            transmitPackage.externalKey = externalKeyAsGuid_;
            transmitPackage.userProperty = userProperty_;
            transmitPackage.ReplyTo = GetAddress();
            transmitPackage.clientsLogger = alog_;

            if (!sendManager.GetAddress().Send(transmitPackage))
            {
                reporter_.SendError("Failed to forward chunks to SendManager!");
                return false;
            }

            alog_.LogInformation($"SendChunks: TransmitPackage with {hashesToSend.Count} chunks sent to SendManager. Await Result!");
            Message sendResult = await WaitAsync();

            // On a stop message the manager receives a CancelPackage for this context, so it drops
            // the remaining work for this sync.
            if (sendResult.IsStop())
            {
                alog_.LogInformation("SyncActor Told To Stop!!!");
                reporter_.SendError("Upload Sync operation cancelled.");
                sendManager.GetAddress().Send(new CommunicationManagerBase.CancelPackage { context = context_ });
                return false;
            }
            else if (sendResult is CommunicationManagerBase.PackageDone pd)
            {
                if (!pd.ok)
                {
                    reporter_.SendError("SendManager failed: " + pd.errMsg);
                    return false;
                }
                else
                {
                    netSpeed_.NewMeasure(pd.totalSize, clock);
                }
            }
            else
            {
                reporter_.SendError("Unexpected reply from SendManager!");
                return false;
            }
            return true;
        }


        // FetchSide
        private async Task<List<string>> PrepareTopLevelMissingList()
        {
            // Checks whether the top chunk is already stored locally. If it is, the result is an
            // empty list and, outside repair mode, its reference count goes up by one. If it is
            // not, the result holds just the top hash.
            List<string> currentMissingHashList = new List<string>();
            bool topChunkExists = await deDupStore_.ChunkExist(blobKey_.hash);
            if (topChunkExists)
            {
                HashSet<string> listOfOne = new HashSet<string>();
                listOfOne.Add(blobKey_.hash);
                // Repair mode leaves reference counts unchanged, here and in
                // PrepareNextLevelToFetch.
                if (!repairMode_)
                    await deDupStore_.IncrementRefCount(listOfOne);
            }
            else
            {
                currentMissingHashList.Add(blobKey_.hash);
            }
            return currentMissingHashList;
        }
        /// <summary>
        /// The local side drives the download. After reading the remote blob info, a level-0 blob
        /// is fetched as one chunk. Otherwise each level's missing hashes are fetched in batches,
        /// and then the next level's hashes are read from the chunks just stored, through
        /// PrepareNextLevelToFetch. The loop stops when the level drops below 0, when a level has
        /// no hashes, or when KeepOn returns false.
        /// </summary>
        protected async Task SyncTowardsLocal()
        {
            alog_.LogInformation("SyncTowardsLocal Starting.");
            mainRemoteApi_.SetReplyTimeout(364000);

            BlobBasicInfo remoteBasicInfo = await GetRemoteBasicInfo();
            if (remoteBasicInfo == null)
                return;

            reporter_.SetNull(remoteBasicInfo.length);
            blobKey_ = remoteBasicInfo.blobKey;
            userProperty_ = remoteBasicInfo.userProperty;
            reporter_ = await Reporter.Create(context_, externalKeyAsGuid_, userProperty_, true);

            if (blobKey_.level == 0)
            {
                await FetchSingleChunkBlob();
            }
            else
            {
                alog_.LogInformation("SyncTowardsLocal: Starting Sync for blob with Key: ({0}:{1}). Blob Size: {2}.", blobKey_.level, blobKey_.hash, remoteBasicInfo.length);
                bool ok = await AssureManagerIsRunning(await UniqueActorStore<FetchManager>.Instance.GetActorAsync(blobStoreId_), true, "FetchManager");
                if (!ok)
                    return;

                int currentLevel = blobKey_.level;
                currentCompleteHashList_ = new List<string> { blobKey_.hash };
                currentMissingHashList_ = await PrepareTopLevelMissingList();
                accumFetchTime_ = new TimeMeasure();

                // A capacity hint for the batch set: length / 10000, clamped to between 1 and
                // 1000. For example, 5,000,000 bytes gives 500, 50,000,000 gives 1000 and 3,000
                // gives 1.
                int chunkCountEstimate = Math.Min(1000, Math.Max((int)(remoteBasicInfo.length / 10000), 1));
                HashSet<string> listToFetch = new HashSet<string>(chunkCountEstimate);
                TimeMeasure collectClock = new TimeMeasure();
                // If the top chunk was already local, the top level has no missing hashes, but the
                // loop still runs PrepareNextLevelToFetch to find missing chunks lower down.
                while (KeepOn() && (currentLevel) >= 0 && (currentCompleteHashList_.Count > 0))
                {
                    alog_.LogInformation($"SyncTowardsLocal: Level: {currentLevel}. Missing chunks: {currentMissingHashList_.Count}.");
                    for (int ix = 0; ix < currentMissingHashList_.Count; ix++)
                    {
                        // Recomputed for each hash because every completed batch updates
                        // netSpeed_.
                        long numWantedOnThisLevel = ComputeMaxNumOfChunks();  // This is not really pre-fetch. It does not blindly "pre-fetch" a certain number of chunks. Gathering them is what we are about to do anyway.
                        string chunkHash = currentMissingHashList_[ix];
                        listToFetch.Add(chunkHash);
                        // A batch is sent when the level's last missing hash is added, when the
                        // batch reaches the speed-based limit, or when at least one hash is
                        // waiting and 8000 on collectClock has passed since the last send. Because
                        // listToFetch is a set, repeated hashes count once.
                        if (ix == currentMissingHashList_.Count - 1 || listToFetch.Count >= numWantedOnThisLevel || (listToFetch.Count >= 1 && collectClock.Get() >= 8000))
                        {
                            bool fetchBatchOk = await FetchOneBatch(listToFetch, currentLevel);
                            if (!fetchBatchOk)
                                return;
                            listToFetch.Clear();
                            collectClock.ReStart();
                        }
                    }
                    // Level 0 chunks have no children, so the next level is prepared only from
                    // level 1 upward.
                    if (currentLevel >= 1)
                    {
                        alog_.LogInformation($"SyncTowardsLocal: Done with Level {currentLevel} ({currentCompleteHashList_.Count} chunks). Prepare for next.");
                        bool prepareOk = await PrepareNextLevelToFetch(currentLevel);
                        if (!prepareOk)
                            return;
                    }
                    currentLevel--;
                }

                // Reports the full remote length once every level has been processed.
                reporter_.ReportBMG(remoteBasicInfo.length);
                alog_.LogInformation($"SyncTowardsLocal: Transmission Completed. Time(ms): {accumFetchTime_.Get()}. Now refetch from local storage for control.");

                // Check
                long localBlobSize = await deDupStore_.GetBlobSize(remoteBasicInfo.blobKey);
                if (localBlobSize < 0)
                {
                    reporter_.SendError("Verification failed. Local Blob still missing after transmission! Key: " + externalKeyAsStr_ + ". ");
                    return;
                }

                if (localBlobSize != remoteBasicInfo.length)
                {
                    reporter_.SendError("Verification failed. Local Blob length different from original length on remote site. Key: " + externalKeyAsStr_ + ". ");
                    return;
                }
                alog_.LogInformation($"Bind Local: {externalKeyAsStr_} --> ({blobKey_.level}:{blobKey_.hash})  {userProperty_}");
                // The key is bound locally, the store is flushed, and only then is the key also
                // bound on the remote side.
                await deDupStore_.BindExternalKey(externalKeyAsGuid_, blobKey_, localBlobSize, userProperty_);
                await deDupStore_.Flush();
                await mainRemoteApi_.Bind(externalKeyAsGuid_, blobKey_, localBlobSize, userProperty_);
                reporter_.SendCompletedReport(localBlobSize, true);
                alog_.LogInformation("SyncTowardsLocal: completed.");
            }
        }

        /// <summary>
        /// A null set is an error and an empty set is success. A single hash is fetched directly
        /// without FetchManager. Larger sets go to FetchManager as one package, and the next
        /// message received is taken as the reply; a stop or timeout also sends a CancelPackage to
        /// the manager.
        /// </summary>
        private async Task<bool> FetchChunks(HashSet<string> listToFetch, int currentLevel)
        {
            if (listToFetch == null)
            {
                reporter_.SendError("Internal error: null pointer in call to FetchChunks");
                return false;
            }
            if (listToFetch.Count == 0)
                return true;

            // Takes the only element of the set through its enumerator.
            if (listToFetch.Count == 1)
            {
                var enumerator = listToFetch.GetEnumerator();
                enumerator.MoveNext();
                return await FetchSingleChunk(enumerator.Current);
            }

            FetchManager fetchManager = await UniqueActorStore<FetchManager>.Instance.GetActorAsync(blobStoreId_);
            bool ok = await AssureManagerIsRunning(fetchManager, false, "FetchManager");
            if (!ok)
                return false;

            TimeMeasure clock = new TimeMeasure();
            CommunicationManagerBase.TransmitPackage transmitPackage = new CommunicationManagerBase.TransmitPackage();
            transmitPackage.context = context_;
            transmitPackage.hashesToTransmit = listToFetch;
            transmitPackage.level = currentLevel;
            transmitPackage.externalKey = externalKeyAsGuid_;
            transmitPackage.userProperty = userProperty_;
            transmitPackage.ReplyTo = GetAddress();
            transmitPackage.clientsLogger = alog_;

            if (!fetchManager.GetAddress().Send(transmitPackage))
            {
                reporter_.SendError("Failed to forward chunkhashes to FetchManager!");
                return false;
            }

            alog_.LogInformation($"FetchChunks: TransmitPackage with {listToFetch.Count} chunks sent to FetchManager. Await Result!");

            Message fetchResult = await WaitAsync();

            if (fetchResult.IsStop() || fetchResult.IsTimeout())
            {
                if (fetchResult.IsStop())
                {
                    reporter_.SendError("Download Sync operation cancelled.");
                }
                else
                {
                    reporter_.SendError("Download Sync timed out.");
                }
                fetchManager.GetAddress().Send(new CommunicationManagerBase.CancelPackage { context = context_ });
                return false;
            }
            else if (fetchResult is CommunicationManagerBase.PackageDone pd)
            {
                if (!pd.ok)
                {
                    reporter_.SendError("FetchManager failed: " + pd.errMsg);
                    return false;
                }
                else
                {
                    netSpeed_.NewMeasure(pd.totalSize, clock);
                }
            }
            else
            {
                reporter_.SendError("Unexpected reply from FetchManager!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies one chunk from the remote into the local store. Success means PutChunk returned a
        /// non-empty hash.
        /// </summary>
        private async Task<bool> FetchSingleChunk(string missingChunkHash)
        {
            byte[] chunk = await mainRemoteApi_.GetChunk(missingChunkHash);
            if (chunk == null)
            {
                string txt = "GetChunk operation failed.";
                reporter_.SendError(txt);
                alog_.LogError(txt);
                return false;
            }
            string hash = await deDupStore_.PutChunk(chunk);
            return hash.Length > 0;
        }

        /// <summary>
        /// Starts the manager if it is not running, then checks again and fails if it is still
        /// down. With sendConfig set, the result is whether the SetConfigMessage carrying the
        /// server config could be posted. The sync methods pass true once at the start of a
        /// direction, and the per-batch calls pass false.
        /// </summary>
        private async Task<bool> AssureManagerIsRunning(CommunicationManagerBase manager, bool sendConfig, string nameOfManager)
        {
            if (!manager.IsRunning())
            {
                await manager.StartAsync(blobStoreId_);
            }
            if (!manager.IsRunning())
            {
                reporter_.SendError(nameOfManager + " is not running and restart failed!");
                return false;
            }

            if (sendConfig)
            {
                CommunicationManagerBase.SetConfigMessage fetchManagerSetConfig = new CommunicationManagerBase.SetConfigMessage();
                fetchManagerSetConfig.config = syncActorConfig_.syncServerConfig;
                return manager.GetAddress().Send(fetchManagerSetConfig);
            }
            return true;
        }

        /// <summary>
        /// Computes speed × 10 / 10000, which is the current speed divided by 1000, and clamps it
        /// to between 200 and MaxNumChunksPerBatch. For example, 5,000,000 gives 5000, 100,000
        /// gives 100 which is raised to 200, and 50,000,000 gives 50,000 which is capped at 20000.
        /// </summary>
        private long ComputeMaxNumOfChunks()
        {
            int secondsWished = 10;
            int delayPatternMs = 10000;
            long maxWished = (netSpeed_.GetCurrentSpeed() * secondsWished) / delayPatternMs;
            maxWished = Math.Min(maxWished, MaxNumChunksPerBatch); // We drop below this limit, not overshoot
            maxWished = Math.Max(200, maxWished);
            return maxWished;
        }


        /// <summary>
        /// Compares only the blob key hashes on the two sides; on a match it sends the completed
        /// report itself.
        /// </summary>
        private async Task<bool> IsPresentRemote(BlobBasicInfo blobBasicInfo)
        {
            var blobBasicInfoRemote = await mainRemoteApi_.GetBlobBasicInfo(externalKeyAsGuid_, true);
            if (blobBasicInfoRemote != null && blobBasicInfo.blobKey.hash == blobBasicInfoRemote.blobKey.hash)
            {
                alog_.LogInformation($"SyncTowardsRemote(). Size: {blobBasicInfo.length}. Already present on remote. BlobKey: ({blobBasicInfo.blobKey.level}:{blobBasicInfo.blobKey.hash}).");
                reporter_.SendCompletedReport(blobBasicInfo.length, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads the single chunk locally and sends it. The remote answers with the hash it
        /// computed as the pair's Key; a mismatch stops the run before Bind, and on a match the
        /// chunk length is used as the blob length.
        /// </summary>
        private async Task SendSingleChunkBlob(BlobBasicInfo blobBasicInfo)
        {
            byte[] singleChunk = await deDupStore_.GetChunk(blobKey_.hash);
            if (singleChunk == null)
            {
                reporter_.SendError("Failed to load chunk(" + blobKey_.hash + ") from local store.");
                return;
            }

            KeyValuePair<string, bool> remoteIndication = await mainRemoteApi_.SendChunk(blobKey_.hash, singleChunk);
            if (remoteIndication.Key != blobKey_.hash)
            {
                reporter_.SendError("Remote hash does not match local hash. Transmission error?.");
                return;
            }
            alog_.LogInformation($"Calling Bind: {externalKeyAsStr_} --> ({blobKey_.level}:{blobKey_.hash})  {blobBasicInfo.userProperty}");
            await mainRemoteApi_.Bind(externalKeyAsGuid_, blobKey_, singleChunk.Length, userProperty_);
            reporter_.SendCompletedReport(singleChunk.Length, false);
        }



        /// <summary>
        /// Returns null, after reporting the remote's message, when the remote answer is not ok.
        /// Otherwise the answer is returned unchanged.
        /// </summary>
        private async Task<Remote_V0.NextBatch> GetMissingCurrentLevel(int fetchedSoFar, int maxNoofReplies)
        {
            var nextBatch = await mainRemoteApi_.GetMissingCurrentLevel(fetchedSoFar, maxNoofReplies);
            if (!nextBatch.ok)
            {
                reporter_.SendError("Intermediate Request to Server for which chunks to send, failed: " + nextBatch.message + ".");
                return null;
            }
            if (nextBatch.finalBatchInLevel)
            {
                alog_.LogDebug($"SyncTowardsRemote: Remote report final {nextBatch.neededChunks.Count} chunks still missing.");
            }
            else
            {
                alog_.LogDebug($"SyncTowardsRemote: Remote request an intermediate batch of {nextBatch.neededChunks.Count} missing chunks.");
            }
            return nextBatch;
        }

        /// <summary>
        /// Returns -1 on failure and otherwise the remote's chunk count for the next level, which
        /// may be 0.
        /// </summary>
        private async Task<int> PrepareNextLevel(int currentLevel)
        {
            alog_.LogDebug($"SyncTowardsRemote: Ask Remote to Prepare for next level ({currentLevel - 1}).");

            int numChunksInNextLayer = (int)await mainRemoteApi_.PrepareNextLevel();
            if (numChunksInNextLayer < 0)
            {
                reporter_.SendError($"PrepareNextLevel failed for level {currentLevel - 1}.");
                return -1;
            }
            alog_.LogDebug($"SyncTowardsRemote: Remote has prepared for level {currentLevel} with {numChunksInNextLayer} chunks.");
            return numChunksInNextLayer;
        }
        /// <summary>
        /// Besides checking that the remote has the blob, this round trip gives netSpeed_ its first
        /// sample before any batch size is computed.
        /// </summary>
        private async Task<BlobBasicInfo> GetRemoteBasicInfo()
        {
            TimeMeasure clock = new TimeMeasure();
            BlobBasicInfo remoteBasicInfo = await mainRemoteApi_.GetBlobBasicInfo(externalKeyAsGuid_, true);
            // No info, a negative level or an empty hash from the remote means the blob exists on
            // neither side.
            if (remoteBasicInfo == null || remoteBasicInfo.blobKey.level < 0 || remoteBasicInfo.blobKey.hash.Length == 0)
            {
                reporter_.SendError("Blob with Key: " + externalKeyAsStr_ + " is unavailable on Local and Remote.");
                return null;
            }
            netSpeed_.NewMeasure(200, clock); // This is only 200 byte, so maybee not so exact. But acuuracy is not that important on small numbers.
            return remoteBasicInfo;
        }
        /// <summary>
        /// Fetches and stores the one chunk, checks that the store's hash equals the key hash, and
        /// binds the key locally only.
        /// </summary>
        private async Task FetchSingleChunkBlob()
        {
            alog_.LogInformation($"SyncTowardsLocal: Start Fetching Small (level-0) Blob with BlobKey: ({blobKey_.level}:{blobKey_.hash}).");

            byte[] singleChunk = await mainRemoteApi_.GetChunk(blobKey_.hash);

            if (singleChunk == null)
            {
                reporter_.SendError("Failed to get chunk from remote.");
                return;
            }

            string hash = await deDupStore_.PutChunk(singleChunk);
            if (hash != blobKey_.hash)
            {
                reporter_.SendError("Hash from storing chunk locally does not match key hash. Transmission error?.");
                return;
            }

            alog_.LogInformation($"Calling LOCAL Bind: {externalKeyAsStr_} --> ({blobKey_.level}:{blobKey_.hash})  {userProperty_}");
            await deDupStore_.BindExternalKey(externalKeyAsGuid_, blobKey_, singleChunk.Length, userProperty_);
            reporter_.SendCompletedReport(singleChunk.Length, true);
        }
        /// <summary>
        /// Wraps FetchChunks with progress logging, passing its result through.
        /// </summary>
        private async Task<bool> FetchOneBatch(HashSet<string> listToFetch, int currentLevel)
        {
            alog_.LogDebug($"SyncTowardsLocal: About to fetch {listToFetch.Count} chunks.");
            bool fetchChunksOk = await FetchChunks(listToFetch, currentLevel);
            if (!fetchChunksOk)
                return false;
            alog_.LogDebug($"SyncTowardsLocal: {listToFetch.Count} chunks fetched  (on level: {currentLevel}). Accum: {accumFetchTime_.Get() / 1000} sec");
            return true;
        }

        /// <summary>
        /// Asks the local store for the children of every hash in currentCompleteHashList_ as
        /// (hash, value) pairs, where a negative value marks a chunk missing locally. Both lists
        /// are rebuilt from the result. Present hashes are collected once each for a
        /// reference-count increment, which is skipped in repair mode. At currentLevel 1, the
        /// values of distinct present hashes are summed and reported. For example,
        /// [(a,-1),(b,4096),(b,4096),(c,1000)] gives missing [a], complete [a,b,b,c], increments
        /// {b,c} and 5096 bytes.
        /// </summary>
        private async Task<bool> PrepareNextLevelToFetch(int currentLevel)
        {
            List<KeyValuePair<string, int>> chunkRefCountPairList = await deDupStore_.GetNextLevelHashList(currentCompleteHashList_);
            // A level of 1 or more with no children is treated as a failure, so the run stops
            // here.
            if (chunkRefCountPairList == null || chunkRefCountPairList.Count == 0)
            {
                reporter_.SendError($"GetNextLevelHashList failed for level {currentLevel - 1}.");
                return false;
            }
            alog_.LogDebug($"SyncTowardsLocal: Prepared List of hashes for level {currentLevel - 1}. Contains: {chunkRefCountPairList.Count} chunks.");
            // The store call has already read currentCompleteHashList_, so both lists can be
            // cleared and refilled in place.
            currentMissingHashList_.Clear();
            currentCompleteHashList_.Clear();
            HashSet<string> refCountIncList = new HashSet<string>();
            long bytesOnCurrentLevel = 0;
            foreach (var kv in chunkRefCountPairList)
            {
                currentCompleteHashList_.Add(kv.Key);
                if (kv.Value < 0)
                {
                    currentMissingHashList_.Add(kv.Key);
                }
                else
                {
                    if (currentLevel == 1 && !refCountIncList.Contains(kv.Key))
                    {
                        bytesOnCurrentLevel += kv.Value; // On level two, the value is the size of the underlying level-one chunk.
                    }
                    refCountIncList.Add(kv.Key);
                }
            }
            alog_.LogDebug($"SyncTowardsLocal: Split {chunkRefCountPairList.Count} chunks int {currentMissingHashList_.Count} missing, and {refCountIncList.Count} not missing.");

            // Nothing is reported when every child is missing or when currentLevel is above 1.
            if (bytesOnCurrentLevel > 0)
            {
                reporter_.ReportBMG(bytesOnCurrentLevel);
            }

            if (!repairMode_)
            {
                alog_.LogDebug($"PrepareNextLevelToFetch: Increment RefCount on {refCountIncList.Count} chunks not missing.");
                await deDupStore_.IncrementRefCount(refCountIncList);
                alog_.LogDebug("PrepareNextLevelToFetch: Increment RefCount Done.");
            }
            return true;
        }
    }
}
