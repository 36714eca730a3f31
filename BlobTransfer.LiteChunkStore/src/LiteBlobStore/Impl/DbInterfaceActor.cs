/*
 * Runs a single actor that owns a SQLite database and a tree of append-only container files
 * holding encoded chunks, and answers store, fetch, size, reference-count and external-key
 * requests one message at a time. Run restarts InnerRun after any exception, and InnerRun waits
 * for a message, hands it to a handler, replies, and regularly deletes chunks whose RefCount has
 * reached zero. A ConfigRequest has to arrive first: it sets the storage paths and opens the
 * database, and other requests that arrive before it get no reply. The handlers share one open
 * connection (db_), one append stream (fs_) and a cached copy of the last container read. OpenDb
 * starts a transaction that CloseDb commits, so handlers call CloseDb wherever their changes must
 * reach disk.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;

using Garrato.CsUtils.Actor; 
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.GenericMethods;
using Garrato.CsUtils.Logging;
using BlobTransfer.ChunkStore;

using SQLite;

namespace LiteBlobStore.Impl
{
    /// <summary>
    /// State falls into three groups: storage paths set by the ConfigRequest, the open connection
    /// and append stream, and the cached copy of the last container read. lastErrMsg_ carries the
    /// most recent failure text from helpers back to the dispatcher. The dispatcher copies it into
    /// any reply whose own errMsg is empty.
    /// </summary>
    internal class DbInterfaceActor : ActorWithKeyStart
    {
        ALog alog_ = new ALog("DbInterfaceActor");

        /// <summary>
        /// Stays null until the first ConfigRequest. While it is null the dispatcher drops every
        /// other request, and the loops in Run and InnerRun keep going because they only stop on
        /// its cancelSingleton. It also supplies MakeHashOfHash, EncodeBlob and DecodeBlob, which
        /// turn chunk hashes into row keys and chunk bytes into stored bytes.
        /// </summary>
        Messages.ConfigRequest? config_; // settings sent by client via first request.

        /// <summary>
        /// dbTopDir_ is the configured root. fileStorage_ is root/ChunkStore, and container paths
        /// stored in Blob rows are relative to it. dbFName_ is root/ChunkStore.db.
        /// </summary>
        string? dbTopDir_ = null;
        string? fileStorage_ = null;
        string? dbFName_ = null;
        static readonly long MaxContainerSize = 10000000; // 10Mb. Not a flexible limit. Will always go over this by the size of the most recently written blob.
        /// <summary>
        /// Append stream for the container currently being written. It is opened on the first write
        /// after a switch and set back to null by a container switch, CloseDb, FileOnlyFlush and
        /// ReadEntireFile, so readers see every appended byte.
        /// </summary>
        FileStream? fs_ = null;
        /// <summary>
        /// Null means closed. When set, it holds the transaction that OpenDb began, and that
        /// transaction reaches disk only on CloseDb.
        /// </summary>
        SQLite.SQLiteConnection? db_ = null;
        /// <summary>
        /// Date-and-hour prefix of the container being written. Setting it to "" makes the next
        /// stored chunk start a new container with a higher number.
        /// </summary>
        string? currentPartialFName_ = null;
        public DbInterfaceActor() : base(100){
        }

        /// <summary>
        /// Cleared by the dispatcher before each request, so it only reflects failures of the
        /// current request.
        /// </summary>
        string lastErrMsg_ = "";
        /// <summary>
        /// A fresh GUID on every ConfigRequest. It is part of every container name, so containers
        /// from different configurations never share a file name.
        /// </summary>
        string uniqueBlobGroupId_ = "";
        /// <summary>
        /// Goes up by one for each new container and is never reset. The first container written
        /// gets number 1.
        /// </summary>
        long containerFileNo_ = 0;
        /// <summary>
        /// Source of the 0–99 ms random pauses between retries.
        /// </summary>
        System.Random random_ = new();
        /// <summary>
        /// Single SHA256 instance shared by ReCheck and the list fetch to recompute chunk hashes
        /// from their bytes.
        /// </summary>
        SHA256 sha256_ = SHA256.Create();
        /// <summary>
        /// Running totals of encoded bytes and chunks appended to containers since the actor was
        /// created.
        /// </summary>
        long grandTotalWritten_ = 0;
        long grandTotalNumChunks_ = 0;
        /// <summary>
        /// Kept as a field rather than a local, so that Run's exception handler can still send an
        /// error reply to the request being processed when the exception escaped.
        /// </summary>
        Messages.Request? lastRequest_ = null;


        /// <summary>
        /// The string argument is not passed on; startup goes through the base overload with the
        /// token and null.
        /// </summary>
        public override async Task<bool> StartAsync(string s, CancellationToken ct = default(CancellationToken))
        {
            return await StartAsync((ct), null);
        }

        /// <summary>
        /// Runs InnerRun in a loop. A normal return ends the actor, while an exception is logged,
        /// answered and followed by a fresh InnerRun. Because the loop only stops on cancellation
        /// once config_ is set, a handler that throws does not kill the actor.
        /// </summary>
        protected override async Task Run()
        {
            alog_ = new($"DbInterfaceActor({Task.CurrentId})"); // Create new logger to get new unique(!) thread-name

            do {
                try{
                    await InnerRun();
                    break; // A normal return is a stop.
                }
                catch (Exception e) {
                    // The failed request gets an ok=false reply with the exception text. The
                    // timeout path can also throw, but lastRequest_ is null there, so nothing is
                    // sent.
                    lastErrMsg_ = e.Message;
                    alog_.LogError(e, "DbInterfaceActor({0}): Exception: {1}", Task.CurrentId, lastErrMsg_);
                    if (lastRequest_ != null && lastRequest_.ReplyTo != null) {
                        Messages.Response errorResponse = new() {
                            errMsg = "Exception: " + lastErrMsg_,
                            ok = false
                        };
                        lastRequest_.ReplyTo.Send(errorResponse);
                    }
                }
            }while (config_ == null || ! config_.cancelSingleton.IsCancellationRequested); // Only repeat after internal exception.
        }

        /// <summary>
        /// Main message loop. It begins with CloseDb so that, after a restart, whatever the failed
        /// run left open is committed and closed, and the next handler starts from a fresh
        /// connection.
        /// </summary>
        private async Task InnerRun()
        {            
            CloseDb();

			// Measures time since the last refcount-zero cleanup. The cleanup runs on every idle
			// timeout, after the reference-changing requests, and after any other request once
			// more than 5000 ms have passed.
			Stopwatch sinceLastRefCount0Delete = Stopwatch.StartNew();

            // With no messages for 30,000 ms, WaitAsync returns a timeout message and the idle
            // work below runs.
            int idle = 30_000;
            while (config_ == null || !config_.cancelSingleton.IsCancellationRequested)
            { // Actual run...
                Message msg = await WaitAsync(idle);

                if (msg.IsStop())
                {
                    break;
                }
                else if (msg.IsTimeout())
                {
                    if (config_ != null)
                    {
                        // A missing storage directory is treated as fatal for this run. The throw
                        // goes to Run, which restarts InnerRun.
                        if (! Directory.Exists(fileStorage_)) {
                            throw new Exception("DbInterfaceActor Exception: ChunkStore file(" + fileStorage_ + ") lost.");
                        }
                        await DeleteRefCountZeroChunks();
                        sinceLastRefCount0Delete.Restart();
						// Drops the cached container copy and returns its buffer to the pool, so
						// memory is not held while idle and the next read loads fresh bytes.
						lastContainerPartialPath_ = "";
						if (lastEntireFileBlob_ != null) {
							byteArrayPool_.Return(lastEntireFileBlob_);
							lastEntireFileBlob_ = null;
						}
						lastEntireFileLength_ = -1;
                    }
                }
                else
                {
                    // Cleared before each request so that failure text from an earlier request
                    // cannot leak into this reply.
                    lastErrMsg_ = "";
                    lastRequest_ = msg as Messages.Request;
                    Messages.Response? response = null;

                    if (lastRequest_ == null) {
                        /////////// Internal Error
                        alog_.LogError("Unknown message type received by DbInterfaceActor.");
                        if (msg.ReplyTo != null) {
                            response = new Messages.Response() {
                                errMsg = "Unknown message type received by DbInterfaceActor.",
                                ok = false
                            };
                            msg.ReplyTo.Send(response);
                        }
                        continue;
                    }
                    else if (lastRequest_ is Messages.ConfigRequest) {
                        alog_.LogDebug("ConfigRequest.");
                        // The ConfigRequest is answered and disposed here and then skips the
                        // shared reply code below. Its handler is also the only place config_ is
                        // set.
                        response = await HandleConfigRequest((Messages.ConfigRequest) lastRequest_);
                        if (response != null && lastRequest_.ReplyTo != null) {
                            lastRequest_.ReplyTo.Send(response);
                        }
                        lastRequest_.Dispose();
                        lastRequest_ = null;
                        continue;
                    }
                    else if (config_ == null) {
                        /////////// Internal Error
                        alog_.LogError("Internal Error: DbInterfaceActor receives message type (" + lastRequest_.GetType().ToString() + ") BEFORE Config. Message Ignored.");
                        continue;
                    }                            
                    else if (lastRequest_ is Messages.StoreMultiBlobRequest) {
                        alog_.LogTrace("StoreMultiBlobRequest.");
                        response = await HandleStoreMultiBlobRequest((Messages.StoreMultiBlobRequest) lastRequest_);
                    }
                    else if (lastRequest_ is Messages.FlushRequest) {
                        alog_.LogTrace("FlushRequest.");
                        // Committing and closing both the connection and the container stream is
                        // all a flush needs, since every write goes through that transaction or
                        // stream.
                        CloseDb();
                        lastRequest_.ReplyTo?.Send(new Messages.Response() {ok = true, errMsg = ""});
                    }
                    else if (lastRequest_ is Messages.FetchBlobRequest) {
                        // Runs the fetch to completion before replying, and copies lastErrMsg_
                        // into the response when the response carries no error of its own.
                        Messages.FetchBlobResponse fetchResponse = FetchBlobAsync((Messages.FetchBlobRequest) lastRequest_).GetAwaiter().GetResult();
                        if (lastRequest_.ReplyTo != null) {
                            if (fetchResponse.errMsg.Length == 0 && lastErrMsg_.Length > 0) {
                                fetchResponse.errMsg = lastErrMsg_;
                            }
                            lastRequest_.ReplyTo.Send(fetchResponse);
                        }
                    }
                    else if (lastRequest_ is Messages.BlobSizeRequest) {
                        alog_.LogTrace("BlobSizeRequest.");
                        response = await HandleBlobSizeRequest((Messages.BlobSizeRequest) lastRequest_);
                    }
                    else if (lastRequest_ is Messages.SizeMapRequest) {
                        alog_.LogTrace("SizeMapRequest.");
                        response = await HandleSizeMapRequest((Messages.SizeMapRequest) lastRequest_);
                    }
                    else if (lastRequest_ is Messages.BindExternalKeyRequest) {
                        // Binding, marking, listing (which deletes outdated TopKeys) and refcount
                        // changes are each followed at once by the refcount-zero cleanup, so
                        // chunks freed by these requests are removed without waiting for the idle
                        // timeout.
                        response = await HandleBindExternalKeyRequest((Messages.BindExternalKeyRequest) lastRequest_);
                        await DeleteRefCountZeroChunks();
                        sinceLastRefCount0Delete.Restart();
                    }
                    else if (lastRequest_ is Messages.UpdateLastAccessTimeRequest) {
                        response = await HandleUpdateLastAccessTime((Messages.UpdateLastAccessTimeRequest) lastRequest_);
					}
                    else if (lastRequest_ is Messages.MarkExternalKeyDeletedRequest) {
                        response = await MarkExternalKeyDeleted((Messages.MarkExternalKeyDeletedRequest) lastRequest_);
                        await DeleteRefCountZeroChunks();
                        sinceLastRefCount0Delete.Restart();
                    }
                    else if (lastRequest_ is Messages.GetTopKeyInfoRequest) {
                        response = await HandleTopKeyInfoRequest((Messages.GetTopKeyInfoRequest) lastRequest_);
                        await DeleteRefCountZeroChunks();
                        sinceLastRefCount0Delete.Restart();
                    }
                    else if (lastRequest_ is Messages.ChunkRefCountRequest) {
                        response = await HandleChunkRefCount((Messages.ChunkRefCountRequest) lastRequest_);
                        await DeleteRefCountZeroChunks();
                        sinceLastRefCount0Delete.Restart();
                    }
                    else {
                        /////////// Internal Error
                        alog_.LogError("Internal Error: DbInterfaceActor receives unknown message type (" + lastRequest_.GetType().ToString() + ").");
                    }

                    // Handlers that return null, such as unknown types, get no reply. A handler
                    // that sets no errMsg but left text in lastErrMsg_ has that text passed on.
                    if (response != null && lastRequest_.ReplyTo != null) {
                        if (response.errMsg.Length == 0 && lastErrMsg_.Length > 0) {
                            response.errMsg = lastErrMsg_;
                        }
                        lastRequest_.ReplyTo.Send(response);
                    }
                    lastRequest_.Dispose();
                    lastRequest_ = null;

					// A steady stream of requests would never let the 30 s idle timeout fire, so
					// cleanup is also forced once more than 5 s have passed since the last one.
					if (sinceLastRefCount0Delete.ElapsedMilliseconds > 5000) {
						await DeleteRefCountZeroChunks();
						sinceLastRefCount0Delete.Restart();
					}


                    response = null;
                }
            }
        }

        /// <summary>
        /// Schedules an external key for deletion by writing a DeleteTime instead of deleting the
        /// row. For example, delayDays 7 sets DeleteTime to seven days after now. A TKC_Outdated
        /// listing later returns the row once that time has passed and removes it.
        /// </summary>
        async Task<Messages.Response> MarkExternalKeyDeleted(Messages.MarkExternalKeyDeletedRequest markExternalKeyDeletedRequest) {
            alog_.LogInformation("MarkExternalKeyDeleted. externalKey: {0}, delayDays: {1}", Convert.ToBase64String(markExternalKeyDeletedRequest.externalKey), markExternalKeyDeletedRequest.delayDays);
			DateTime deleteTime = DateTime.UtcNow.AddDays(markExternalKeyDeletedRequest.delayDays);
            string deleteTimeStr = Time.CompactTime(deleteTime);
            if (!OpenDb()) {
                return new Messages.Response() { ok = false, errMsg = "Failed to open DB." };
            }
            for (int retry = 0; retry < 5; retry++) {
                try {
                    // Only rows not already marked are touched, so marking twice gives the error
                    // reply below, and the first DeleteTime is kept.
                    int numChanges = db_!.Execute("UPDATE TopKey set DeleteTime = ? WHERE ExternalKey = ? AND DeleteTime IS NULL", deleteTimeStr, markExternalKeyDeletedRequest.externalKey);
                    if (numChanges == 0) {
                        return new Messages.Response() {ok = false, errMsg = "Unknown (or already deleted) ExternalKey."};
                    }
                    else {
                        alog_.LogInformation("MarkExternalKeyDeleted. Marked {0} external keys for deletion.", numChanges);
                    }
                    // CloseDb commits the transaction OpenDb began; without it the mark would stay
                    // pending until some later close.
                    CloseDb(); // Flush changes to disk.
                    return new Messages.Response() {ok=true};
                }
                catch (Exception e) {
                    lastErrMsg_ = e.Message;
                    alog_.LogWarning(e, "Exception in update operation to DB or file: {0}. Retry: {1} ", e.Message, retry);
                    await Task.Delay(random_.Next(100));
                }
            }
            // Reached after all five retries threw; the exception text is in lastErrMsg_.
            return new Messages.Response() {ok=false, errMsg = lastErrMsg_};
        }

        /// <summary>
        /// Binds an external key to a top blob hash and level, or removes the binding. An empty
        /// hash or a negative level means delete.
        /// </summary>
        async Task<Messages.Response> HandleBindExternalKeyRequest(Messages.BindExternalKeyRequest bindExternalKeyRequest) {
            if (bindExternalKeyRequest.hash.Length == 0 || bindExternalKeyRequest.level < 0) {
                alog_.LogInformation("HandleBindExternalKeyRequest. Unconditional DELETE ExternalKey: {0}.", bindExternalKeyRequest.externalKey.ToString());
            }
            else {
                alog_.LogDebug("HandleBindExternalKeyRequest. ExternalKey: {0}, Hash: {1}, Level: {2}", Convert.ToBase64String(bindExternalKeyRequest.externalKey), bindExternalKeyRequest.hash, bindExternalKeyRequest.level);
            }
            DateTime createTime = DateTime.UtcNow;
            string nowStr = Time.CompactTime(createTime);
            if (!OpenDb()) {
                return new Messages.Response() { ok = false, errMsg = "Failed to open DB." };
            }

            for (int retry = 0; retry < 10; retry++) {
                try {
                    if (bindExternalKeyRequest.hash.Length == 0  || bindExternalKeyRequest.level < 0 ) {
                        db_!.Execute("DELETE FROM TopKey WHERE ExternalKey = ?", bindExternalKeyRequest.externalKey);
                    }
                    else {
                        // REPLACE overwrites any existing row for the key. It resets CreateTime
                        // and LastAccessTime to now and sets DeleteTime to NULL, so rebinding a
                        // key also clears any pending deletion mark.
                        db_!.Execute("REPLACE INTO TopKey (ExternalKey, BlobKey, BlobLevel, AssumedLength, UserProperty, CreateTime, LastAccessTime, DeleteTime) VALUES(?, ?, ?, ?, ?, ?, ?, NULL)",
                                                        bindExternalKeyRequest.externalKey,
                                                        bindExternalKeyRequest.hash, bindExternalKeyRequest.level, 
                                                        bindExternalKeyRequest.length, bindExternalKeyRequest.userProperty, nowStr, nowStr);
                    }
                    CloseDb(); // Flush changes to disk.
                    return new Messages.Response() {ok=true};
                }
                catch (Exception e) {
                    lastErrMsg_ = e.Message;
                    alog_.LogWarning(e, "Exception in write operation to DB or file: {0}. Retry: {1} ", e.Message, retry);
                    await Task.Delay(random_.Next(100));
                }
            }
            // Reached after all ten retries threw; the exception text is in lastErrMsg_.
            CloseDb();
            return new Messages.Response() {ok=false, errMsg = lastErrMsg_};
        }

        /// <summary>
        /// Sets LastAccessTime to now on a key that is not marked for deletion; marked or unknown
        /// keys give ok=false. There is no CloseDb here, so the update stays in the open
        /// transaction until a later handler or flush commits it.
        /// </summary>
        async Task<Messages.Response> HandleUpdateLastAccessTime(Messages.UpdateLastAccessTimeRequest updateLastAccessTimeRequest) {
            alog_.LogDebug("HandleUpdateLastAccessTime. ExternalKey: {0}", updateLastAccessTimeRequest.externalKey.ToString());
            DateTime now = DateTime.UtcNow;
            string nowStr = Time.CompactTime(now);

            if (!OpenDb()) {
                return new Messages.Response() { ok = false, errMsg = "Failed to open DB." };
            }

            for (int retry = 0; retry < 3; retry++) {
                try {
                    int rowsUpdated = db_!.Execute("UPDATE TopKey SET LastAccessTime = ? WHERE ExternalKey = ? AND DeleteTime IS NULL", nowStr, updateLastAccessTimeRequest.externalKey);
                    if (rowsUpdated == 0) {
                        lastErrMsg_ = "Unknown(or already deleted) ExternalKey provided to UpdateLastAccessTime.";
                        alog_.LogWarning(lastErrMsg_);
                        return new Messages.Response() {ok = false, errMsg = lastErrMsg_};
                    }
                    break;
                }
                catch (Exception e) {
                    lastErrMsg_ = e.Message;
                    alog_.LogWarning(e, "Exception in UPDATE TopKey statement: {0}. Retry: {1} ", e.Message, retry);
                    await Task.Delay(random_.Next(100));
                }
            }
            return new Messages.Response() {ok=true};
        }

        /// <summary>
        /// Lists TopKey rows either for one external key or for a category. Each valid row becomes
        /// a TopKeyInfo in a dictionary keyed by external key. For the TKC_Outdated category, the
        /// rows returned are also deleted in the same pass.
        /// </summary>
        async Task<Messages.GetTopKeyInfoResponse?> HandleTopKeyInfoRequest(Messages.GetTopKeyInfoRequest topKeyInfoRequest) {
            if (topKeyInfoRequest == null)
                return null;
            Messages.GetTopKeyInfoResponse retVal = new();

            if (!OpenDb()) {
                retVal.errMsg = "Failed to open DB.";
                return retVal;
            }

            List<TopKey> topKeys = null;

            DateTime now = DateTime.UtcNow;
            string nowStr = Time.CompactTime(now);

            HashSet<byte []> externalKeysToDelete = new(new ByteArrayComparer());

            // Paging applies only when maxNum is positive, and OFFSET only when skip is positive
            // as well. For example, maxNum 50 and skip 100 append " LIMIT 50 OFFSET 100"; a skip
            // with maxNum 0 is ignored and all rows come back.
            string skipLimit = "";
            if (topKeyInfoRequest.maxNum > 0)
            {
                skipLimit = $" LIMIT {topKeyInfoRequest.maxNum}";
                if (topKeyInfoRequest.skip > 0)
                {
                    skipLimit += $" OFFSET {topKeyInfoRequest.skip}";
                }
            }

            int numSkippedDueToBadEK = 0;
            for (int retry = 0; retry < 5; retry++) {
                try {
                    // A given externalKey takes precedence over categoryToList and ignores paging.
                    // It also excludes rows already marked for deletion.
                    if (topKeyInfoRequest.externalKey != null) { // Get ONE SPECIFIC TopKey.
                        topKeys = db_!.Query<TopKey>("SELECT * from TopKey WHERE ExternalKey = ? AND DeleteTime IS NULL", topKeyInfoRequest.externalKey);
                    }
                    else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_Outdated) {
                        topKeys = db_!.Query<TopKey>("SELECT * from TopKey WHERE DeleteTime <= ? " + skipLimit, nowStr);
                    }
                    else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_All) {
                        topKeys = db_!.Query<TopKey>("SELECT * from TopKey " + skipLimit);
                    }
                    else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_DeleteMarked) {
                        topKeys = db_!.Query<TopKey>("SELECT * from TopKey WHERE DeleteTime IS NOT NULL " + skipLimit);
                    }
                    else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_Active) {
                        topKeys = db_!.Query<TopKey>("SELECT * from TopKey WHERE DeleteTime IS NULL " + skipLimit);
                    }
                    else { // Internal Error!!!!
                        return retVal;
                    }
                    // An empty result still returns ok=false, with a message naming the category
                    // that was searched.
                    if (topKeys == null || topKeys.Count == 0) {
                        if (topKeyInfoRequest.externalKey != null) {
                            retVal.errMsg = "No entry for key: " + Convert.ToBase64String(topKeyInfoRequest.externalKey) + " found (or it's marked for deletion).";
                        }
                        else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_Outdated) {
                            retVal.errMsg = "No oudated TopKeys found.";
                        }
                        else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_DeleteMarked) {
                            retVal.errMsg = "No TopKeys marked for Delete found.";
                        }
                        else if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_Active) {
                            retVal.errMsg = "No Active TopKeys found.";
                        }
                        else {
                            retVal.errMsg = "No keys found in TopKey.";
                        }

                        return retVal;
                    }
                    retVal.ok = true;
                    foreach (TopKey topKey in topKeys) {
                        ChunkStore.TopKeyInfo topKeyValue = new();
                        // Rows whose ExternalKey is not 16 bytes long are left out of the result
                        // and counted in numSkippedDueToBadEK.
                        if (topKey.ExternalKey.Length != 16) {
                            ++numSkippedDueToBadEK;
                            continue;
                        }
                        topKeyValue.blobKey = topKey.BlobKey;
                        topKeyValue.blobLevel = topKey.BlobLevel;
                        topKeyValue.length = topKey.AssumedLength;
                        topKeyValue.userProperty = topKey.UserProperty;
                        topKeyValue.createTime = topKey.CreateTime;
                        topKeyValue.lastAccessTime = topKey.LastAccessTime;
                        if (topKey.DeleteTime != null) {
                            topKeyValue.deleteTime = topKey.DeleteTime;
                        }
                        topKeyValue.externalKey = topKey.ExternalKey;
                        retVal.topKeys[topKey.ExternalKey] = topKeyValue;
                        // Outdated keys are gathered during the loop and deleted after it, so the
                        // listing reads every row before any delete runs.
                        if (topKeyInfoRequest.categoryToList == ChunkStore.TopKeyCategory.TKC_Outdated) {
                            externalKeysToDelete.Add(topKey.ExternalKey);
                        }
                    } // end foreach (TopKey in topkeys)
                    foreach (byte [] externalKeyToDelete in externalKeysToDelete) {
                        alog_.LogInformation("Delete External Key " + Convert.ToBase64String(externalKeyToDelete) + " from DB.");
                        db_!.Execute("DELETE FROM TopKey WHERE ExternalKey = ?", externalKeyToDelete);
                    }
                    return retVal;

                }
                catch (Exception e) {
                    lastErrMsg_ = e.Message;
                    retVal.errMsg = lastErrMsg_;
                    alog_.LogWarning(e, "Exception in select operation to DB or file: {0}. Retry: {1} ", e.Message, retry);
                    // Reset so that a failed attempt's partial count does not add to the next
                    // attempt's count.
                    numSkippedDueToBadEK = 0;
                    await Task.Delay(random_.Next(100));
                }
            }
            // Internal KeyValidator caused the skipping. Compensate and find Keys past the limit.
            if (numSkippedDueToBadEK > 0 && topKeyInfoRequest.maxNum > 0) 
            {
                int skipForThisSelect = topKeyInfoRequest.skip <= 0 ? 0 : topKeyInfoRequest.skip; // Start off where previous operation should have ended
                int skipForNextSelect = skipForThisSelect + 1 + (topKeyInfoRequest.maxNum - numSkippedDueToBadEK); // Start after previous operation.
                Messages.GetTopKeyInfoRequest innerSelectInfoRequest = new() {
                    categoryToList = topKeyInfoRequest.categoryToList, 
                    externalKey = null,  // Never used past this if-statement). Everything else has been matched in top select.
                    maxNum = numSkippedDueToBadEK,
                    skip = skipForNextSelect 
                };
                Messages.GetTopKeyInfoResponse? innerSelectResponse = await HandleTopKeyInfoRequest(innerSelectInfoRequest);
                if (innerSelectResponse!.ok) { // Only add data if it was OK.
                    foreach (KeyValuePair <byte[], ChunkStore.TopKeyInfo> tki in innerSelectResponse.topKeys) {
                        retVal.topKeys[tki.Key] = tki.Value;
                    }                    
                }
            }
            return retVal;
        }

        /// <summary>
        /// Adds or subtracts one reference on each listed chunk row in batches, and returns
        /// ok=false if any batch fails all five tries. An empty hash set runs no statement and
        /// returns ok=true.
        /// </summary>
        async Task<Messages.Response?> HandleChunkRefCount(Messages.ChunkRefCountRequest chunkRefCountRequest) {
            if (chunkRefCountRequest == null)
                return null;

            Messages.Response retVal = new();
            retVal.ok = false;

            if (!OpenDb()) {
                retVal.errMsg = "Failed to open DB.";
                return retVal;
            }

            HashSet<string> chunkHashes = chunkRefCountRequest.chunkHashes;
            retVal.ok = true;

            int maxNumInSet = 1000;

            List<string> hashOfHashList = new(maxNumInSet);

            // For example, RefCount 2 becomes 3, while a negative RefCount becomes 1000001 instead
            // of being incremented.
            string updateStmtBase = "UPDATE Blob SET RefCount = CASE WHEN RefCount < 0 THEN 1000001 ELSE RefCount + 1 END";
            if (chunkRefCountRequest.decrement) {
                // The decrement has no floor: 1 becomes 0, which DeleteRefCountZeroChunks then
                // removes, and 0 becomes -1.
                updateStmtBase = "UPDATE Blob SET RefCount = RefCount-1";
            }

            int numProcessed = 0;
            foreach (string chunkHash in chunkHashes) {
                // Blob rows are keyed by the hash-of-hash, never by the chunk hash itself, so each
                // hash is converted before it goes into the IN list.
                string chunkHashOfHash = config_!.MakeHashOfHash(chunkHash, "");
                hashOfHashList.Add(chunkHashOfHash);
                ++numProcessed;
                // Runs one UPDATE per 1000 hashes, plus the final partial batch. numProcessed
                // counts processed hashes so the last batch is flushed. For example, 2500 hashes
                // give batches of 1000, 1000 and 500.
                if (hashOfHashList.Count >= maxNumInSet || numProcessed >= chunkHashes.Count) {
                    // do SQL changes
                    System.Text.StringBuilder sb = new("", (hashOfHashList.Count - 1) * 2 + 1);
                    // Builds one placeholder per key. For 3 keys this gives "?,?,?", whose 5
                    // characters match the (3-1)*2+1 capacity reserved above.
                    foreach (string hash in hashOfHashList) {
                        if (sb.Length > 0) {
                            sb.Append(",?");
                        }
                        else {
                            sb.Append("?");
                        }
                    }
                    string updateStmt = updateStmtBase + " where Key IN (" + sb.ToString() + ")";
                    int retry = 0;
                    for (; retry < 5; retry++) {
                        try {
                            int numChanged = db_!.Execute(updateStmt, hashOfHashList.ToArray());
                            alog_.LogInformation("HandleChunkRefCount: {0} --> {1}.", 
                                        numChanged, updateStmtBase);
                            break;
                        }
                        catch (Exception e) {
                            alog_.LogError(e, "HandleDereferenceChunks: Exception in retry loop({0}): {1}", retry, e.Message);
                            await Task.Delay(random_.Next(100));
                            // OpenDb returns at once while db_ is still set, so it only reopens
                            // when something closed the connection.
                            OpenDb();
                        }
                    }
                    // A batch that failed all five tries fails the request.
                    if (retry == 5) {
                        retVal.ok = false;
                        retVal.errMsg = "HandleChunkRefCount: update failed.";
                    }
                    hashOfHashList.Clear();
                } // end if (operate on MaxNumInStore)
            } // end foreach(ChunkHash)
            return retVal;
        }

        /// <summary>
        /// Reads a whole container into bufferForResult and returns the read result, or -1 after
        /// three failed attempts. The append stream is closed first so bytes written earlier reach
        /// the file and the file is not held open.
        /// </summary>
        async Task<long> ReadEntireFile(string partialPathToContainer, byte[] bufferForResult) {
            if (fs_ != null) {
                fs_.Close();
                fs_.Dispose();
                fs_ = null;
            }
            int retry = 0;
            while (true) {
                // retry is checked before it is incremented, so attempts run with retry 0, 1 and
                // 2, and the fourth pass returns -1.
                if (retry++ > 2) {
                    lastErrMsg_ = "ReadEntireFile: Failed to read from Blob File: " + partialPathToContainer;
                    return -1;
                }
                try {
                    string fullFPath = Path.Combine(fileStorage_!, partialPathToContainer);
                    return await Garrato.CsUtils.Common.File.ReadAsync(fullFPath, bufferForResult);
                }
                catch (Exception e) {
                    lastErrMsg_ = e.Message;
                    alog_.LogError(e, "ReadEntireFile: Exception in file-read retry loop({0}): {1}", retry, lastErrMsg_);
                    // CloseDb also commits pending database changes before the next attempt.
                    CloseDb();
                }
                await Task.Delay(random_.Next(100));
            }
        }

        /// <summary>
        /// Creates the root and ChunkStore directories, opens (and if needed creates) the database,
        /// and resets write state. A failed open returns ok=false, and config_ stays set.
        /// </summary>
        Task<Messages.Response?> HandleConfigRequest(Messages.ConfigRequest configRequest)
        {
            config_ = configRequest;
            dbTopDir_ = config_.blobStorageLocation;
            dbTopDir_.DirCreateOrThrow();
            fileStorage_ = Path.Combine(dbTopDir_, "ChunkStore");
            fileStorage_.DirCreateOrThrow();
            dbFName_ = Path.Combine(dbTopDir_, "ChunkStore.db");
            
            if (! OpenDb()) {
                return Task.FromResult<Messages.Response?>(new Messages.Response() {ok = false});
            }

            // An empty prefix never matches the date prefix, so the first stored chunk opens a new
            // container.
            currentPartialFName_ = "";

            // SafeFileName makes the GUID text usable inside container file names.
            uniqueBlobGroupId_ = Guid.NewGuid().ToString();
            uniqueBlobGroupId_ = BlobStoreUtils.SafeFileName(uniqueBlobGroupId_);

            return Task.FromResult<Messages.Response?>(new Messages.Response() {ok = true});
        }

        /// <summary>
        /// Stores a batch of chunks keyed by hash. Chunks already present and readable only get a
        /// reference bump. Others are encoded, appended to the current container and recorded in
        /// Blob. storedHashes maps each handled hash to true when it already existed and false when
        /// it was written now. Processing stops at the first database failure.
        /// </summary>
        async Task<Messages.StoreMultiBlobResponse?> HandleStoreMultiBlobRequest(Messages.StoreMultiBlobRequest ? storeMultiBlobRequest)
        {
            if (storeMultiBlobRequest == null)
                return null;

            alog_.LogDebug($"HandleStoreMultiBlobRequest: {storeMultiBlobRequest.blobsWithHash.Count} chunks.");
            Messages.StoreMultiBlobResponse retVal = new() {ok=false, storedHashes = new Dictionary<string, bool>(storeMultiBlobRequest.blobsWithHash.Count) };

            TimeMeasure timer = new();

            int numBytesStored = 0;
            int numBytesNotStored = 0;
            int numChunksStored = 0;
            int numChunksNotStored = 0;
            List<string> hashList = new(storeMultiBlobRequest.blobsWithHash.Count);
            int numChunks = storeMultiBlobRequest.blobsWithHash.Count;
            Stopwatch chunkStoreTime = Stopwatch.StartNew();

            foreach (KeyValuePair<string, byte []> chunkHashAndChunk in storeMultiBlobRequest.blobsWithHash) {
                hashList.Add(chunkHashAndChunk.Key);
            }
            if (hashList.Count == 0)
                return retVal;

			// Entering "new" mode. Load different contianer files for every single chunk write operation.
			lastContainerPartialPath_ = "";
            // Writing appends to containers, so any cached container copy could be missing new
            // bytes; the cache is dropped before existing chunks are checked.
            if (lastEntireFileBlob_ != null) {
                byteArrayPool_.Return(lastEntireFileBlob_);
                lastEntireFileBlob_ = null;
            }
            lastEntireFileLength_ = -1;

            Dictionary<string, Blob?> dbBlobs = await GetBlobEntriesFromDb(hashList); // Cannot use partialPathToContianer, since type (not-chunk) blob would not map well to details fetched from DB with GetBlobEntriesFromDb
            // A failed lookup stores nothing, since REPLACE would reset the counts of rows it missed.
            if (dbBlobs == null) {
                retVal.errMsg = "HandleStoreMultiBlobRequest: lookup failed.";
                return retVal;
            }
            // Setup is done. Verify and sort out existing blobs.
            HashSet<string> alreadyExistSet = new();
            HashSet<string> suspendedSet = new(); // Store-entry where storelength == -1 (set while writing blob to avoid zombie blobs).
            
            // Each existing row falls into one of three cases. StoreLength -1 means suspended, and
            // the chunk is rewritten. A row that passes every check is already stored, and only
            // its reference count is bumped. A row that fails a check is marked suspended and
            // rewritten.
            foreach (KeyValuePair<string, Blob?> kvp in dbBlobs) {
                Blob? dbBlob = kvp.Value;
                string hash = kvp.Key;
                if (dbBlob != null) {
                    string hashOfHash = dbBlob.Key;
                    if (dbBlob.StoreLength == -1) {
                        suspendedSet.Add(hash);
                        continue;
                    }
                    FileOnlyFlush(); // To make sure file is up to date with df entries. Close file but DON'T close SQLite
                    string completeFilePath = Path.Combine(fileStorage_!, dbBlob.PartialPathToContainer);
                    bool seemOk = System.IO.File.Exists(completeFilePath);
                    if (seemOk) {
                        long fileLength = new FileInfo(completeFilePath).Length;
                        // The row must fit inside the file. For example, Offset 4000 and
                        // StoreLength 1000 need a file of at least 5000 bytes, so a 4500-byte file
                        // fails.
                        seemOk = dbBlob.Offset + dbBlob.StoreLength <= fileLength;
                    }
					byte[]? chunkBlob = null;
					if (seemOk) {
                        chunkBlob = await ReadBlobFromFileAsync(dbBlob);
						if (chunkBlob == null) {
							alog_.LogError($"Bad Chunk. Failed to read it back from FileSystem! Hash: {hash}. HoH: {hashOfHash}.");
							seemOk = false;
						}
						else if (dbBlob.PlainLength != chunkBlob.Length) {
							alog_.LogError($"Bad Chunk. Length Mismatch! Hash: {hash}. HoH: {hashOfHash}. PL: {dbBlob.PlainLength}. BL: {chunkBlob.Length}.");
							seemOk = false;
						}
					}
                    if (seemOk && chunkBlob != null) {
						// Even a chunk that reads back with the right length must hash back to the
						// requested hash before it is trusted.
						byte[]? rehash = ReCheck(chunkBlob, hash); 
						if (rehash == null) {
							alog_.LogError($"Bad Chunk. ReHash Failed! Hash: {hash}. HoH: {hashOfHash}. Offset: {dbBlob.Offset}. StoreLength: {dbBlob.StoreLength}.");
                            seemOk = false;
						}
                    }
                    if (seemOk) { // Good existing chunk
                        retVal.storedHashes[hash] = true; // return previously stored.
                        alreadyExistSet.Add(hash);
                        numBytesNotStored += (int) kvp.Value!.PlainLength;
                        ++numChunksNotStored;
                        continue;
                    }
                    else {
                        lastErrMsg_ = $"Bad existing Chunk. HoH: {hashOfHash}. PP: {dbBlob.PartialPathToContainer}. Offset: {dbBlob.Offset}. PlainLength: {dbBlob.PlainLength}.";
                        // Bad existing chunk!
                        suspendedSet.Add(hash);
                        // Marking the row with StoreLength -1 makes reads treat it as deleted, and
                        // the UPDATE path below rewrites it in place with the bytes from this
                        // request.
                        CleanUpInDb(hashOfHash, keyIsHashOfHash: true);

                        retVal.errMsg = lastErrMsg_;
                        alog_.LogError(lastErrMsg_);
                    }
                }
            } // end foreach existing Chunk

            alog_.LogDebug($"HandleStoreMultiBlobRequest: {alreadyExistSet.Count} chunks alreadyExist.");
            alog_.LogDebug($"HandleStoreMultiBlobRequest: {suspendedSet.Count} chunks in suspendedSet.");
            dbBlobs.Clear();

            DateTime now = DateTime.UtcNow;

            OpenDb(); // When not storing, there's no need to re-open RW db, but for refcount updates we go for the RW db.

            // Update all old ones to signal they have been recently accessed
            HashSet<string> updateList = new();
            int ix = 0;
            foreach (string hash in alreadyExistSet) {
                ++ix;
                updateList.Add(config_!.MakeHashOfHash(hash, ""));
                // Flushes a batch at 1000 keys or at the last existing hash. For example, 2300
                // existing chunks give batches of 1000, 1000 and 300.
                if (updateList.Count >= 1000 || ix >= alreadyExistSet.Count) {
                    List<string> ulist = new(updateList.Count);
                    System.Text.StringBuilder sb = new("", (updateList.Count - 1) * 2 + 1);
                    foreach (string key in updateList) {
                        if (sb.Length > 0) {
                            sb.Append(",?");
                        }
                        else {
                            sb.Append("?");
                        }
                        ulist.Add(key);
                    }
                    // Existing rows with a negative RefCount are set to refCountForExistingUnset;
                    // others gain one. The value is joined into the SQL text rather than passed as
                    // a parameter.
                    string updateStmt = "UPDATE Blob SET RefCount = CASE WHEN RefCount < 0 THEN " + storeMultiBlobRequest.refCountForExistingUnset + " ELSE RefCount + 1 END where Key IN (" + sb.ToString() + ")";
                    // Do not retry type storage operations. Move on! This only affects RefCount which will print a warning every 5Sec until all overdue deletes are done. 
                    try {
                        var numUpdated = db_!.Execute(updateStmt, updateList.ToArray());
                        alog_.LogTrace("chunks updated: {0}", numUpdated);
                    }
                    catch (Exception e) {
                        alog_.LogWarning("Database Exception when updating Blob Table: {0}", e.Message);
                    }
                    updateList.Clear();
                }
            }

			// The date part becomes a directory (yyyy/MM/dd). The hour is used as the first part
			// of the file name inside that directory.
			string partialDirPath = Path.Combine($"{now.ToString("yyyy")}", $"{now.ToString("MM")}", $"{now.ToString("dd")}");
            // "hh" is the hour on a 12-hour clock, so 1 a.m. and 1 p.m. both give "01".
            string partialDirHour = $"{now.ToString("hh")}";
            string partialFNamePart1 = Path.Combine(partialDirPath, partialDirHour);
			if (lastEntireFileBlob_ != null) {
				byteArrayPool_.Return(lastEntireFileBlob_);
				lastEntireFileBlob_ = null;
			}
			lastContainerPartialPath_ = "";
			lastEntireFileLength_ = -1;

            // Chunks that all exist already are a success too.
            retVal.ok = true;
			foreach (string hash in hashList) {
                if (alreadyExistSet.Contains(hash))
                {
                    continue;
                }
                byte[] blob = storeMultiBlobRequest.blobsWithHash[hash];
                string hashOfHash = config_!.MakeHashOfHash(hash, "");
                byte[]? encodedBlob = config_.EncodeBlob(blob);

                // A new container is started when the date/hour prefix changes or when the open
                // container already exceeds MaxContainerSize (10,000,000 bytes). The size check
                // runs before each write, so one more chunk always lands in the old container
                // first.
                if (partialFNamePart1 != currentPartialFName_ || (fs_ != null && fs_.Length > MaxContainerSize)) {
                    alog_.LogDebug("Change file write from '{0}' to '{1}'", 
                        currentPartialFName_ + "_" + uniqueBlobGroupId_ + "_" + containerFileNo_.ToString() + ".data",
                        partialFNamePart1 + "_" + uniqueBlobGroupId_ + "_" + (containerFileNo_+1).ToString() + ".data");
                    if (fs_ != null) {
                        fs_.Close();
                        fs_.Dispose();
                        fs_ = null;
                    }
                    currentPartialFName_ = partialFNamePart1;
                    ++containerFileNo_;
                    fileStorage_.DirCreateOrThrow();
                    // Only the date directory is needed, since the hour is part of the file name.
                    Path.Combine(fileStorage_, partialDirPath).DirCreateOrThrow();
                }

                // For example, prefix yyyy/MM/dd/hh with container number 3 gives
                // "yyyy/MM/dd/hh_<group id>_3.data" relative to fileStorage_.
                string completePartialPath = currentPartialFName_ + "_" + uniqueBlobGroupId_ + "_" + containerFileNo_.ToString() + ".data";

                if (fs_ == null) {
                    // FileMode.Append creates the file if it is missing and positions writes at
                    // its end, which matches the offset taken from fs_.Length below.
                    fs_ = System.IO.File.Open(Path.Combine(fileStorage_, completePartialPath), FileMode.Append);
                }

                if (fs_ == null) {
                    lastErrMsg_ = "DoStoreBlobAsync: Failed to Open Blob Container " + Path.Combine(fileStorage_, completePartialPath);
                    alog_.LogError(lastErrMsg_);
                    retVal.errMsg = lastErrMsg_;
                    retVal.ok = false;
                    return retVal;
                }
                long offset = fs_.Length; // Append mode sends to the end no matter where you change position to do reads.
                await fs_.WriteAsync(encodedBlob);
                grandTotalWritten_ += encodedBlob.Length;
                ++grandTotalNumChunks_;
 
                bool dbResult = false;
                for (int retry = 0; retry < 3; retry++) { // Quietly retry. Flagging suspension at end if real issue.
                    try {
                        // A suspended row is updated in place to the new location, which keeps its
                        // RefCount. Any other new chunk gets a REPLACE that sets RefCount to
                        // refCountForNewEntries.
                        if (suspendedSet.Contains(hash)) {
                            int numChanged = db_!.Execute("UPDATE Blob SET PartialPathToContainer = ?, Offset = ?, StoreLength = ?, PlainLength = ? WHERE Key = ?",
                                        completePartialPath, offset, encodedBlob.Length, blob.Length, hashOfHash);
							alog_.LogInformation($"RECOVER Chunk {hash} / {hashOfHash}  {numChanged}");
							dbResult = numChanged == 1;

							break;
                        }

                        int rowsChanged = db_!.Execute("REPLACE INTO Blob (Key, PartialPathToContainer, Offset, StoreLength, PlainLength, RefCount) VALUES(?, ?, ?, ?, ?, ?)"
							, hashOfHash, completePartialPath, offset, encodedBlob.Length, blob.Length, storeMultiBlobRequest.refCountForNewEntries
						);
						alog_.LogDebug($"REPLACE Chunk {hash} / {hashOfHash}  {rowsChanged}");
						dbResult = rowsChanged == 1;

                        break;
                    }
                    catch (Exception e) {
                        lastErrMsg_ = e.Message;
                        alog_.LogWarning(e, "Exception in write operation to DB or file: {0}. Retry: {1} ", e.Message, retry);
                    }
				} // End retry loop
                encodedBlob = null; // Skip returning to pool. Way too risky.

				// The first chunk whose row could not be written ends the request with ok=false.
				// Chunks written before it keep their rows and their storedHashes entries.
				if (! dbResult) {
                    retVal.errMsg = lastErrMsg_;
                    alog_.LogError($"Stored failed for chunk {hash}: {lastErrMsg_}.");
                    retVal.ok = false;
                    return retVal;
                }
                retVal.ok = true;
                lastErrMsg_ = "";
                retVal.storedHashes[hash] = false;
                numBytesStored += blob.Length;
                ++numChunksStored;
            } // end foreach (Chunk)
            // Commits every row change of this request and closes the container stream.
            CloseDb();
            hashList.Clear();
            long storeTimeMs = timer.Get();

            alog_.LogDebug($"Store: NumChunks: {numChunksStored}+{numChunksNotStored}={storeMultiBlobRequest.blobsWithHash.Count}; NumBytes: {numBytesStored}+{numBytesNotStored}={(numBytesStored+numBytesNotStored)} bytes storied in {storeTimeMs} ms.");

            storeMultiBlobRequest = null;
            return retVal;
        }


        /// <summary>
        /// Closes only the container stream and leaves the database transaction open, so file
        /// lengths and reads see all appended bytes.
        /// </summary>
        void FileOnlyFlush() {
            if (fs_ == null)
                return;
            fs_.Close();
            fs_.Dispose();
            fs_ = null;
        }

        /// <summary>
        /// Marks one Blob row as suspended with StoreLength -1, taking either a hash-of-hash or a
        /// chunk hash that is converted first. Exceptions are swallowed, and nothing is committed
        /// here; the mark reaches disk with the next CloseDb.
        /// </summary>
        void CleanUpInDb(string key, bool keyIsHashOfHash) {
            OpenDb();
            if (db_ != null) {
                try {
                    OpenDb();
                    string hashOfHash = key;
                    if (! keyIsHashOfHash) {
                        hashOfHash = ChunkStore.MakeHashOfHash(key, ""); // Not using actual iv
                    }
                    int changes = db_.Execute("UPDATE Blob SET StoreLength = -1 WHERE Key = ?", hashOfHash);
                    if (1 != changes) {
                        alog_.LogWarning("CleanUpInDb. Key not found: " + hashOfHash + " / " + key);
                    }
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Marks every row in one container as suspended, used when the container file is missing.
        /// Unlike CleanUpInDb it commits right away through CloseDb.
        /// </summary>
        void CleanEntireFileFromDb(string partialPathToContainer) {
            OpenDb();
            if (db_ != null) {
                try {
                    db_.Execute("UPDATE Blob SET StoreLength = -1 WHERE PartialPathToContainer = ?", partialPathToContainer);
                }
                catch (Exception e) {
                    alog_.LogError(e, "Update Blob failed.");
                }
            }
            CloseDb();
        }


        /// <summary>
        /// Looks up Blob rows for a list of chunk hashes. Every requested hash becomes a key, with
        /// null where no row exists, and the whole result is null if a batch fails all five tries.
        /// </summary>
        async Task<Dictionary<string, Blob?>> GetBlobEntriesFromDb(List<string> blobHashes) {
            if (blobHashes == null)
				return null;

            Dictionary<string, Blob?> retVal = new(blobHashes.Count);

            if (blobHashes.Count == 0)
                return retVal;

            foreach (string hash in blobHashes) {
                retVal[hash] = null;
            }

            HashSet<string> querySet = new();
            Dictionary<string, string> mapBackSet = new(blobHashes.Count);
            for (int ix = 0; ix < blobHashes.Count; ++ix) {
                string blobHash = blobHashes[ix];
                string hashOfHash = config_!.MakeHashOfHash(blobHash, "");
                
                querySet.Add(hashOfHash);
                mapBackSet[hashOfHash] = blobHash;

                // A batch is queried once it holds more than 500 keys, or at the last hash. For
                // example, 1200 hashes give batches of 501, 501 and 198.
                if (querySet.Count > 500 || ix == blobHashes.Count - 1) {
                    List<string> hashOfHashList = new(querySet.Count);
                    System.Text.StringBuilder sb = new("", (querySet.Count - 1) * 2 + 1);
                    foreach (string hash in querySet) {
                        if (sb.Length > 0) {
                            sb.Append(",?");
                        }
                        else {
                            sb.Append("?");
                        }
                        hashOfHashList.Add(hash);
                    }
                    string query = "select * from Blob where Key IN (" + sb.ToString() + ") order by PartialPathToContainer";

                    List<Blob> dbBlobs = null;
                    for (int retry = 0; retry < 5; retry++) {
                        try {
                            OpenDb();
                            dbBlobs = db_!.Query<Blob>(query, hashOfHashList.ToArray());
                            break;
                        }
                        catch (Exception e) {
                            alog_.LogError("DB Exception in GetBlobEntriesFromDb: {0} (Retry: {1})", e.Message, retry);
                            await Task.Delay(random_.Next(100));
                            CloseDb();
                        }
                    }
                    if (dbBlobs != null) {
                        foreach (Blob dbBlob in dbBlobs) {
                            // Rows come back keyed by hash-of-hash, and mapBackSet turns each one
                            // back into the caller's chunk hash.
                            if (mapBackSet.TryGetValue(dbBlob.Key, out string? key) ) {
                                retVal[key] = dbBlob;
                            }
                        }
                    }
                    else {
                        // All five tries failed: null, so no row is taken as missing.
                        return null;
                    }
                    querySet.Clear();
                    mapBackSet.Clear();
                    dbBlobs = null;
                }
            }
            querySet.Clear();
            mapBackSet.Clear();

            return retVal;
        }

        /// <summary>
        /// Returns Blob rows ordered by container and key. maxNumBlobs 0 returns nothing, a
        /// negative value returns the whole table, and a positive one pages with skip. Rows that
        /// fail all retries give an empty list.
        /// </summary>
        async Task<List<LiteBlobStore.Impl.Blob>> ListBlobEntriesFromDb(int maxNumBlobs, int skip)
        {
            List<LiteBlobStore.Impl.Blob> retVal = new(Math.Max(maxNumBlobs, 0));
            // Sorting by container lets a caller reading rows in order reuse the single cached
            // container copy in ReadBlobFromFileAsync instead of reloading it.
            string query = "select * from Blob order by PartialPathToContainer, Key";
            if (maxNumBlobs == 0)
            {
                return retVal;
            }
            if (maxNumBlobs > 0)
            {
                query = query + $" LIMIT {maxNumBlobs} OFFSET {skip}";
            }

            List<Blob> dbBlobs = null;
            for (int retry = 0; retry < 5; retry++) {
                try {
                    OpenDb();
                    dbBlobs = db_!.Query<Blob>(query);
                    break;
                }
                catch (Exception e) {
                    alog_.LogError("DB Exception in ListBlobEntriesFromDb: {0} (Retry: {1})", e.Message, retry);
                    await Task.Delay(random_.Next(100));
                    CloseDb();
                }
            }
            if (dbBlobs != null) {
                foreach (Blob dbBlob in dbBlobs) {
                    retVal.Add(dbBlob);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Commits and disposes the connection, then closes the container stream. A failing commit
        /// is logged and the connection is still dropped.
        /// </summary>
        void CloseDb() {
            if (db_ != null) {
                try {
                    // Save to disk
                    db_.Commit();
                    db_.Dispose();
                }
                catch (Exception e) {
                    alog_.LogError("DB Exception in CloseDb: {0}. Ignored!", e.Message);
                }
                db_ = null;
            }
            if (fs_ != null) {
                fs_.Close();
                fs_.Dispose();
                fs_ = null;
            }
        }

        /// <summary>
        /// Opens db_ if needed, after making sure the file, both tables and any missing columns
        /// exist. Up to three attempts are made, each followed on failure by a blocking 100–299 ms
        /// pause, and false is returned if all fail.
        /// </summary>
        bool OpenDb()
        {
            if (db_ != null)
                return true;

            int retry = 0;
            while (retry++ < 3) {
                try {
                    // A missing database file is created with both tables through a separate
                    // connection that is committed and closed before the checks below.
                    if (! System.IO.File.Exists(dbFName_)) {
                        SQLite.SQLiteConnection db = new SQLite.SQLiteConnection(dbFName_, true);
                        LiteBlobStore.Impl.Blob.CreateTable(db);
                        LiteBlobStore.Impl.TopKey.CreateTable(db);
                        db.Commit();
                        db.Close();
                        db = null;
                    }
                    {
                        SQLiteConnection dbEmptyCreator = new(dbFName_);

                        // Check for existance of tables
                        string query = @"select count(*) from sqlite_master where type = 'table' AND name = ?";
                        // Covers an existing file that lacks a table: sqlite_master lists the
                        // tables, and a zero count creates the missing one.
                        List<int> tableEntry = dbEmptyCreator.Query<int>(query, "Blob");
                        if (tableEntry[0] < 1)
                            LiteBlobStore.Impl.Blob.CreateTable(dbEmptyCreator);

                        tableEntry = dbEmptyCreator.Query<int>(query, "TopKey");
                        if (tableEntry[0] < 1)
                            LiteBlobStore.Impl.TopKey.CreateTable(dbEmptyCreator);

                        // Alter and add missing columns if needed
                        LiteBlobStore.Impl.Blob.AlterTable(dbFName_);
                        LiteBlobStore.Impl.TopKey.AlterTable(dbFName_);

                        dbEmptyCreator.Commit();
                        dbEmptyCreator.Close();
                    }
                    db_ = new SQLiteConnection(dbFName_);
                    // SaveTransactionPoint begins a transaction on the new connection, so the
                    // writes that follow stay pending until CloseDb commits them.
                    db_.SaveTransactionPoint();
                    return true;
                }
                catch (Exception ex) {
                    alog_.LogError("DB Exception in OpenDb: {0}. Retry: {1}", ex.Message, retry);
                    Task.Delay(random_.Next(100, 300)).GetAwaiter().GetResult();
                }
            }
            return false;
        }

        /// <summary>
        /// Puts a fetched chunk into the response only if it was read and hashes back to its key.
        /// Otherwise the row is marked suspended, the entry is null and errMsg takes lastErrMsg_.
        /// </summary>
        void ReCheckAndStoreChunk(Messages.FetchBlobResponse storeChunkIn, byte[]? chunk, string chunkHashInReading, string partialPathToContainer)
        {
            if (chunk == null) {
                alog_.LogError($"Failed to extract Chunk from storage file({partialPathToContainer}). Requested Hash: {chunkHashInReading}.");
                CleanUpInDb(chunkHashInReading, false);
                storeChunkIn.errMsg = lastErrMsg_;
                storeChunkIn.blobs[chunkHashInReading] = null;
                return;
            }
            chunk = ReCheck(chunk, chunkHashInReading);

            if (chunk == null)
            {
                alog_.LogError("Recheck on chunk failed even after ReRead. Hash: " + chunkHashInReading + ".");
                CleanUpInDb(chunkHashInReading, false);
                storeChunkIn.errMsg = lastErrMsg_;
                storeChunkIn.blobs[chunkHashInReading] = null;
            }
            storeChunkIn.blobs[chunkHashInReading] = chunk;
        }

        /// <summary>
        /// Two modes: with no blobHashes it pages through the whole Blob table using maxNumChunks
        /// and skip; otherwise it fetches the listed hashes. Chunks that cannot be found or
        /// verified get null entries, and ok stays true in both modes.
        /// </summary>
        async Task<Messages.FetchBlobResponse> FetchBlobAsync(Messages.FetchBlobRequest ? fetchBlobRequest)
        {
            Messages.FetchBlobResponse fetchResponse = new();
            int numToFetch = fetchBlobRequest.maxNumChunks;
            if (fetchBlobRequest.blobHashes != null) {
                numToFetch = fetchBlobRequest.blobHashes.Count;
            }
            fetchResponse.blobs = new Dictionary<string, byte[]?>(Math.Max(numToFetch, 0));

            fetchResponse.ok = false;

            if (fetchBlobRequest.blobHashes == null) {
                // GET Entire DB as requested
                List<LiteBlobStore.Impl.Blob> dbBlobs = await ListBlobEntriesFromDb(numToFetch, fetchBlobRequest.skip);

                foreach (Blob dbBlob in dbBlobs) {
                    byte[]? blob = await ReadBlobFromFileAsync(dbBlob);
                    if (blob != null) {
                        // In list mode results are keyed by the hash of the bytes actually read,
                        // so a corrupted chunk shows up under its recomputed hash rather than its
                        // row's.
                        fetchResponse.blobs[ChunkStore.ComputeHashStr(blob, sha256_)] = blob;
                    }
                }
                fetchResponse.ok = true;
                return fetchResponse;
            }

            Dictionary<string, Blob?> blobsFromDb = await GetBlobEntriesFromDb(fetchBlobRequest.blobHashes); // Cannot use partialPathToContianer, since "type (not-chunk) blob" does not map well to details fetched from DB with GetBlobEntriesFromDb
            fetchResponse.blobs = new Dictionary<string, byte[]?>(numToFetch);
            fetchResponse.ok = true;

            if (blobsFromDb == null || blobsFromDb.Count == 0)
                return fetchResponse;

            foreach (string blobHash in fetchBlobRequest.blobHashes)
            {
                // A hash listed twice is fetched only once.
                if (! fetchResponse.blobs.TryGetValue(blobHash, out byte [] ?chunkBlob) ) { // if not previously fetched
                    if (! blobsFromDb.TryGetValue(blobHash, out Blob ? dbBlob) || dbBlob == null) {
                        alog_.LogWarning("Chunk with Hash: " + blobHash + " missing in DB.");
                        fetchResponse.blobs[blobHash] = null;
                        continue;
                    }
                    chunkBlob = await ReadBlobFromFileAsync(dbBlob);
                    ReCheckAndStoreChunk(fetchResponse, chunkBlob, blobHash, dbBlob!.PartialPathToContainer);
                }
            }
            return fetchResponse;
        }

        /// <summary>
        /// Recomputes the chunk's hash and returns the bytes unchanged on a match, or null on a
        /// mismatch or null input.
        /// </summary>
        byte[]? ReCheck(byte[] blob, string blobHash)
        {
            if (blob == null)
                return null;
            
            string hash = ChunkStore.ComputeHashStr(blob, sha256_);

            if (hash != blobHash) {
                alog_.LogWarning($"Chunk with hash: '{blobHash}' is corrupt!. HoH: {ChunkStore.MakeHashOfHash(blobHash, "")}. Rehash: {hash}");
                return null;
            }

            return blob;
        }
        /// <summary>
        /// Copies one chunk's stored bytes out of a whole-container buffer into a new array.
        /// </summary>
        byte[] GetBlobFromContainerBlob(byte[] containerBlob, int offset, int length)
        {
			Span<byte> chunkBlob = new Span<byte>(containerBlob, offset, length);
			if (chunkBlob == default(Span<byte>))
                return null;
            return chunkBlob.ToArray();
        }

        /// <summary>
        /// One-container read cache: the rented buffer, the number of valid bytes in it, and the
        /// relative path it was loaded from. An empty path means nothing is cached.
        /// </summary>
        private byte[]? lastEntireFileBlob_ = null;
        private int    lastEntireFileLength_ = -1;
        private string lastContainerPartialPath_ = "";
        /// <summary>
        /// Pool for container buffers, holding arrays up to 11,000,000 bytes, five per size bucket,
        /// which covers a container of 10,000,000 bytes plus one more chunk.
        /// </summary>
        private ArrayPool<byte> byteArrayPool_ = ArrayPool<byte>.Create(11000000, 5);

        /// <summary>
        /// Callers treat a negative size as a missing file.
        /// </summary>
        long GetContainerFileSize(string partialPathToContainer) {
            string fullFPath = Path.Combine(fileStorage_!, partialPathToContainer);
            return Garrato.CsUtils.Common.File.GetSize(fullFPath);
        }

        /// <summary>
        /// Reads and decodes one chunk. The whole container is loaded into the cache when the row
        /// names a different container than the cached one, and the chunk is then sliced out at
        /// Offset for StoreLength bytes. Suspended rows, read failures, out-of-range rows and
        /// failed decodes all return null with lastErrMsg_ set.
        /// </summary>
        private async Task<byte []?> ReadBlobFromFileAsync(Blob dbBlob) {
            if (dbBlob == null)
                return null;

			if (dbBlob.StoreLength == -1) {
                lastErrMsg_ = "Chunk marked as deleted.";
				return null;
			}

            if (dbBlob.PartialPathToContainer != lastContainerPartialPath_) {
                alog_.LogDebug("ReadBlobFromFileAsync: Establish New Container: " + dbBlob.PartialPathToContainer);
                if (lastEntireFileBlob_ != null) {
                    byteArrayPool_.Return(lastEntireFileBlob_);
                }
                lastEntireFileBlob_ = null;
                lastContainerPartialPath_ = ""; // No container is cached until this one is read.
                long entireFileSize = GetContainerFileSize(dbBlob.PartialPathToContainer);
                if (entireFileSize < 0) {
                    lastErrMsg_ = "Non-existing(?) file: " + dbBlob.PartialPathToContainer + ".";
                    return null;
                }
                lastEntireFileLength_ = (int) entireFileSize;
                // Rent can hand back an array longer than requested, so lastEntireFileLength_
                // records how much of it holds file bytes.
                lastEntireFileBlob_ = byteArrayPool_.Rent(lastEntireFileLength_);
                long bytesRead = await ReadEntireFile(dbBlob.PartialPathToContainer, lastEntireFileBlob_);
                if (entireFileSize != bytesRead) {
                    lastErrMsg_ = "Failed to read file containing Blob (" + dbBlob.PartialPathToContainer + ")";
                    lastEntireFileLength_ = -1;
					lastEntireFileBlob_ = null;
					return null;
                }
                lastContainerPartialPath_ = dbBlob.PartialPathToContainer;
            }
            string hashOfHash = dbBlob.Key;
            // Bounds the slice by both the file length and the buffer length. For example, Offset
            // 9,990,000 and StoreLength 20,000 in a 10,000,000-byte container fail here, and the
            // row is marked suspended.
            if (dbBlob.Offset + dbBlob.StoreLength > Math.Min(lastEntireFileLength_, lastEntireFileBlob_.Length)) {
                CleanUpInDb(dbBlob.Key, true);
				lastErrMsg_ = "Suspicious file containing Blob (" + dbBlob.PartialPathToContainer + "). File too small!";
				alog_.LogError(lastErrMsg_);
				return null;
			}
            var chunkBlob = GetBlobFromContainerBlob(lastEntireFileBlob_, (int)dbBlob.Offset, (int)dbBlob.StoreLength);
            if (chunkBlob == null) {
                lastErrMsg_ = "Failed to extract Blob from (" + dbBlob.PartialPathToContainer + ").";
                alog_.LogError(lastErrMsg_);
                return null;
            }
            // DecodeBlob reverses the EncodeBlob applied when storing, so the result is the plain
            // chunk.
            var decodedBlobData = config_.DecodeBlob(chunkBlob);
            if (decodedBlobData == null) {
                lastErrMsg_ = "Failed to decode blob with hashofhash: " + hashOfHash + ".";
                alog_.LogError(lastErrMsg_);
                return null;
            }
            return decodedBlobData;
        }

        async Task<Messages.SizeMapResponse?> HandleSizeMapRequest(Messages.SizeMapRequest sizeMapRequest) {
            if (sizeMapRequest == null)
                return (null);
            await FetchBlobSizes(sizeMapRequest.blobHashes);

            Messages.SizeMapResponse retVal = new();
            // Sizes are fetched a second time here, and the first result is unused.
            retVal.blobSizes = await FetchBlobSizes(sizeMapRequest.blobHashes);
            retVal.ok = true;
            return retVal;
        }
        /// <summary>
        /// Sums the plain sizes of the listed chunks. Any hash without a known size returns
        /// ok=false with size 0; for example, sizes 100 and 250 give ok=true and 350.
        /// </summary>
        async Task<Messages.BlobSizeResponse?> HandleBlobSizeRequest(Messages.BlobSizeRequest blobSizeRequest) {
			if (blobSizeRequest == null)
				return (null);

            Dictionary<string, long> sizes = await FetchBlobSizes(blobSizeRequest.blobHashes);

            Messages.BlobSizeResponse retVal = new() { ok = false, size = 0 };
            long sum = 0;
            foreach (string blobHash in blobSizeRequest.blobHashes) {
                // A missing key, or a key whose size is -1, fails the sum.
                if (! sizes.TryGetValue (blobHash, out long size) || size < 0) {
                    return retVal;
                }
                sum += size;
            }
            retVal.ok = true;
            retVal.size = sum;
            return retVal;
        }

        /// <summary>
        /// Maps each listed chunk hash to its plain length, or -1 when it has no usable row. Along
        /// the way, rows in missing containers and rows reaching past their file's end are marked
        /// suspended.
        /// </summary>
        async Task<Dictionary<string, long>?> FetchBlobSizes(List<string> blobHashes) { // => sizes
            lastErrMsg_ = "";
            if (blobHashes == null)
                return null;

            Dictionary<string, long> retVal = new(blobHashes.Count);
            for (int ix = 0; ix < blobHashes.Count; ++ix) {
                retVal[blobHashes[ix]] = -1;
            }

            Dictionary<string, Blob?>? blobsFromDb = await GetBlobEntriesFromDb(blobHashes);
            if (blobsFromDb == null || blobsFromDb.Count == 0)
                return retVal;
            Dictionary<string, long> partialFilesLengths = new(blobHashes.Count);
            Dictionary<string, long> computedSizes = new();
            HashSet<string> cleaned = new();

            foreach (string blobHash in blobHashes) {
                long blobSize = -1;
                long fetchedLength = -1;
                // partialFilesLengths is keyed by chunk hash, so a hash listed twice reuses its
                // first answer.
                if (! partialFilesLengths.TryGetValue(blobHash, out fetchedLength)) {
                    if (blobsFromDb!.TryGetValue (blobHash, out Blob? dbBlob)) {
                        // Null rows, suspended rows and rows in a container already found bad are
                        // skipped, and their result stays -1.
                        if (dbBlob == null || dbBlob!.StoreLength == -1 || cleaned.Contains(dbBlob.PartialPathToContainer))
                            continue;
                        string hashOfHash = dbBlob!.Key;

                        // computedSizes caches each container's file size, so many chunks in one
                        // container cost a single size lookup.
                        if (! computedSizes.TryGetValue(dbBlob.PartialPathToContainer, out blobSize)) {
                            blobSize = GetContainerFileSize(dbBlob.PartialPathToContainer);
                            if (blobSize < 0) {
                                lastErrMsg_ = "Non-existing(?) file: " + dbBlob.PartialPathToContainer + ".";
                                alog_.LogError(lastErrMsg_);
                                // A missing container suspends all of its rows, and adding it to
                                // cleaned skips later hashes in it.
                                CleanEntireFileFromDb(dbBlob.PartialPathToContainer);
                                cleaned.Add(dbBlob.PartialPathToContainer);
                                continue;
                            }
                            computedSizes[dbBlob.PartialPathToContainer] = blobSize;
                        }
                        // A row reaching past the end of its file is suspended, and its whole
                        // container is then skipped for the rest of this call.
                        if (dbBlob.Offset + dbBlob.StoreLength > blobSize) {
                            CleanUpInDb(dbBlob.Key, true);
                            cleaned.Add(dbBlob.PartialPathToContainer);
                            lastErrMsg_ = "Suspicious file containing Blob (" + dbBlob.PartialPathToContainer + "). File too small!";
                            continue;
                        }
                        // The size reported is PlainLength, the decoded chunk length, not the
                        // stored length.
                        fetchedLength = dbBlob.PlainLength;
                        partialFilesLengths[blobHash] = fetchedLength;
                    }
                    else {
                        /////////// Internal Error?  Not finding all keys or find multiple keys! => Check for DB Corruption
                        continue;
                    }
                }
                retVal[blobHash] = fetchedLength;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the plain length of one chunk, or -1 for an empty hash, when the key does not
        /// match exactly one row, or when its container file is missing.
        /// </summary>
        public async Task<long> FetchBlobSize(string blobHash) {
            if (string.IsNullOrEmpty(blobHash))
                return -1;

            string hashOfHash = config_.MakeHashOfHash(blobHash, "");

            if (! Directory.Exists(fileStorage_)) {
                throw new Exception("DbInterfaceActor.FetchBlobSize Exception: ChunkStore file(" + fileStorage_ + ") lost.");
            }

            Blob? dbBlob = null;

            for (int retry = 0; retry < 10; retry++) {
                try {
                    OpenDb();
                    // Zero rows or more than one row both return -1 at once without retrying.
                    List<Blob> blobs = db_!.Query<Blob>("select * from Blob where Key = ?", hashOfHash);
                    if (blobs == null || blobs.Count != 1)
                        return -1;
                    dbBlob = blobs[0];
                    break;
                }
                catch (Exception e) {
                    alog_.LogError(e, "FetchBlobSize: Exception in retry loop({0}): {1}", retry, lastErrMsg_);
                    await Task.Delay(random_.Next(100));
                }
            }

			// A missing container suspends every row in it before -1 is returned.
			if (! System.IO.File.Exists(Path.Combine(fileStorage_, dbBlob!.PartialPathToContainer))) {
                CleanEntireFileFromDb(dbBlob.PartialPathToContainer);
                return -1;
            }
            return dbBlob.PlainLength;
        }

        /// <summary>
        /// Deletes Blob rows with RefCount 0 and removes a container file only when none of its
        /// rows has a RefCount other than 0. A container mixing zero and other rows keeps its file,
        /// so the zero rows' bytes stay on disk but lose their row. Negative RefCounts (unknown)
        /// are not deleted and count as in use.
        /// </summary>
        private async Task DeleteRefCountZeroChunks() {
            // Retries the whole cleanup up to five times. Any exception restarts it from the first
            // query after a short pause, and a run that finds nothing to delete ends at once.
            int retry = 0;
            while (retry < 5) {
                try {
                    OpenDb();
                    HashSet<string> zeroEntryCandidates = new();
                    // First pass: every container that holds at least one RefCount 0 row is a
                    // candidate.
                    List<string> refCount0Entries = db_!.QueryScalars<string>("SELECT DISTINCT PartialPathToContainer FROM Blob WHERE RefCount = 0");
                    foreach (string candidate in refCount0Entries) {
                        zeroEntryCandidates.Add (candidate);
                    }
                    if (zeroEntryCandidates.Count == 0) {
                        break;
                    }

                    alog_.LogInformation($"DeleteRefCountZeroChunks: Num Containers with some RefCountZero chunks: {zeroEntryCandidates.Count}");
                    int numOldCandidateContainers = zeroEntryCandidates.Count;
                    // Erase all candidates that are in use. (May be additional positive-refcount candidates in addition to the zeroEntryCandiates, thus the optimization with the count)
                    refCount0Entries = db_.QueryScalars<string>("SELECT distinct PartialPathToContainer from Blob where RefCount <> 0");
                    // Second pass removes any candidate that also holds a row with a non-zero
                    // RefCount. The loop stops early once no candidates remain.
                    foreach (string keep in refCount0Entries) {
                        zeroEntryCandidates.Remove (keep);
                        if (zeroEntryCandidates.Count == 0) {
                            break;
                        }
                    }
                    alog_.LogInformation($"DeleteRefCountZeroChunks: Num Containers with ONLY RefCountZero chunks: {zeroEntryCandidates.Count}");

                    // Rows with RefCount 0 are removed from every container, including containers
                    // whose file is kept.
                    int numBlobEntriesDeleted = db_!.Execute("DELETE FROM Blob WHERE RefCount = 0");
                    // Each remaining candidate held only zero-count rows, so its file has no rows
                    // left and is deleted. A failed delete is ignored and leaves the file on disk.
                    foreach (string santa in zeroEntryCandidates) {
                        try {
                            System.IO.File.Delete (Path.Combine(fileStorage_!, santa));
                        }
                        catch {
                            // Ignored.
                        }
                    }
                    if (zeroEntryCandidates.Count > 0) {
						Dir.RemoveEmptyDirsRecursive(fileStorage_!); // Will just return silently if there are no empty dirs.
					}

                    alog_.LogInformation("Deleted {0} chunks from {1} containers. Delete {2} containers that was emptied.", numBlobEntriesDeleted, numOldCandidateContainers, zeroEntryCandidates.Count);
                    // Commits the deletions right away; when nothing was deleted the transaction
                    // is left open.
                    if (numBlobEntriesDeleted > 0) {
                        CloseDb();
                    }
                    // The deleted files may include the container being written, so the next
                    // stored chunk starts a new container instead of appending to the current
                    // name.
                    currentPartialFName_ = "";
                    break;
                }
                catch (Exception e) {
                    lastErrMsg_ = e.Message;
                    alog_.LogError(e, "DeleteRefCountZeroChunks: Exception in retry loop({0}): {1}", retry, lastErrMsg_);
                    await Task.Delay(random_.Next(100));
                }
                ++retry;
            }
        }
    }
}
