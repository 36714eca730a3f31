/*
 * Sender runs as a message-driven worker that, on each TransmitOrder, reads the requested chunks
 * from the dedup store in batches and pushes them to the remote side through remoteApi_. InnerRun
 * waits for messages, with a short timeout; timeouts are used to check both connections and idle
 * time, and to re-announce readiness. An order flows through HandleSendOrder, then
 * SendRequestedChunks, which overlaps the next local read with the current remote send, then
 * SendChunkMap. Across these calls the code shares transmitOrder_, lastErrMsg_, the
 * confirmed-transmission counters, netSpeed_ and the adaptive batch size numChunksInNextTransmit_.
 */
using System.Collections.Concurrent;

using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Logging;

using Ralneren.BlobTransfer;
using Garrato.CsUtils.Drapi;

namespace BlobTransfer.Impl;

public class Sender : TransmitterBase
{
    /// <summary>
    /// The constructor is private, so this is the only way to get a Sender; it returns null when
    /// StartAsync reports failure, so callers must check the result.
    /// </summary>
    public static async Task<Sender> Create(SyncServerConfig config, int senderNo, Address sendManager)
    {
        Sender s = new(config, senderNo, sendManager);
        var started = await s.StartAsync();
        if (!started) { return null; }
        return s;
    }
    private Sender(SyncServerConfig config, int senderNo, Address sendManager) : base(config, senderNo, sendManager, "Sender") { }

    /// <summary>
    /// Maps an order context to that order's hash-to-bytes map; it is only allocated when InnerRun
    /// starts, so the helpers that read it need InnerRun to have begun.
    /// </summary>
    Dictionary<string, Dictionary<string, byte[]>> chunksAwaitingSend_ = null;

    private const int IdleBeforeSenderStop = 180000;

    protected override async Task InnerRun()
    {
        // Counters are reset at the start of each run, so confirmed totals never carry over from
        // an earlier run.
        confirmedTransmitted_.Clear();
        numBytesConfirmedTransmitted_ = 0;
        chunksAwaitingSend_ = new();
        alog_.LogDebug("STARTED");

        int idle = 2000; // must be < 20sec at the moment. The receiver has this timeout only
        while (KeepOn())
        {
            Message t = await WaitAsync(idle);
            // Cleared on every message, so a failure message logged later only describes the
            // current message.
            lastErrMsg_ = "";
            if (t.IsStop())
            {
                alog_.LogInformation("Told to stop.");
                break;
            }

            if (t.IsTimeout())
            {
                // Is somthing wrong?
                bool doStop = false;
                if (remoteApi_ == null || !remoteApi_.IsConnected())
                {
                    alog_.LogInformation("Sender {0} lost connection to remote.", transmitterNo_);
                    ReportBackFailure();
                    doStop = true;
                }

                if (deDupStore_ == null || !await deDupStore_.IsConnectedAsync())
                {
                    alog_.LogInformation("Sender {0} lost connection to DeDup Store.", transmitterNo_);
                    ReportBackFailure();
                    doStop = true;
                }

                // This idle check is tested before doStop, so when it fires the loop ends at once
                // and the dispose step in the next branch is skipped.
                if (lastActionTime_.Get() > 120000)
                {
                    alog_.LogInformation("Sender {0} timed out", transmitterNo_);
                    doStop = true;
                    break;
                }
                else if (doStop)
                {
                    // Try to cleanup
                    if (transmitOrder_ == null) break;
                    transmitOrder_.Dispose();
                    transmitOrder_ = null;
                    break;
                }
                else if (transmitOrder_ != null)
                {
                    // With no problem found and an order still held, Ready is resent on every idle
                    // timeout, which repeats the reply for the held order's context to the
                    // manager.
                    TransmitReply reply = new(transmitterNo_, transmitOrder_.context, Status.Ready);
                    manager_.Send(reply);
                }
            }
            else if (t is TransmitOrder)
            {
                transmitOrder_ = t as TransmitOrder;
                // A client logger makes the new log inherit the client's run context, and that
                // context is also pushed to the remote side.
                if (transmitOrder_.clientsLogger != null)
                {
                    // belongs to the client
                    alog_ = new ALog($"Sender({transmitterNo_})");
                    alog_.InheritRunContext(transmitOrder_.clientsLogger);
                    await remoteApi_.SetLogContext(alog_.GetRunContextStr());
                }
                else
                {
                    alog_ = new ALog($"Sender({transmitterNo_})");
                }
                bool ok = await HandleSendOrder();
                if (!ok)
                {
                    alog_.LogInformation("Sender {0} Failed: {1}.", transmitterNo_, lastErrMsg_);
                    ReportBackFailure();
                    break;
                }
            }
            else
            {
                alog_.LogError("Unexpected incoming Message.");
                break;
            }
        }

        // Done, final cleanup:
        alog_.LogInformation("Sender {0} STOPPING.", transmitterNo_);
        // Per-run state is emptied on every way out of the loop, including the held order's hash
        // list.
        confirmedTransmitted_.Clear();
        numBytesConfirmedTransmitted_ = 0;
        chunksAwaitingSend_.Clear();
        if(transmitOrder_ != null && transmitOrder_.hashesToTransmit != null) transmitOrder_.hashesToTransmit.Clear();
    }

