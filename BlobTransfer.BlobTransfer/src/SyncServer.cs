/*
 * Runs sync operations between a deduplication store and a remote blob transfer endpoint, and can
 * delete blobs on either side or check that each can be reached. SyncAsync creates a
 * ReportCollector, registers its address with Reporter to get a context string, starts a SyncActor
 * on a cloned config, and tracks the pair in asyncInfoMap_ under that context. A final report or
 * CancelSync later removes the entry and stops the actor. Sync follows the same setup but waits
 * for the actor and returns its final report. The connection pools are created on first use, and
 * each borrowed client goes back through ReturnToPool.
 */
using System.Collections.Concurrent;
using Garrato.CsUtils.Logging;
using Ralneren.BlobTransfer;
using BlobTransfer.DeDupStore;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Actor;
using SyncReport = Ralneren.BlobTransfer.Sync_V0.SyncReport;
using BlobTransfer.Impl;


namespace BlobTransfer
{
    /// <summary>
    /// Settings for the server; each sync gets its own copy through Clone, so it can set its own
    /// cancellation token without changing the shared instance.
    /// </summary>
    public class SyncServerConfig : ImplConfigBase
    {
        public string ddConnection = "";
        public string remoteConnection = "";
        public BearerTokenDelegate? remoteTokenFunc = null;
        public BearerTokenDelegate? ddTokenFunc = null;
        public string blobStoreId = "";
        public int maxNumSenders = 0;
        public int maxNumFetchers = 0;
        /// <summary>
        /// A default CancellationToken is never cancelled, so syncs then stop only through their
        /// own linked sources.
        /// </summary>
        public CancellationToken cancellationToken = new CancellationToken();
        public int tcpPort = -1;
        public string tcpAddress = "";
        public ALog topLevelLogger = new ALog();

        /// <summary>
        /// Copy constructor used by Clone; it copies the listed fields and the base part.
        /// </summary>
        public SyncServerConfig(SyncServerConfig rhs) : base(rhs)
        {
            remoteConnection = rhs.remoteConnection;
            ddConnection = rhs.ddConnection;
            remoteTokenFunc = rhs.remoteTokenFunc;
            blobStoreId = rhs.blobStoreId;
            cancellationToken = rhs.cancellationToken;
            ddTokenFunc = rhs.ddTokenFunc;
            maxNumSenders = rhs.maxNumSenders;
            maxNumFetchers = rhs.maxNumFetchers;
            tcpPort = rhs.tcpPort;
            tcpAddress = rhs.tcpAddress;
        }

        public SyncServerConfig()
        {

        }

        public SyncServerConfig(string _ddConnection, string _remoteConnection)
        {
            ddConnection = _ddConnection;
            remoteConnection = _remoteConnection;
        }

        /// <summary>
        /// Returns the base type, so MakeSyncActorConfig casts the result back to SyncServerConfig.
        /// </summary>
        public override ImplConfigBase Clone()
        {
            return new SyncServerConfig(this);
        }
    }

    public class SyncServer : IAsyncDisposable, ISync
    {
        /// <summary>
        /// Null means sync is unavailable, either because null was passed in or because the
        /// constructor found no remote connection; SyncAsync then throws.
        /// </summary>
        SyncServerConfig? syncConfig_;

        protected ALog alog_;
        private DeDupStoreClientPool ddPool_;
        private RemoteBlobTransferPool remoteBtPool_;

        /// <summary>
        /// Per-sync state kept from SyncAsync until a final report, CancelSync or OnInterfaceDetach
        /// removes it.
        /// </summary>
        class AsyncInfo
        {
            public SyncActor? syncActor;
            public ReportCollector? reportCollector;
            public CancellationTokenSource combinedCancellationSource;
        }

        /// <summary>
        /// Keyed by the context string that Reporter.Register returns. Only SyncAsync adds entries,
        /// so blocking Sync calls are neither tracked nor counted against the limit of 20.
        /// </summary>
        ConcurrentDictionary<string, AsyncInfo> asyncInfoMap_ = new();

        string errMsg_ = "";


        /// <summary>
        /// An empty or null remoteConnection leaves the server usable for logging and connection
        /// checks but disables sync, with the reason kept in errMsg_ for GetLastError.
        /// </summary>
        public SyncServer(SyncServerConfig syncConfig)
        {
            alog_ = new ALog("SyncServer");
            syncConfig_ = syncConfig;

            if (syncConfig_ == null)
                return;

            if (syncConfig_.remoteConnection == null || syncConfig_.remoteConnection.Length == 0)
            {
                errMsg_ = "This instance of BlobTransfer is not configured with a Remote BlobTransfer. Hence No Sync!";
                syncConfig_ = null;
                return;
            }
        }


