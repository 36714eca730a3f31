/*
 * Splits each requested set of chunk hashes across a pool of transmitter actors that send or
 * fetch, depending on the constructor flag, and tells the requester when the set is done or has
 * failed. Requests arrive as TransmitPackage messages and wait in a queue whose head is the
 * current order. SendNextOrder moves that order's hashes in batches from an undistributed list
 * into per-transmitter pending sets, and the hashes leave those sets when the transmitter reports
 * them transmitted. InnerRun's message loop drives the work: it starts transmitters through the
 * factory, passes each TransmitReply to HandleReplyFromTransmitter, and runs IdleCheck on every
 * idle timeout, which recycles stuck chunks, checks the remote connection and aborts an order that
 * made no progress. Until a config has arrived, only SetConfigMessage is processed, and Run stops
 * the whole pool when the loop ends.
 */
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Logging;
using BTApi = Ralneren.BlobTransfer.RemoteProxy_V0;

namespace BlobTransfer.Impl;
/// <summary>
/// Transmitters are built through transmitterFactory_, which FireUpTransmitter calls; the rest of
/// the pool bookkeeping lives in this class.
/// </summary>
public abstract class CommunicationManagerBase : ActorWithKeyStart {
    /// <summary>
    /// maxNumTransmitters is a ceiling that a later config can only lower. managerIsSender chooses
    /// the log names and which slot of each progress report receives the byte counts.
    /// </summary>
    public CommunicationManagerBase (int maxNumTransmitters, bool managerIsSender) : base (100) {
        managerIsSender_ = managerIsSender;
        hardCodedMaxNumTransmitters_ = maxNumTransmitters;
        maxNumTransmitters_ = hardCodedMaxNumTransmitters_;
        if (managerIsSender_) {
            managerType_ = "SendManager";
            transmitterTypeStr_ = "Sender";
        } else {
            managerType_ = "FetchManager";
            transmitterTypeStr_ = "Fetcher";
        }
    }
    /// <summary>
    /// Fixed at construction. SetConfigMessage values of zero, below zero, or at or above this
    /// ceiling leave maxNumTransmitters_ unchanged.
    /// </summary>
    private readonly int hardCodedMaxNumTransmitters_ = -1;
    protected ALog alog_;
    protected bool ok_;
    /// <summary>
    /// Copied into every TransmitOrder and ping. At 0, progress reports also carry the byte count
    /// in their first value. IdleCheck sets it to -1 while there is no order.
    /// </summary>
    protected int level_ = 0;
    /// <summary>
    /// Grows by the chunks reported for the current order across all orders and is not reset in
    /// this class.
    /// </summary>
    protected long grandTotalNumChunks_;
    /// <summary>
    /// Effective pool cap passed to RefreshTransmitters when an order starts, after a pool failure
    /// and on an idle check.
    /// </summary>
    private int maxNumTransmitters_ = -1;
    private string managerType_ = "";
    private string transmitterTypeStr_ = "";
    private bool managerIsSender_ = true;
    /// <summary>
    /// Numbers are the shared keys of transmitters_, transmittersPendingStart_ and allPending_. The
    /// counter returns to 0 only after a Stopped reply leaves both maps empty.
    /// </summary>
    private int nextTransmitterNo_;
    /// <summary>
    /// Maps a transmitter number to the hashes handed to it but not yet confirmed. It is created
    /// lazily by AssurePendingFor, so it stays null until a transmitter has been registered.
    /// </summary>
    protected Dictionary<int, HashSet<string>> allPending_;

    /// <summary>
    /// The head is the order being worked on; TransmitPackage handling, RemoveContext and
    /// AdvanceOrder all set currentOrder_ to the head after changing the queue.
    /// </summary>
    protected Queue<PendingOrder> pendingOrders_ = new ();
    /// <summary>
    /// Start tasks of transmitters that have not replied yet. A transmitter's first reply awaits
    /// its task and moves it into transmitters_.
    /// </summary>
    private Dictionary<int, Task<TransmitterBase>> transmittersPendingStart_ = new();
    /// <summary>
    /// Set by CalculateNumTransmitters. It also caps how many slices SendNextOrder divides the
    /// remaining list into.
    /// </summary>
    protected int wantedNumTransmitters_ = 4;
    protected string blobStoreId_ = "";
    protected string errMsg_ = "";
    protected SyncServerConfig config_;
    /// <summary>
    /// Its token is placed in every transmitter's config copy, so cancelling it in Run reaches the
    /// whole pool.
    /// </summary>
    protected CancellationTokenSource transmitterCts;
    protected Dictionary<int, (Address, TransmitterBase)> transmitters_ = new ();
    protected PendingOrder currentOrder_;
    /// <summary>
    /// Called with a private config copy, the transmitter number and this manager's address, so
    /// replies come back to this actor.
    /// </summary>
    protected Func<SyncServerConfig, int, Address, Task<TransmitterBase>> transmitterFactory_;
    /// <summary>
    /// Bounds for a single batch in SendNextOrder; the lower bound gives way when fewer chunks are
    /// left.
    /// </summary>
    private const int MinNumChunksPerTransmitter = 10;
    private const int MaxNumChunksPerTransmitter = 5000;
    