    private async Task<bool> HandleSendOrder()
    {
        if (remoteApi_ == null || !remoteApi_.IsConnected())
        {
            lastErrMsg_ = "Lost Connection to Remote BlobTransfer.";
            return false;
        }

        // An empty or null order is answered with Ready straight away, without touching the dedup
        // store.
        if (transmitOrder_.hashesToTransmit == null || transmitOrder_.hashesToTransmit.Count == 0)
        {
            TransmitReply reply = new(transmitterNo_, transmitOrder_.context, Status.Ready);
            manager_.Send(reply);
            return true;
        }

        alog_.LogDebug("New Send Order: {0} chunks.", transmitOrder_.hashesToTransmit.Count);
        bool sendOk = await SendRequestedChunks();
        lastActionTime_.ReStart();
        if (!sendOk)
        {
            return false;
        }

        alog_.LogDebug("Send Order Completed");

        ReportOkAndready();
        // An empty dictionary resets the remote log context set when the order arrived.
        await remoteApi_.SetLogContext(new Dictionary<string, string>());
        return true;
    }

    // Send those chunks that we have 
    private async Task<bool> SendRequestedChunks()
    {
        if (transmitOrder_.hashesToTransmit == null || transmitOrder_.hashesToTransmit.Count == 0)
        {
            return true;
        }
        // The guard above ensures Count > 0, so the loop below always reaches its last element and
        // starts at least one read; the await of readLocalTask after the loop therefore never sees
        // null.
        numChunksLeft_ = transmitOrder_.hashesToTransmit.Count;
        alog_.LogInformation("Got {0} chunks from SendManager to send",
            transmitOrder_.hashesToTransmit.Count);

        if (!await deDupStore_.IsConnectedAsync())
        {
            lastErrMsg_ = "Lost connection to Deduplication Store.";
            return false;
        }

        // Iterate over all the chunk hashesToTransmit_, one map per transmit:
        Task<Dictionary<string, byte[]>> readLocalTask = null;
        Task<bool> sendProcess = null;
        bool sendOk = true;

        TimeMeasure timeMeasure = new TimeMeasure();
        HashSet<string> intermediateHashSet = new HashSet<string>(numChunksInNextTransmit_);

        int numEnqueued = 0;
        int sinceLastReport = 0;
        // Reads and sends are pipelined: a batch is read while the previous one is sent. Example
        // with 7 hashes and batch size 3: at 3, read1 starts; at 6, read1 is awaited, send1 and
        // read2 start; at 7, send1 and read2 are awaited, send2 and read3 start; after the loop,
        // send2 and read3 are awaited and batch 3 is sent.
        foreach(string hash in transmitOrder_.hashesToTransmit)
        {
            intermediateHashSet.Add(hash); // will be sent in one transmit!
            numEnqueued++;
            sinceLastReport++;
            if(intermediateHashSet.Count >= numChunksInNextTransmit_ || numEnqueued == transmitOrder_.hashesToTransmit.Count)
            {
                // The previous send is awaited before another is started, so at most one send and
                // one read are in flight.
                if(sendProcess != null)
                {
                    sendOk = await sendProcess;
                    sendProcess = null;
                    if (!sendOk) return false;
                }

                if(readLocalTask == null) readLocalTask = deDupStore_.GetChunks(intermediateHashSet);
                else
                {
                    var localChunkMap = await readLocalTask;
                    sendProcess = SendChunkMap(localChunkMap);
                    readLocalTask = deDupStore_.GetChunks(intermediateHashSet);
                }

                // A progress report goes out after more than 2000 on the timer, but never on the
                // final batch, which is reported after the loop.
                if (timeMeasure.Get() > 2000 && numEnqueued != transmitOrder_.hashesToTransmit.Count)
                {
                    alog_.LogInformation("Sending OK. Sent {0} chunks (time used: {1}). ", sinceLastReport, timeMeasure.Get());

                    timeMeasure = new TimeMeasure();
                    sinceLastReport = 0;
                    SendIntermediateReport();

                    // adjust numChunksInNextTransmit_ according to available network speed:
                    var speed = netSpeed_.GetCurrentSpeed();
                    // The batch size follows measured speed, clamped between 3 and
                    // MaxNumChunksInOneTransmit; for example, a speed of 250000 gives 25 chunks,
                    // and 20000 gives 2, raised to 3.
                    double approxOnesecSpeed = speed / 10000d * 1;
                    numChunksInNextTransmit_ = (int)approxOnesecSpeed; // *1 number of seconds
                    if (numChunksInNextTransmit_ < 3) numChunksInNextTransmit_ = 3;
                    if (numChunksInNextTransmit_ > MaxNumChunksInOneTransmit) numChunksInNextTransmit_ = MaxNumChunksInOneTransmit;
                }

                int elementsLeft = transmitOrder_.hashesToTransmit.Count - numEnqueued;
                // The new set is sized to the smaller of the hashes still left and the batch size.
                intermediateHashSet = new HashSet<string>(Math.Min(elementsLeft, numChunksInNextTransmit_));
            }
        }
        if(sendProcess != null)
        { 
            sendOk = await sendProcess;
            sendProcess = null;
            if (!sendOk) return false;
        }
        // Batch results are checked before later sends, so a failed send stops the order early.
        var lastChunkMap = await readLocalTask;
        sendOk = await SendChunkMap(lastChunkMap);
        lastChunkMap.Clear();
        alog_.LogInformation("Sending OK. Sent {0} chunks (time used: {1}). ", sinceLastReport, timeMeasure.Get());
        SendIntermediateReport();
        return sendOk;
    }

