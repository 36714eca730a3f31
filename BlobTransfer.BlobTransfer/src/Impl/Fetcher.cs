using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Logging;
using Ralneren.BlobTransfer;
using BlobTransfer.DeDupStoreApi;



namespace BlobTransfer.Impl
{
    /// <summary>
    /// Fetcher handles the downloading of chunks from a remote server.
    /// It assumes that the remoteClient has been setup to reflect specific remote via it's config.
    /// config_ will provide the local files to use when writing chunks locally.
    /// 
    /// Note that the creator of the fetcher thread needs to handle registration in the ReportCollector
    /// or other places that the SyncReports should be distributed.
    /// 
    /// When an order is completed the fetcher will issue a SyncReport to the originalPromise and idle.
    /// 
    /// A failure is noted by the client/requester via a timeout watchdog.
    /// 
    /// </summary>
    public class Fetcher: TransmitterBase
    {
        /// <summary>
        /// Builds a fetcher and starts its actor; returns null when startup fails, so callers must
        /// check the result before using it.
        /// </summary>
        public static async Task<Fetcher?> Create(SyncServerConfig config, int fetcherNo, Address fetchManager)
        {
            Fetcher fetcher = new Fetcher(config, fetcherNo, fetchManager);
            
            bool ok = await fetcher.StartAsync();
            if (!ok)
            {
                return null;
            }
            
            return fetcher;
        }

        private Fetcher(SyncServerConfig config, int fetcherNo, Address fetchManager)
            : base (config, fetcherNo, fetchManager, "Fetcher")
        {
            
        }
       

        /// <summary>
        /// Actor loop. It waits up to 2000 ms per message, so the timeout branch doubles as a
        /// periodic health check while the fetcher is idle or waiting.
        /// </summary>
        protected override async Task InnerRun()
        {
            // Per-run counters start empty so the confirmed bytes and hashes only cover orders
            // handled by this run.
            numBytesConfirmedTransmitted_ = 0;
            confirmedTransmitted_.Clear();
           
            alog_.LogInformation("Fetcher {0} STARTED", transmitterNo_);

            while (KeepOn())
            {
                Message msg = await WaitAsync(2000);
                lastErrMsg_ = "";

                // Watchdog reports a timeout.
                if (msg.IsStop())
                {
                    alog_.LogInformation("Fetcher {0} Told to stop", transmitterNo_);
                    
                    break;
                }

                if (msg.IsTimeout())
                {
                    // Quit trying. It is a timeout. 
                    bool doStop = false;

                    // Sometimes this happens, if the client has been waiting for a long time on a transmit order (because another client transmitted the chunk).
                    if (remoteApi_?.IsConnected() != true)
                    {
                        alog_.LogInformation("Fetcher {0} lost connection to remote.", transmitterNo_);
                        doStop = true;
                    }

                    if (deDupStore_ == null || !await deDupStore_.IsConnectedAsync())
                    {
                        alog_.LogInformation("Fetcher {0} lost connection to DeDup Store.", transmitterNo_);
                        doStop = true;
                    }

                    // we should check that we are still working.
                    if (lastActionTime_.Get() > 120000) // Warning: this has to be much longer than the time to send a block from the remote.
                    {
                        alog_.LogInformation("Fetcher {0} timed out", transmitterNo_);
                        doStop = true;
                        break; // To avoid loop if cancellation did fail to reset the actor.
                    }

                    // We now need to send a respond, or the fetchManager will think we are short-lived and LRU could decide
                    // to hand this actor to another request..
                    if (doStop)
                    {
                        if (transmitOrder_ == null)
                         break;

                        transmitOrder_.Dispose();
                        transmitOrder_ = null;
                        break;
                    }
                    // While an order is held, every idle timeout re-sends Ready to the manager so
                    // it keeps seeing this fetcher as alive.
                    if (transmitOrder_ != null)
                    {
                        TransmitReply reply = new TransmitReply(transmitterNo_, transmitOrder_.context, Status.Ready);
                        manager_.Send(reply);
                    }

                    if (config_.cancellationToken.IsCancellationRequested)
                        {
                        // System cancellation, must get out.
                        lastErrMsg_ = $"Fetcher {transmitterNo_} stopped due to Overall Cancellation (program stopping).";
                        alog_.LogInformation(lastErrMsg_);

                        break;
                    }

                    continue;
                }

                // Client is sending us an order.
                if (msg is TransmitOrder)
                {

                   

                    // The order stays in transmitOrder_ after handling; the timeout branch relies
                    // on that to keep sending Ready for it.
                    transmitOrder_ = msg as TransmitOrder;
                    if (transmitOrder_!.clientsLogger != null)
                    {
                        // A fresh logger inherits the client's run context for this order only; it
                        // is reset after the order so later orders do not log under this client.
                        alog_ = new ALog($"Fetcher({transmitterNo_})");
                        alog_.InheritRunContext(transmitOrder_!.clientsLogger!);
                    }
                    bool ok = await HandleFetchOrder();

                    if (!ok)
                    {
                        alog_.LogInformation("Fetcher {0} Failed and Stopped: {1}.", transmitterNo_, lastErrMsg_);

                        // On failure the fetcher reports back and leaves the loop; it does not
                        // take further orders.
                        ReportBackFailure();
                        break;
                    }

                    // Go back to do some more work.
                    alog_ = new ALog($"Fetcher({transmitterNo_})");
                }
                else
                {
                    alog_.LogError("Fetcher {0}: Unexpected incoming Message.", transmitterNo_);
                    break;
                }
            }

            // Leaves the logger detached from any client context once the loop ends.
            alog_ = new ALog($"Fetcher({transmitterNo_})");
        }

      

       