    public class SetConfigMessage : Message {
        public SyncServerConfig config;
    }
    /// <summary>
    /// hashesToTransmit must not be null, because InnerRun reads its Count. Its level becomes
    /// level_ whenever this order becomes the head of the queue.
    /// </summary>
    public class TransmitPackage : Message {
        public string context = "";
        public Guid externalKey;
        public string userProperty = "";
        public HashSet<string> hashesToTransmit = null;
        public ALog clientsLogger = null;
        public int level = -1;
    }
    public class CancelPackage : Message {
        public string context = "";
    }
    /// <summary>
    /// Sent to the requester's ReplyTo: ok with totalSize when AdvanceOrder completes an order, not
    /// ok with errMsg from CleanupAndReportError.
    /// </summary>
    public class PackageDone : Message {
        public bool ok;
        public long totalSize = 0;
        public string errMsg = "";
    }
    /// <summary>
    /// Runtime state of one queued TransmitPackage.
    /// </summary>
    protected class PendingOrder {
        public TransmitPackage transmitPackage = null;
        public string context = "";
        /// <summary>
        /// Undistributed hashes. Batches are taken from the front, and recycled hashes are appended
        /// at the back.
        /// </summary>
        public LinkedList<string> chunkListToTransmit;
        /// <summary>
        /// Set once, when InnerRun first starts transmitters for this order, so that start-up runs
        /// only once per order.
        /// </summary>
        public bool started = false;
        public Address replyTo = null;
        /// <summary>
        /// Its token goes into every TransmitOrder of this order. RemoveContext cancels it and
        /// AdvanceOrder disposes it.
        /// </summary>
        public CancellationTokenSource orderCancellationSource = new ();
        /// <summary>
        /// Sum of numBytesTransmitted over replies whose context matches this order.
        /// </summary>
        public long totalSize = 0;
    }
    /// <summary>
    /// The token and store id are stored before the base start, because InnerRun names its logger
    /// after blobStoreId_ and the connection checks pass cancellationToken_.
    /// </summary>
    public override async Task<bool> StartAsync(string blobStoreId, CancellationToken ct = default){
        cancellationToken_ = ct;
        blobStoreId_ = blobStoreId;
        return await (base.StartAsync(null));
    }
    /// <summary>
    /// Owns transmitterCts for the whole run. Whether InnerRun ends normally or throws, the token
    /// is cancelled and every registered transmitter is stopped before the map is cleared.
    /// </summary>
    protected override async Task Run(){
        transmitterCts = new CancellationTokenSource();
        try {
            await InnerRun();
        } catch (Exception ex) {
            if (currentOrder_ != null) {
                // An exception from the loop is reported as an error for the current order's
                // context; with no current order it is only swallowed.
                Reporter rep = await Reporter.Create(currentOrder_.transmitPackage.context,currentOrder_.transmitPackage.externalKey,currentOrder_.transmitPackage.userProperty, false);
                rep?.SendError("Exception in SendManager: " + ex.Message);
            }
        }
        // Cancelling first signals every transmitter through its config token before each one is
        // stopped in turn.
        transmitterCts.Cancel();
        foreach (var kv in transmitters_) {
            var transmitter = kv.Value.Item2;
            if (transmitter != null) {
                await transmitter.StopAsync();
            }
        }
        transmitterCts.Dispose();
        transmitterCts = null;
        transmitters_.Clear();
    }
    /// <summary>
    /// Single-threaded loop of this actor. Every state change of orders, pending sets and the pool
    /// happens here or in methods it calls, in the order that messages arrive.
    /// </summary>
    protected async Task InnerRun(){
        alog_ = new ALog(managerType_ + "(" + blobStoreId_ + ")");
        currentOrder_ = null;

        int idle = 30000;
        int numChunksRemaining = 0;
        int numChunksRemainingInLastIteration = 0;

        // Clears pending sets left from an earlier run, so stale hashes are not counted as
        // outstanding.
        if (allPending_ != null){
            allPending_.Clear();
        }
        while (KeepOn()){
            // After idle milliseconds without a message, a timeout message is returned, which
            // triggers IdleCheck below.
            var m = await this.WaitAsync(idle);
            if (m.IsStop()){
                break;
            }
            
            switch (m){
                case SetConfigMessage scm:
                    config_ = scm.config;
                    if (managerIsSender_){
                        // Example: with a ceiling of 8, maxNumSenders 3 sets the cap to 3, while
                        // 12 or 0 keeps the previous cap.
                        if (config_.maxNumSenders > 0 && config_.maxNumSenders < hardCodedMaxNumTransmitters_){
                            maxNumTransmitters_ = config_.maxNumSenders;
                        }
                    } else {
                        if (config_.maxNumFetchers > 0 && config_.maxNumFetchers < hardCodedMaxNumTransmitters_){
                            maxNumTransmitters_ = config_.maxNumFetchers;
                        }
                    }

                    break;
                default:
                    // Any message, timeouts included, is dropped until a config exists, because
                    // transmitters and connection checks both read config_.
                    if (config_ == null) {
                        continue;
                    }
                    switch (m){
                        case TransmitPackage tp:
                            alog_.LogDebug($"InnerRun: Got new TransmitPackage with {tp.hashesToTransmit.Count} chunks. Pending: {pendingOrders_.Count}.");
                            // Hashes are copied into a linked list, so the order can hand them out
                            // from the front and take recycled ones at the back without altering
                            // the request's set.
                            var po = new PendingOrder(){ replyTo = tp.ReplyTo, transmitPackage = tp, chunkListToTransmit = new LinkedList<string>(), context = tp.context}; 
                            po.started = false;
                            foreach (var hash in tp.hashesToTransmit){
                                po.chunkListToTransmit.AddLast(hash);
                            }
                            pendingOrders_.Enqueue(po);
                            // If an earlier order is still queued, it stays current and the new
                            // one waits. level_ is still reloaded from the head's package.
                            currentOrder_ = pendingOrders_.Peek();
                            level_ = currentOrder_.transmitPackage.level;
                            break;
                    }

                    if (currentOrder_ != null){
                        // First sight of a new current order: give it a fresh logger tied to the
                        // client's run context, and start the pool.
                        if (currentOrder_.started == false){
                            alog_ = new ALog(managerType_ + "(" + blobStoreId_ + ")");
                            if (currentOrder_.transmitPackage.clientsLogger != null){
                                alog_.InheritRunContext(currentOrder_.transmitPackage.clientsLogger);
                            }
                            alog_.LogDebug($"InnerRun: Start new TransmitOrder with {currentOrder_.chunkListToTransmit.Count} chunks.");
                            numChunksRemainingInLastIteration = 0;
                            currentOrder_.started = true;
                            if (!RefreshTransmitters(maxNumTransmitters_)){
                                alog_.LogWarning("InnerRun: RefreshTransmitters Failed when starting on new order.");
                                alog_.LogError(errMsg_);
                                // The failed order is reported and dropped, and the loop waits for
                                // the next message.
                                await CleanupAndReportError ();
                                continue;
                            }
                            // Running transmitters get a hash-less order carrying the new context
                            // and level. Newly started ones receive work on their first reply
                            // instead.
                            PingTransmitters();
                        }
                        // Remaining work counts both undistributed hashes and those still pending
                        // in transmitters.
                        numChunksRemaining = currentOrder_.chunkListToTransmit.Count + CountAllPending();
                    }
                    else{
                        numChunksRemaining = 0;
                    }
                    if (m.IsTimeout()){
                        int remainingAtTimeout = numChunksRemaining;
                        numChunksRemaining = await IdleCheck(numChunksRemaining, numChunksRemainingInLastIteration, maxNumTransmitters_, idle);
                        // The next idle check compares with this one's count, so an idle period
                        // with no change after it aborts the order.
                        numChunksRemainingInLastIteration = remainingAtTimeout;
                    }
                    else{
                        // Recorded before handling, so the next idle check compares against the
                        // count seen before the last message.
                        numChunksRemainingInLastIteration = numChunksRemaining;
                        switch (m){
                            case TransmitterBase.TransmitReply transmitReply:
                                // A false result means the pool cannot continue, so the order is
                                // reported failed and the pool is torn down.
                                if (await HandleReplyFromTransmitter (transmitReply)){
                                    if (currentOrder_ != null){
                                        int numPending = CountAllPending();
                                        int numLeftInList = currentOrder_.chunkListToTransmit.Count;

                                        alog_.LogDebug($"{transmitterTypeStr_} {transmitReply.transmitterNo} Done:  numLeftInList: {numLeftInList}. numPending: {numPending}");

                                        numChunksRemaining = numLeftInList + numPending;
                                        // The order is complete only when nothing is left to hand
                                        // out and nothing is awaiting confirmation.
                                        if (numChunksRemaining == 0){
                                            AdvanceOrder();
                                        }
                                    } else {
                                        numChunksRemaining = 0;
                                    }
                                }
                                else {
                                    await CleanupAndReportError ();
                                }
                                break;
                            case CancelPackage cp:
                                if (currentOrder_ != null){
                                    // Cancel affects the named context only. When that is the
                                    // current order, its pending sets are cleared, because those
                                    // chunks must not be recycled into the next order.
                                    bool cancelsCurrent = currentOrder_.context == cp.context;
                                    RemoveContext (cp.context);
                                    if (cancelsCurrent && allPending_ != null){
                                        allPending_.Clear();
                                    }
                                }
                                break;
                        }
                    }
                    break;
            }
        }

        alog_.LogInformation("Ending Run!");
    }
    /// <summary>
    /// Returns false only when every transmitter has failed and the order cannot go on. All other
    /// outcomes, including stray or late replies, return true.
    /// </summary>
    protected async Task<bool> HandleReplyFromTransmitter (TransmitterBase.TransmitReply transmitReply){
        bool haveSentNewOrder = false;
        if (transmitReply.status == TransmitterBase.Status.Stopped){
            // Brief pause before the stopped transmitter is forgotten.
            await Task.Delay (300);
            transmittersPendingStart_.Remove(transmitReply.transmitterNo);
            transmitters_.Remove(transmitReply.transmitterNo);
            if (transmitters_.Count == 0 && transmittersPendingStart_.Count == 0){
                // Numbering starts over only once no transmitter is registered or starting, so a
                // live number is never reused.
                nextTransmitterNo_ = 0;
            }
            alog_.LogInformation($"{transmitterTypeStr_} {transmitReply.transmitterNo} stopped! Transmitters remaining: {transmitters_.Count}.");
            return true;
        }

        if (!transmitters_.ContainsKey(transmitReply.transmitterNo)){
            // A reply from a number that is neither registered nor starting has its pending
            // hashes, if any, put back into the current order's list.
            if (!transmittersPendingStart_.TryGetValue(transmitReply.transmitterNo, out var newTransmitter)){
                alog_.LogWarning($"Message from Unregistered {transmitterTypeStr_}: {transmitReply.transmitterNo}.");

                if (currentOrder_ != null){ 
                    RecyclePending (transmitReply.transmitterNo, ref currentOrder_.chunkListToTransmit);
                }
                return true;
            }
            // First reply from a starting transmitter: await its start task, register it with an
            // empty pending set, and give it its first batch.
            var transmitter = await newTransmitter;
            transmitters_ [transmitReply.transmitterNo] = (transmitter.GetAddress(), transmitter);
            alog_.LogDebug($"{transmitterTypeStr_} {transmitReply.transmitterNo} Report Ready for Duty.");
            AssurePendingFor (transmitReply.transmitterNo);

            transmittersPendingStart_.Remove(transmitReply.transmitterNo);
            SendNextOrder (transmitReply.transmitterNo);
            haveSentNewOrder = true;
        }

        if (currentOrder_ == null){ 
            return true;
        }

        int numChunksReported = 0;
        // Replies for another context, for example an order that was cancelled, are not removed
        // from pending and add nothing to progress or totalSize.
        if (transmitReply.hashesTransmitted != null && transmitReply.context == currentOrder_.context){
            numChunksReported = transmitReply.hashesTransmitted.Count;
            if (numChunksReported > 0){
                int left = RemoveFromPending(transmitReply.transmitterNo, transmitReply.hashesTransmitted);
                alog_.LogDebug($"{transmitterTypeStr_} {transmitReply.transmitterNo} have transmitted {numChunksReported} chunks. Status: {transmitReply.status}. LeftPending: {left}.");
                    
                Reporter rep = await Reporter.Create(transmitReply.context, currentOrder_.transmitPackage.externalKey, currentOrder_.transmitPackage.userProperty, !managerIsSender_);
                // The first value carries bytes only at level 0. The second value carries bytes
                // when fetching and the third when sending.
                rep.ReportProgress(level_==0 ? transmitReply.numBytesTransmitted : 0, managerIsSender_ ? 0 : transmitReply.numBytesTransmitted, managerIsSender_ ? transmitReply.numBytesTransmitted : 0);
                currentOrder_.totalSize += transmitReply.numBytesTransmitted;
            }
        }
        
        // numChunksReported stays 0 for mismatched or empty replies, so only accepted chunks add
        // to the total.
        grandTotalNumChunks_ += numChunksReported;
        int numChunksRemaining = currentOrder_.chunkListToTransmit.Count + CountAllPending();
        if (transmitReply.status == TransmitterBase.Status.Ready){
            if (numChunksReported > 0){
                alog_.LogDebug($"Ready-For-More Report from {transmitReply.transmitterNo}: Remaining: {numChunksRemaining} ({currentOrder_.chunkListToTransmit.Count}+{CountAllPending()}). Total sent: {grandTotalNumChunks_}.");
            }
            else { 
                int numPending = CountAllPending();
                alog_.LogDebug($"{transmitterTypeStr_} {transmitReply.transmitterNo}: Report Ready to Work. Undistributed: {currentOrder_.chunkListToTransmit.Count}. Distributed (not sent): {numPending}"); 
            }

            // A transmitter that was just promoted already got a batch above, so it is not sent a
            // second one.
            if (!haveSentNewOrder) {
                SendNextOrder (transmitReply.transmitterNo);
            }
        }
        else if (transmitReply.status == TransmitterBase.Status.Failed){
            errMsg_ = transmitReply.errMsg;
            TransmitterBase failingTransmitter = null;
            if (transmitters_.TryGetValue(transmitReply.transmitterNo, out var t)){
                failingTransmitter = t.Item2;
                if (failingTransmitter != null) {
                    failingTransmitter.SoftStop();
                    await (failingTransmitter.StopAsync());
                }
            }
            // Everything handed to the failed transmitter goes back to the end of the list for the
            // others.
            RecyclePending (transmitReply.transmitterNo, ref currentOrder_.chunkListToTransmit);
            await Task.Delay (300);
            // NumTransmittersAlive also removes non-running transmitters from transmitters_.
            int numSendersAlive = NumTransmittersAlive();
            alog_.LogWarning($"{transmitterTypeStr_} ({transmitReply.transmitterNo}) Failed({errMsg_}) after sending {numChunksReported} chunks. {numSendersAlive} remaining Senders!");
            if (failingTransmitter != null) {
                await failingTransmitter.DisposeAsync();
                transmitters_.Remove (transmitReply.transmitterNo);
            }

            // With no live transmitter, a single-transmitter setup gets one connection check
            // before giving up. A larger pool that has failed entirely aborts at once.
            if (numSendersAlive == 0) {
                if (maxNumTransmitters_ == 1) {
                    alog_.LogWarning("All Transmitters have failed. Will Do a Connection Check.");
                    var remoteApi = await Utils.ConnectToRemote(config_.remoteConnection, config_.remoteTokenFunc, cancellationToken_);
                    if (remoteApi is null || !remoteApi.IsConnected()) {
                        errMsg_ = "Connection Check failed. Operation aborted.";
                        alog_.LogError(errMsg_);
                        return false;
                    }
                    else {
                        alog_.LogInformation($"Connection Check Succeded. Continue operation....");
                        await remoteApi.DisConnectAsync(true);
                    }
                }
                else {
                    errMsg_ = "All Transmitters have failed. Operation aborted.";
                    alog_.LogError(errMsg_);
                    return false;
                }

                // After a passed check, replacements are started up to the cap, and their first
                // replies pick up the recycled hashes.
                RefreshTransmitters(maxNumTransmitters_);
            }
        }
        else if (transmitReply.status == TransmitterBase.Status.InProgress){ 
            alog_.LogDebug($"InProgress Report from {transmitReply.transmitterNo}: Transmitted {numChunksReported} chunks. Left: {transmitReply.remainingInTransmitter}.");
        }
        return true;
    }

//  Start Section: Chunk Management functions
    protected void AssurePendingFor(int senderOrFetcher){
        if (allPending_ == null){
            allPending_ = new Dictionary<int, HashSet<string>>(); 
        }
        if (!allPending_.ContainsKey (senderOrFetcher)){
            allPending_ [senderOrFetcher] = new HashSet<string>();
        }            
    }
    protected void AddPending (int senderOrFetcher, string hash){
        AssurePendingFor (senderOrFetcher);
        var hs = allPending_ [senderOrFetcher];
        hs.Add (hash);
    }
    /// <summary>
    /// Drops confirmed hashes from one transmitter's set and returns how many it still holds. It
    /// returns 0 for a null list or an unknown number.
    /// </summary>
    protected int RemoveFromPending(int senderOrFetcher, HashSet<string>hashesToRemove){
        if (hashesToRemove != null){
            if (allPending_.TryGetValue (senderOrFetcher, out var hs)){
                alog_.LogDebug($"RemoveFromPending({senderOrFetcher}, {hs.Count});");
                foreach (var h in hashesToRemove){
                    alog_.LogTrace($"RemoveFromPending({senderOrFetcher}, {h});");
                    hs.Remove(h);
                }
                return hs.Count;
            }
        }
        return 0;
    }
    /// <summary>
    /// Total of hashes handed out but not yet confirmed across all transmitters; 0 before the map
    /// exists.
    /// </summary>
    protected int CountAllPending(){
        if (allPending_ == null){
            return 0;
        }
        else {
            int sum = 0;
            foreach (var hskv in allPending_){
                HashSet<string> hs = hskv.Value;
                sum += hs.Count;
            }
            return sum;
        }
    }
    /// <summary>
    /// Returns every transmitter's outstanding hashes to target, leaving all sets empty.
    /// </summary>
    protected void RecyclePending(ref LinkedList<string>target){
        foreach (var kv in allPending_){
            RecyclePending(kv.Key, ref target);
        }
    }
    /// <summary>
    /// Appends one transmitter's outstanding hashes to target and empties its set, so no hash stays
    /// recorded in both places.
    /// </summary>
    protected void RecyclePending (int senderOrFetcher, ref LinkedList<string> target){
        if (allPending_.TryGetValue (senderOrFetcher, out var hs)){
            if (hs.Count > 0){
                alog_.LogInformation($"Recycle {hs.Count} chunks from transmitter: {senderOrFetcher}.");
            }
            foreach (var hash in hs){
                target.AddLast(hash);
            }
            hs.Clear();
        }
    }
    /// <summary>
    /// Removes the given context's orders from the queue and cancels the token of each removed
    /// order, so transmitters working on it can see the cancellation. The new queue head, if there
    /// is one, becomes current.
    /// </summary>
    protected void RemoveContext(string context){
        // Disposed sources are set to null, and removed orders are not touched again.
        var newPendingOrders = new Queue<PendingOrder>();
        var previousOrder = currentOrder_;

        foreach (var p in pendingOrders_){
            if (p.transmitPackage.context != context){
                newPendingOrders.Enqueue(p);
            }
            else {
                p.orderCancellationSource.Cancel();
                p.orderCancellationSource.Dispose();
                p.orderCancellationSource = null;
            }
        }
        pendingOrders_.Clear();
        pendingOrders_ = newPendingOrders;

        // The logger is rebuilt without the client's inherited run context.
        alog_ = new ALog(managerType_ + "(" + blobStoreId_ + ")");
        if (pendingOrders_.Count > 0) {
            currentOrder_ = pendingOrders_.Peek();
            // A current order that stays keeps the level it has reached.
            if (currentOrder_ != previousOrder)
                level_ = currentOrder_.transmitPackage.level;
        }
        else {
            currentOrder_ = null;
        }
    }
    /// <summary>
    /// Fails the current order and resets the pool: report the error, answer the requester, drop
    /// every queued order of that context, then stop and forget all transmitters and pending
    /// hashes. The next order starts a fresh pool through RefreshTransmitters.
    /// </summary>
    protected async Task CleanupAndReportError() {
        if (currentOrder_ != null && currentOrder_.transmitPackage != null) {
            if (currentOrder_.transmitPackage == null) {
                return;
            }
            Reporter rep = await Reporter.Create(currentOrder_.transmitPackage.context,currentOrder_.transmitPackage.externalKey,currentOrder_.transmitPackage.userProperty, !managerIsSender_);
            rep.SendError(errMsg_);
            if (currentOrder_.replyTo != null){
                var pDone = new PackageDone () {ok = false, errMsg = errMsg_};
                currentOrder_.replyTo.Send (pDone);        
            }
            RemoveContext (currentOrder_.transmitPackage.context);
        }

        // Registered transmitters only get SoftStop here; the map is then cleared, so later
        // replies from them count as unregistered.
        foreach (var kv in transmitters_){
            var transmitter = kv.Value.Item2;
            if (transmitter != null && transmitter.IsRunning()){
                transmitter.SoftStop();
            }
        }
        transmitters_.Clear();

        try {
            // Every start task is awaited and its transmitter disposed.
            var allStartTasks = transmittersPendingStart_.Select (kv=>kv.Value);
            var allTransmitters = await Task.WhenAll(allStartTasks);
            await Task.WhenAll (allTransmitters.Select (t => t.DisposeAsync().AsTask()));
        } catch {
        }
        transmittersPendingStart_.Clear();

        // Pending hashes are dropped rather than recycled, because their order has already been
        // removed.
        if (allPending_ != null){
            allPending_.Clear();
        }
    }
    