    private async Task<bool> SendChunkMap(Dictionary<string, byte[]> chunkMap)
    {
        lastErrMsg_ = "";
        // Empty or null input counts as success without calling the remote.
        if (chunkMap == null || chunkMap.Count == 0)
        {
            return true;
        }

        lastErrMsg_ = "";
        TimeMeasure timeMeasure = new TimeMeasure();
        bool sendOk = false;

        Dictionary<string, bool> okMap = null;
        if(remoteApi_ == null)
        {
            lastErrMsg_ = $"Sender {transmitterNo_} has lost connection to Remote BlobTransfer.";
            return false;
        }
        try
        {
            okMap = await remoteApi_.SendChunks(chunkMap);
            // The send counts as good only when the reply map has exactly as many entries as were
            // sent.
            sendOk = (okMap != null && okMap.Count == chunkMap.Count);
        }
        catch(DrapiComException dce)
        {
            lastErrMsg_ = "DrapiComException: " + dce.Message;
        }
        catch(DrapiServerException dse)
        {
            lastErrMsg_ = "DrapiServerException: " + dse.Message;
        }
        catch(Exception e)
        {
            lastErrMsg_ = "Exception: " + e.Message;
        }
        // On failure the connection is dropped and remoteApi_ set to null; the next idle timeout
        // in InnerRun then sees no connection and reports failure.
        if (!sendOk)
        {
            if (lastErrMsg_.Length == 0) lastErrMsg_ = $"remoteApi_.SendChunks failed to send {chunkMap.Count} chunks.";
            alog_.LogError(lastErrMsg_);
            await remoteApi_.DisConnectAsync(false);
            remoteApi_ = null;
            return false;
        }

        long sentBefore = numBytesConfirmedTransmitted_;
        foreach(var kv in chunkMap)
        {
            // Only the presence of each key in the reply is checked; the bool values in okMap are
            // not read.
            if (!okMap.ContainsKey(kv.Key))
            {
                lastErrMsg_ = "Hash (Transmit) Error remoteApi_.SendChunks. Hash: " + kv.Key + " not present in reply set.";
                alog_.LogError(lastErrMsg_);
                await remoteApi_.DisConnectAsync(false);
                return false;
            }
            numBytesConfirmedTransmitted_ += kv.Value.Length;
            confirmedTransmitted_.Add(kv.Key);
        }
        // The speed sample covers just the bytes of this map over the time since this call began.
        netSpeed_.NewMeasure(numBytesConfirmedTransmitted_ - sentBefore, timeMeasure); // bytes per sec

        return true;
    }

    private Dictionary<string, byte[]> GetAwaitingChunks()
    {
        if (chunksAwaitingSend_.TryGetValue(transmitOrder_.context, out var chunks))
        {
            return chunks;
        }
        return null;
    }

    // returns num bytes present in awaiting chunks
    private System.ValueTuple<long, int> NumBytesAwaiting()
    {
        // Returns (total bytes, entry count); entries with null bytes add nothing to the byte
        // total but are still counted.
        if (!chunksAwaitingSend_.TryGetValue(transmitOrder_.context, out var chunks))
        {
            return (0, 0);
        }

        long num = 0;
        foreach (var p in chunks)
        {
            if (p.Value != null)
            {
                num += p.Value.Length;
            }
        }
        return (num, chunks.Count);
    }

    private void AddAwaitingChunk(string chunkHash, byte[] chunk)
    {
        // Null chunks are ignored; a repeated hash for the same context overwrites the earlier
        // bytes.
        if (chunk == null) return;

        if (!chunksAwaitingSend_.TryGetValue(transmitOrder_.context, out var chunks))
        {
            Dictionary<string, byte[]> map = new Dictionary<string, byte[]>();
            map[chunkHash] = chunk;
            chunksAwaitingSend_.Add(transmitOrder_.context, map);
            return;

        }
        chunks[chunkHash] = chunk;

    }

    private void ClearAwaitingChunks()
    {
        // Removes the whole map for the current order's context at once.
        chunksAwaitingSend_.Remove(transmitOrder_.context);
    }

    /// <summary>
    /// A message type carrying only a success flag.
    /// </summary>
    private class SendCompleteMessage : Message
    {
        public bool ok = false;
    }

}