        /// <summary>
        /// Runs one order. Returns false only on connection loss, a download or store failure, or
        /// an exception; lastErrMsg_ then holds the reason.
        /// </summary>
        private async Task<bool> HandleFetchOrder()
        {
            // Previously set to null after successful connect.
            if (remoteApi_?.IsConnected() != true)
            {
                lastErrMsg_ = "Failed to connect to Remote BlobStore.";
                return false;
            }


            // An empty or null hash list is answered Ready at once, without touching the remote.
            if (transmitOrder_!.hashesToTransmit == null || transmitOrder_.hashesToTransmit.Count == 0)
            {
                TransmitReply readyReply = new TransmitReply(transmitterNo_, transmitOrder_.context, Status.Ready);
                manager_.Send(readyReply);

                return true;
            }


            alog_.LogDebug("Fetcher {0} New Fetch Order: {1} chunks.", transmitterNo_, transmitOrder_.hashesToTransmit.Count);

            try
            {
                bool downLoadOk = await FetchRequestedChunks();
                // The idle timer is reset after each order, so a long download is not treated as a
                // stall at the next timeout check.
                lastActionTime_.ReStart(); // Fix for "CancelledTask" if Time is "OutOfBounds" watchdog kills us off.
                if (!downLoadOk)
                    return false;


                ReportOkAndready();
                return true;
            }
            catch (DrapiComException ex)
            {
                lastErrMsg_ = ex.Message;
                alog_.LogError("Fetcher {0} failed (DrapiComException): {1}", transmitterNo_, lastErrMsg_);
            }
            catch (Exception ex)
            {
                lastErrMsg_ = ex.Message;
                alog_.LogError("Fetcher {0} failed (DrapiComException): {1}", transmitterNo_, lastErrMsg_);
            }
            
            return false;

        }