        //                                                 ~*Async*~
        #region Async
        public async Task<string> SyncAsync(Guid externalKey, Action<SyncReport> reportCallback)
        {
            alog_.AddRunContext("Key", externalKey);
            alog_.LogInformation("SyncAsync(" + externalKey.ToString() + ")");

            // Counts only the async syncs still in the map; finished or cancelled ones have
            // already been removed.
            if (asyncInfoMap_.Count >= 20)
            {
                throw new DrapiServerException("Too many concurrent ongoing SyncAsync operations. Limit is 20.");
            }


            if (syncConfig_ == null)
            {
                throw new DrapiServerException("Bad SyncServer. Config is missing.");
            }


            // The collector has to exist first because Reporter.Register takes its address; the
            // returned context then keys the map and is handed back to the caller.
            var reportCollector = await MakeReportCollector(reportCallback);
            var asyncContext = await Reporter.Register(reportCollector.GetAddress(), externalKey);

            var syncActorConfig = await MakeSyncActorConfig(asyncContext, externalKey);

            AsyncInfo info = new AsyncInfo();
            // Cancelling either the configured token or this linked source cancels the actor's
            // token, so CancelSync can stop one sync without touching the others.
            info.combinedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(syncConfig_.cancellationToken);
            // Set on the clone made in MakeSyncActorConfig, so the server's own config keeps the
            // original token.
            syncActorConfig.syncServerConfig.cancellationToken = info.combinedCancellationSource.Token;

            info.reportCollector = reportCollector;
            // The entry is added before the actor is created, so a report that ends the sync at
            // once finds it to remove.
            asyncInfoMap_[asyncContext] = info;
            info.syncActor = await SyncActor.Create(syncActorConfig);

            alog_.LogInformation("SyncAsync returning context: " + asyncContext + ". Sync operation started.");
            return asyncContext;
        }

        /// <summary>
        /// Builds the config synchronously and wraps it in a completed task; each call clones
        /// syncConfig_, so each actor gets its own copy.
        /// </summary>
        private Task<SyncActor.SyncActorConfig> MakeSyncActorConfig(string asyncContext, Guid externalKey)
        {
            SyncActor.SyncActorConfig syncActorConfig = new SyncActor.SyncActorConfig();
            syncActorConfig.context = asyncContext;
            syncActorConfig.externalKey = externalKey;
            syncActorConfig.syncServerConfig = (SyncServerConfig)syncConfig_.Clone();
            syncActorConfig.parentLogger = alog_;


            return Task.FromResult(syncActorConfig);
        }

        /// <summary>
        /// An unknown or already removed context does nothing. The actor is asked to stop and its
        /// token is cancelled before the collector stops, so the actor's last reports still have
        /// somewhere to go.
        /// </summary>
        public async Task CancelSync(string asyncContext)
        {
            AsyncInfo? info;

            // TryRemove lets only one of CancelSync and the final-report path in
            // MakeReportCollector handle a given entry.
            if (asyncInfoMap_.TryRemove(asyncContext, out info) && info != null)
            {
                if (info.syncActor != null)
                {
                    alog_.LogInformation("CancelSync()  Send Stop Signal to SyncActor.");
                    info.syncActor.SoftStop();
                }

                // Cancellation runs after SoftStop so that work blocked on the token also ends.
                info.combinedCancellationSource.Cancel();

                await Reporter.UnRegister(asyncContext);
                await Task.Delay(200); // Sync Actor needs to be able to talk to Actor. Give it a chance.

                if (info.reportCollector != null)
                {
                    alog_.LogInformation("CancelSync()  Send Stop Signal to ReportCollector.");
                    info.reportCollector.SoftStop();
                }

            }
        }
        #endregion

        //                                             ~*Sync Versions*~