    /// <summary>
    /// Prunes transmitters that are not running, then counts the registered ones that are still
    /// running.
    /// </summary>
    protected int NumTransmittersAlive(){
        RemoveDeadTransmitters();
        int noOfRunningTransmitters = 0;
        foreach(var t in transmitters_){
            var transmitter = t.Value.Item2;
            if (transmitter != null && transmitter.IsRunning()){
                ++noOfRunningTransmitters;
            }
        }
        return noOfRunningTransmitters;
    }
    /// <summary>
    /// Sends a TransmitOrder with no hashes, carrying only the current context and level; it is
    /// skipped when there is no current order.
    /// </summary>
    protected void PingTransmitter (Address transmitterAddress){
        if (currentOrder_ == null || currentOrder_.transmitPackage == null) {
            return;
        }
        var transmitOrder = new TransmitterBase.TransmitOrder (){ 
            hashesToTransmit = null,
            level = level_,
            context = currentOrder_.transmitPackage.context
        };
        transmitterAddress.Send (transmitOrder);        
    }
    protected void PingTransmitters(){
        foreach(var kv in transmitters_){
            var transmitter = kv.Value.Item2;
            if (transmitter != null  && transmitter.IsRunning()){
                PingTransmitter(kv.Value.Item1);
            }
        }
    }
    /// <summary>
    /// Starts one transmitter in the background and returns its start task for
    /// transmittersPendingStart_.
    /// </summary>
    protected Task<TransmitterBase> FireUpTransmitter(int tNo){
        alog_.LogDebug($"FireUpTransmitter: {tNo}");
        // The config is cloned, so setting the per-run token does not change config_ and each
        // transmitter gets its own copy.
        SyncServerConfig transmitterConfigCopy = (SyncServerConfig)config_.Clone();
        transmitterConfigCopy.cancellationToken = transmitterCts.Token;
        return Task.Run(()=>{
            return(transmitterFactory_(transmitterConfigCopy, tNo, GetAddress()));
        });
    }
    /// <summary>
    /// The wanted pool size is simply the cap passed in.
    /// </summary>
    protected void CalculateNumTransmitters(int maxNoofTransmitters){
        wantedNumTransmitters_ = maxNoofTransmitters;
    }
    /// <summary>
    /// Dead entries are collected first and removed afterwards, because transmitters_ cannot be
    /// changed while it is being enumerated.
    /// </summary>
    protected void RemoveDeadTransmitters(){
        var deadTransmitters = new HashSet<int>();
        foreach(var t in transmitters_){
            var transmitterKey = t.Key;
            var (transmitterAddress, transmitter) = t.Value;
            if (!transmitter.IsRunning()){
                deadTransmitters.Add (transmitterKey);
            }
        }
        foreach(var dt in deadTransmitters){
            transmitters_.Remove(dt);
        }
    }
    /// <summary>
    /// Tops the pool up to the wanted size and returns false only when there is no current order.
    /// </summary>
    protected bool StartTransmitters(int maxNoofTransmitters){
        if (currentOrder_ == null) {
            return false;
        }
        RemoveDeadTransmitters();
        CalculateNumTransmitters(maxNoofTransmitters);
        // Example: wanted 4, with 1 registered after pruning and 1 still starting, gives 2 new
        // transmitters numbered from nextTransmitterNo_. Zero or a negative result starts none.
        int numTransmitterToCreate = wantedNumTransmitters_ - transmitters_.Count - transmittersPendingStart_.Count;
        alog_.LogDebug($"StartTransmitters: numTransmitterToCreate: {numTransmitterToCreate}. transmitters_: {transmitters_.Count}. transmittersPendingStart_: {transmittersPendingStart_.Count}.");
        for (int t=0; t < numTransmitterToCreate; ++t){
            transmittersPendingStart_ [nextTransmitterNo_] = FireUpTransmitter (nextTransmitterNo_);
            nextTransmitterNo_++;
        }
        return true;
    }
    /// <summary>
    /// Hands one batch from the front of the current order's list to one transmitter. It does
    /// nothing when there is no order, the list is empty, or the transmitter is unknown, not
    /// running or has no address.
    /// </summary>
    protected void SendNextOrder (int transmitterNo){
        if (currentOrder_ == null) {
            return;
        }
        int total = currentOrder_.chunkListToTransmit.Count;
        if (total == 0){
            return;
        }

        if (!transmitters_.TryGetValue(transmitterNo, out var transmitter)){
            return;
        }
        var senderActor = transmitter.Item2;
        var senderAddr = transmitter.Item1;

        if (!senderActor.IsRunning()){
            return;
        }
        if (senderAddr == null){
            return;
        }

        // iterate on sliced total to make a packet of equally sized lists
        var wantedListsAsDouble = Math.Round((double)(total)/10);
        int wantedLists = wantedListsAsDouble < 1 ? 1: (int)wantedListsAsDouble;
        if (wantedLists > wantedNumTransmitters_) {
            wantedLists = wantedNumTransmitters_;
        }
        int numChunksToSend = total/ wantedLists;
        if (numChunksToSend < MinNumChunksPerTransmitter){
            numChunksToSend = MinNumChunksPerTransmitter;
            if (total < numChunksToSend){
                numChunksToSend = total;
            }
        }
        if (numChunksToSend > MaxNumChunksPerTransmitter){
            numChunksToSend = MaxNumChunksPerTransmitter;
        }
        var order = new TransmitterBase.TransmitOrder();
        order.hashesToTransmit = new HashSet<string>();
        // Each hash moves from the list into the order and into this transmitter's pending set in
        // the same step, so it is always tracked in exactly one of the two places.
        while (KeepOn() && currentOrder_.chunkListToTransmit.Count > 0){
            order.hashesToTransmit.Add (currentOrder_.chunkListToTransmit.First.Value);
            AddPending(transmitterNo, currentOrder_.chunkListToTransmit.First.Value);
            currentOrder_.chunkListToTransmit.RemoveFirst();
            if (order.hashesToTransmit.Count >= numChunksToSend){
                break;
            }
        }
        order.context = currentOrder_.context;
        order.level = level_;
        // Cancelling this order later, through RemoveContext, is visible to the transmitter
        // through this token.
        order.orderCancellation = currentOrder_.orderCancellationSource.Token;
        alog_.LogDebug($"SendNextOrder to {transmitterTypeStr_} {transmitterNo} containing {order.hashesToTransmit.Count} chunks. Left in batch: {currentOrder_.chunkListToTransmit.Count}.");

        senderAddr.Send(order);
    }