        /// <summary>
        /// Downloads in batches of numChunksInNextTransmit_. Storing batch N overlaps with fetching
        /// batch N+1, and at most one store is pending at any time.
        /// </summary>
        private async Task<bool> FetchRequestedChunks()
        {
            HashSet<string> chunksInOneRequest = new HashSet<string>(numChunksInNextTransmit_);
            var requestedChunks = transmitOrder_!.hashesToTransmit;
            Task<bool>? storeLocalTask = null;

            TimeMeasure startTm = new TimeMeasure();

            alog_.LogInformation("Got {0} chunks from FetchManager to fetch", transmitOrder_.hashesToTransmit.Count);

            int sinceLastReport = 0;

            TimeMeasure timeMeasure = new TimeMeasure();
            int chunkidx = 0;
            // Null hashes are skipped and not counted by chunkidx, so the last-batch test counts
            // only the others.
            int numToFetch = requestedChunks.Count(h => h != null);

            foreach (string hash in requestedChunks)
            {
                if (hash == null)
                    continue;

                ++chunkidx;
                ++sinceLastReport;

                if (transmitOrder_!.orderCancellation.IsCancellationRequested)
                {
                    lastErrMsg_ = $"Order with context {transmitOrder_.context} is Cancelled.";
                    alog_.LogInformation(lastErrMsg_);

                    // A cancelled order returns true so the fetcher stays usable; a pending store
                    // task is not awaited on this path.
                    return true; // The order is cancelled but the rest is ok.
                }


                chunksInOneRequest.Add(hash);

                // A batch is sent when it is full or the last hash has been added.
                if (chunksInOneRequest.Count >= numChunksInNextTransmit_ || chunkidx == numToFetch)
                {
                    if (config_.cancellationToken.IsCancellationRequested)
                    {
                        // System cancellation, must get out.
                        lastErrMsg_ = $"Fetcher {transmitterNo_} stopped due to Overall Cancellation (program stopping).";
                        return false;
                    }
                    // Issue a request ( async! ) and store results. When all transmitted, wait for completion.
                    // Status is always OK except on Drapi Exceptions. Network failures etc. will throw the exception.
                    Dictionary<string, byte[]>? chunkMap = await FecthChunksFromRemote(chunksInOneRequest); // this private function adds to the transfer statistics.
                    // The set is reused for the next batch, so it is cleared right after the
                    // request.
                    chunksInOneRequest.Clear();

                    if (chunkMap == null) // Null means "some kind of bug or error in the remote". Get out ASAP.
                        return false;

                    // The previous batch's store is awaited only after the next download, so local
                    // writes overlap with network time.
                    if (storeLocalTask != null)
                    {
                        bool okLocal = await storeLocalTask;
                        if (!okLocal)
                            return false; 
                    }

                    // storeLocalTask keeps track of results of several chunks. The Task is awaited on later, 
                    // to give room for the message exchange to happen asynchronously.
                    storeLocalTask = StoreLocally(chunkMap);


                    // About every 2 s, except on the last batch, the batch size is re-derived from
                    // measured speed.
                    if (timeMeasure.Get() > 2000 && chunkidx != numToFetch) // 2 seconds
                    {
                        alog_.LogInformation("Fetch OK. Fecthed {0} chunks (time used: {1}). ", sinceLastReport, timeMeasure.Get());
                        timeMeasure = new TimeMeasure();
                        sinceLastReport = 0;


                        // Do something -- Also calculate the new value on number of chunks to ask for per request.
                        SendIntermediateReport();

                        // Chunks are just throwing overhead.
                        long curBytesPerSec = netSpeed_.GetCurrentSpeed();

                        // Roughly one chunk per 10000 bytes/s, clamped to the range 3 to
                        // MaxNumChunksInOneTransmit. Example: 250000 B/s gives 25 chunks.
                        numChunksInNextTransmit_ = (int)(curBytesPerSec / 10000.0 * 1.0);
                        if (numChunksInNextTransmit_ < 3)
                            numChunksInNextTransmit_ = 3;

                        if (numChunksInNextTransmit_ > MaxNumChunksInOneTransmit)
                            numChunksInNextTransmit_ = MaxNumChunksInOneTransmit;

                    }
                    else
                    {
                        SendIntermediateReport(); // somewhat superfluous...
                    }
                }
            }

            // Wait for the last store-task/pass to complete.
            if (storeLocalTask != null)
            {
                bool okLocal = await storeLocalTask;
                if (!okLocal)
                    return false;
            }

            alog_.LogInformation("Fetch OK(final). Fecthed {0} chunks (time used: {1}). ", sinceLastReport, timeMeasure.Get());

            return true;
        }