        #region Sync
        public async Task<SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp = -1)
        {
            // Blocking form of SyncAsync. timeBeforeGiveUp is passed to JoinAsync; the default of
            // -1 is passed through unchanged.
            alog_.AddRunContext("Key", externalKey);

            // The key is logged as the Base64 text of the Guid's 16 bytes.
            alog_.LogInformation($"Sync({Convert.ToBase64String(externalKey.ToByteArray())})");

            // The linked token goes only into this sync's copy of the config, as in SyncAsync.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(syncConfig_.cancellationToken);
            // These start as null so the finally block can tell what was created before any
            // exception.
            ReportCollector reportCollector = null;
            string asyncContext = null;
            SyncActor syncActor = null;

            try
            {
                SyncReport lastSr = null;
                // Only a non-InProgress report is kept, so lastSr holds the final status once the
                // actor ends. A TimedOut report is not replaced by the error report of the stop.
                reportCollector = await MakeReportCollector((sr) =>
                {
                    if (sr.status == SyncReport.Status.InProgress)
                    {
                        alog_.LogDebug("Sync: InProgress Report: {0}", sr.asyncContext);
                    }
                    else if (lastSr?.status != SyncReport.Status.TimedOut)
                    {
                        alog_.LogDebug("Sync: InProgress Final Report: {0}", sr.status);
                        lastSr = sr;
                    }
                });
                asyncContext = await Reporter.Register(reportCollector.GetAddress(), externalKey);

                var syncActorConfig = await MakeSyncActorConfig(asyncContext, externalKey);
                syncActorConfig.syncServerConfig.cancellationToken = cancellationSource.Token;

                syncActor = await SyncActor.Create(syncActorConfig);
                // JoinAsync returns false when the actor has not finished within timeBeforeGiveUp.
                var finishedInTime = await syncActor.JoinAsync(timeBeforeGiveUp);

                // Example: the join times out and no final report has arrived, so the result is
                // TimedOut. If a final report had already arrived, that report is returned
                // instead.
                if (!finishedInTime && lastSr == null)
                {
                    lastSr = new SyncReport();
                    lastSr.errorMsg = "Timeout in Sync";
                    lastSr.status = SyncReport.Status.TimedOut;
                }

                // Reached when the actor finished in time but sent no status other than
                // InProgress.
                if (lastSr == null)
                {
                    lastSr = new SyncReport();
                    lastSr.errorMsg = "Internal Error. SyncActor finished, but No report available.";
                    lastSr.status = SyncReport.Status.InternalError;
                }

                await syncActor.StopAsync(); // So it can dispose nicely.

                // Cancelled after the actor has stopped, so it no longer waits on the token.
                cancellationSource.Cancel();

                // Called again in finally; the finally block also covers the exception path.
                reportCollector.SoftStop();
                return lastSr;
            }
            finally
            {
                // Also after an exception the actor and collector stop, and the registration goes.
                if (syncActor != null && syncActor.IsRunning())
                    await syncActor.StopAsync();
                reportCollector?.SoftStop();
                if (asyncContext != null)
                    await Reporter.UnRegister(asyncContext);
                // Disposing the linked source releases its link to the configured token.
                cancellationSource.Dispose();
            }
        }
        #endregion

        //                                             ~*DeleteBlob*~