    /// <summary>
    /// Returns false when there is no current order; otherwise it starts missing transmitters and
    /// returns true.
    /// </summary>
    protected bool RefreshTransmitters(int maxNoofTransmitters){
        if (currentOrder_ == null) {
            return false;
        }
        
        if (!StartTransmitters(maxNoofTransmitters)){
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs on each idle timeout. Between orders it only resets level_. During an order it recycles
    /// stalled pending hashes, checks the remote connection, and aborts when the remaining count
    /// has not changed since the value passed in.
    /// </summary>
    protected async Task<int> IdleCheck(int numChunksRemaining, int numChunksRemainingInLastIteration, int maxNumTransmitters, int idleTime){
        if (currentOrder_ == null) {
            level_ = -1;
            alog_.LogDebug($"IdleCheck: Idle and between orders. Num Transmitters: {NumTransmittersAlive()}");
            return numChunksRemaining;
        }
        else {
            alog_.LogWarning($"{managerType_} idle...");
            int numPending = CountAllPending();
            // When nothing is left to hand out but hashes are still pending, they are assumed
            // stuck, put back in the list, and the pool is pinged to draw new batches.
            if (currentOrder_.chunkListToTransmit.Count == 0 && numPending > 0){
                alog_.LogWarning($"Idle! Recycle {CountAllPending()} pending chunks!");
                RecyclePending(ref currentOrder_.chunkListToTransmit);
                PingTransmitters();
            }

            alog_.LogWarning("Do a Connection Check.");
            // A failed connection check aborts the current order. A passed one only closes the
            // test connection.
            var remoteApi = await Utils.ConnectToRemote(config_.remoteConnection, config_.remoteTokenFunc, cancellationToken_);
            if (remoteApi is null || !remoteApi.IsConnected()) {
                errMsg_ = "Connection Check Failed. Operation Aborted!";
                alog_.LogError(errMsg_);
                await CleanupAndReportError ();
                if (remoteApi != null) {
                    await remoteApi.DisConnectAsync(true);
                }
                return numChunksRemaining;
            }
            alog_.LogInformation($"Connection Check Succeded. Continue operation....");
            await remoteApi.DisConnectAsync(true);

            // Example: 120 remaining now and 120 at the previous comparison point means no chunk
            // was confirmed, so the order is aborted.
            if (numChunksRemainingInLastIteration == numChunksRemaining){
                errMsg_ = $"No progress observed (in {idleTime} ms) when sending data. Aborting";
                alog_.LogError(errMsg_);
                await CleanupAndReportError ();
                return numChunksRemaining;
            }
            else {
                if (!RefreshTransmitters(maxNumTransmitters)){
                    errMsg_ = "Idle. Refreshing transmitters failed.";
                    alog_.LogError(errMsg_);
                    await CleanupAndReportError ();
                    return numChunksRemaining;
                }
                PingTransmitters();
                // The returned count leaves out pending hashes, unlike the counts computed in
                // InnerRun.
                numChunksRemaining = currentOrder_ == null ? 0 : currentOrder_.chunkListToTransmit.Count;
            }
        }
        return numChunksRemaining;
    }
    /// <summary>
    /// Completes the head order: answers its requester with the byte total, removes it from the
    /// queue, and makes the next queued order current with its level. It expects a non-empty queue,
    /// because Dequeue throws on an empty one.
    /// </summary>
    protected void AdvanceOrder(){
        if (currentOrder_ != null){ 
            var pDone = new PackageDone  (){ok=true, totalSize = currentOrder_.totalSize};
            currentOrder_.replyTo?.Send (pDone);        
            alog_.LogInformation($"Order Completed. NumChunks: {currentOrder_.transmitPackage.hashesToTransmit.Count}. NumBytes: {currentOrder_.totalSize}. NumTransmitters: {NumTransmittersAlive()}");
            alog_ = new ALog(managerType_ + "(" + blobStoreId_ + ")");
        }
        var finishedOrder = pendingOrders_.Dequeue();
        if (pendingOrders_.Count > 0){
            currentOrder_ = pendingOrders_.Peek();
            level_ = currentOrder_.transmitPackage.level;
        }
        else {
            currentOrder_ = null;
        }
        // The finished order's cancellation source is disposed only after the order has left the
        // queue, so no new TransmitOrder picks up its token.
        finishedOrder?.orderCancellationSource.Dispose();
    }
}