        /// <summary>
        /// Issue a chunk download request to the remote.
        /// </summary>
        /// <returns></returns>
        private async Task<Dictionary<string, byte[]>?> FecthChunksFromRemote(HashSet<string> chunksInOneRequest)
        {
            // Note: the ChunkStore and all of it's constituents is thread/task safe. 

            Dictionary<string, byte[]> retVal = new Dictionary<string, byte[]>(chunksInOneRequest.Count);
            
            // Any partial reply counts as failure: the count must equal the number of hashes
            // requested.
            bool fetchOk = false;
            
            bool ok = await ConnectToRemoteBlobTransfer();

            if (!ok)
                return null;

            TimeMeasure tm = new TimeMeasure();

            try
            {
                retVal = await remoteApi_!.GetChunks(chunksInOneRequest);
                if (retVal != null)
                {
                    fetchOk = retVal.Count == chunksInOneRequest.Count;
                }
                if (!fetchOk)
                {
                    lastErrMsg_ = $"remoteApi_.GetChunks failed for {chunksInOneRequest!.Count} chunks.";
                }
            }
            catch (DrapiComException ex) 
            {
                lastErrMsg_ = $"DrapiComException: {ex.Message}";
            }
            catch (DrapiServerException ex)
            {
                lastErrMsg_ = $"DrapiServerException: {ex.Message}";
            }
            catch (Exception ex)
            {
                lastErrMsg_ = $"Exception: {ex.Message}";
            }

            // On a failed fetch the remote is disconnected, so the next batch reconnects through
            // ConnectToRemoteBlobTransfer.
            if (!fetchOk)
            {
                alog_.LogError(lastErrMsg_);
                await remoteApi_!.DisConnectAsync(false);
                return null;
            }

            // Now check for transmission errors!
            long sizeCombined = 0;
            foreach (KeyValuePair<string, byte[]> kvp in retVal!)
            {
                sizeCombined += kvp.Value.Length;

                // A key that was not requested means the reply cannot be trusted; the whole batch
                // is dropped and the remote disconnected.
                if (!chunksInOneRequest!.Contains(kvp.Key))
                {
                    lastErrMsg_ = $"remoteApi_.GetChunks return unrequested chunk hash ({kvp.Key}). Transmission Error?";
                    alog_.LogError(lastErrMsg_);

                    await remoteApi_!.DisConnectAsync(false);

                    return null;
                }

                // Now check the hash of the chunks -- they must match.

                string recomputedHash = await deDupStore_!.GetHashAsync(kvp.Value);
                // Each chunk's content is rehashed by the store and must equal its key. On a
                // mismatch the batch is dropped, but here the remote stays connected.
                if (kvp.Key != recomputedHash)
                {
                    string msg = $"Hash Check Failed for transmitted chunk. Hash from server: {kvp.Key}. Recomputed hash: {recomputedHash}. Transmission Error?";
                    alog_.LogError(msg);
                    return null;
                }
            }

            // The speed sample uses only verified bytes and the time since the request began; this
            // sample drives the batch-size update.
            netSpeed_.NewMeasure(sizeCombined, tm);


            numBytesConfirmedTransmitted_ += sizeCombined;


            return retVal;
        }

        /// <summary>
        /// Returns true only when the store returns one result per chunk. Every returned key counts
        /// as confirmed, whatever its bool value.
        /// </summary>
        private async Task<bool> StoreLocally(Dictionary<string, byte[]>? chunkMap)
        {
            // The count is taken before the call, since PutChunksEx may change the dictionary.
            int numChunksToStore = chunkMap!.Count;

            Dictionary<string, bool>? ok = await deDupStore_!.PutChunksEx(chunkMap);



            if (ok == null || ok.Count != numChunksToStore)
            {
                lastErrMsg_ = $"Failed to Put {chunkMap!.Count} chunks to local ChunkStore.";
                alog_.LogError("GetMultiChunks failed: {0}", lastErrMsg_);
                return false;
            }

            foreach (KeyValuePair<string, bool> kvp in ok!)
            {
                confirmedTransmitted_.Add(kvp.Key);
            }

            // The map is cleared once stored, so the byte arrays are not kept alive by this
            // reference.
            chunkMap.Clear();

            return true;
        }

        private class FetchCompleteMessage : Message
        {
            public bool ok;
        }
 
    }

   



}