        #region DeleteBlob
        public async Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays)
        {
            // A new CancellationToken is never cancelled, so getting a client here cannot be
            // aborted.
            var deDupStore = await ConnectToDeDup(new CancellationToken(), true);
            if (deDupStore == null)
            {
                return false; // Connection Error already logged.
            }

            // The client goes back to the pool also when DeleteBlob throws.
            try
            {
                return await deDupStore.DeleteBlob(externalKey, delayDeleteInDays);
            }
            finally
            {
                await ReturnToPool(deDupStore);
            }
        }

        public async Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays)
        {
            var remoteApi = await ConnectToRemoteBlobTransfer(new CancellationToken(), true);
            if (remoteApi == null)
            {
                return false; // Connection Error already logged.
            }

            try
            {
                return await remoteApi.DeleteBlob(externalKey, delayDeleteInDays);
            }
            finally
            {
                await ReturnToPool(remoteApi);
            }
        }

        #endregion

        /// <summary>
        /// Creates the pool on the first call; if creation returns null the field stays null and
        /// the next call tries again. A non-null result is a connected client that the caller must
        /// hand back through ReturnToPool.
        /// </summary>
        private async Task<DeDupStoreClient> ConnectToDeDup(CancellationToken ct, bool issueLogErrorOnFailure = true)

        {
            if (ddPool_ == null)
            {
                ddPool_ = await DeDupStoreClientPool.Create(syncConfig_.ddConnection, syncConfig_.ddTokenFunc, ct);
                if (ddPool_ == null)
                {
                    var errMsg = "Failed to establish connection to pool for DeDupStore Connections(" + syncConfig_.ddConnection + ").";
                    alog_.LogError(errMsg);
                    return null;
                }
            }

            var deDupStore = await ddPool_.GetAsync(ct);

            // A client that is null or reports no connection gives null, and the error is logged.
            if (deDupStore == null || !await deDupStore.IsConnectedAsync())
            {
                var errMsg = "No Connection to Deduplication Storage: " + syncConfig_.ddConnection;
                alog_.LogError(errMsg);
                return null;
            }

            return deDupStore;
        }

        /// <summary>
        /// Same flow as ConnectToDeDup for the remote pool, except that the connection check is
        /// synchronous.
        /// </summary>
        private async Task<RemoteProxy_V0> ConnectToRemoteBlobTransfer(CancellationToken ct, bool issueLogErrorOnFailure = true)
        {
            if (remoteBtPool_ == null)
            {
                remoteBtPool_ = await RemoteBlobTransferPool.Create(syncConfig_.remoteConnection, syncConfig_.remoteTokenFunc, ct);
                if (remoteBtPool_ == null)
                {
                    var errMsg = "Failed to establish connection to pool for Remote BlobTransfer Connections(" + syncConfig_.remoteConnection + ").";
                    alog_.LogError(errMsg);
                    return null;
                }
            }

            var remoteApi = await remoteBtPool_.GetAsync(ct);

            if (remoteApi == null || !remoteApi.IsConnected())
            {
                var errMsg = "Failed to Connect to Remote " + syncConfig_.remoteConnection + ".";
                alog_.LogError(errMsg);
                return null;
            }

            return remoteApi;
        }

        /// <summary>
        /// Hands the client back to the pool when one exists, otherwise disconnects it.
        /// </summary>
        private async Task ReturnToPool(DeDupStoreClient deDupStore)
        {
            if (ddPool_ != null)
            {
                await ddPool_.PutAsync(deDupStore);
            }
            else
            {
                await deDupStore.DisConnectAsync();
            }

        }

        /// <summary>
        /// Remote counterpart of the ReturnToPool above.
        /// </summary>
        private async Task ReturnToPool(RemoteProxy_V0 remoteApi)
        {
            if (remoteBtPool_ != null)
            {
                await remoteBtPool_.PutAsync(remoteApi);
            }
            else
            {
                await remoteApi.DisConnectAsync(true);
            }
        }


        /// <summary>
        /// True only when the pool exists and a connected client could be borrowed; the client is
        /// returned at once.
        /// </summary>
        public async Task<bool> CheckDeDupConnection()
        {
            var deDupStore = await ConnectToDeDup(new CancellationToken(), false);
            if (deDupStore == null)
            {
                return false; // Connection Error already logged.
            }

            await ReturnToPool(deDupStore);

            return true;
        }

        /// <summary>
        /// Remote counterpart of CheckDeDupConnection.
        /// </summary>
        public async Task<bool> CheckRemoteConnection()
        {
            var remoteApi = await ConnectToRemoteBlobTransfer(new CancellationToken(), false);
            if (remoteApi == null)
            {
                return false; // Connection Error already logged.
            }

            await ReturnToPool(remoteApi);

            return true;
        }

        /// <summary>
        /// Adds the id to the logger's run context; nothing else changes, so the task is already
        /// complete.
        /// </summary>
        public Task SetCorrelationId(Guid correlationId)
        {
            alog_.AddRunContext("SyncCorrelationId", correlationId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels every tracked async sync. Enumerating a ConcurrentDictionary while CancelSync
        /// removes entries is allowed, and Clear drops any entry still left afterwards.
        /// </summary>
        public async Task OnInterfaceDetach()
        {
            alog_.LogDebug($"OnInterfaceDetach. asyncInfoMap_: {asyncInfoMap_.Count}.");

            foreach (var sync in asyncInfoMap_)
            {
                await CancelSync(sync.Key);
            }

            asyncInfoMap_.Clear();
        }

        /// <summary>
        /// DisposeAsyncCore already runs OnInterfaceDetach; the second call cancels whatever is
        /// still in the map at that point.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();
            await OnInterfaceDetach();

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override point for subclasses; the base version only detaches.
        /// </summary>
        async protected virtual ValueTask DisposeAsyncCore()
        {
            await OnInterfaceDetach();
        }

        /// <summary>
        /// Holds the constructor's reason when sync is disabled, otherwise an empty string.
        /// </summary>
        string GetLastError()
        {
            return errMsg_;
        }



        /// <summary>
        /// Wraps the caller's callback so that a final report removes the sync's entry and stops
        /// its actor.
        /// </summary>
        async Task<ReportCollector> MakeReportCollector(Action<SyncReport> reportCallback)
        {
            // The caller's callback always runs first. Only statuses other than InProgress and
            // InVerification end the sync. For a blocking Sync the context has no entry, so
            // TryRemove fails and Sync stops its own actor.
            var reportCollector = await ReportCollector.Create(async (sr) =>
            {
                reportCallback(sr);

                // If sr is not OnGoing, then stop everything associated to this.
                if (sr.status != SyncReport.Status.InProgress && sr.status != SyncReport.Status.InVerification)
                {
                    AsyncInfo? info;
                    // Finding no entry here means CancelSync or OnInterfaceDetach has already
                    // handled this sync.
                    if (asyncInfoMap_.TryRemove(sr.asyncContext, out info))
                    {
                        if (info.syncActor != null)
                        {
                            await info.syncActor.StopAsync();
                        }
                    }

                }
            });

            return reportCollector;
        }
    }
}
