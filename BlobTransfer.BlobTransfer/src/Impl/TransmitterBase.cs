/*
 * Base actor for transmitters. Run connects to the dedup store and then the remote service,
 * reports Ready to the manager, runs the subclass's InnerRun, reports Stopped and hands the
 * connections back. Progress reaches the manager as TransmitReply messages. Hashes confirmed as
 * sent collect in confirmedTransmitted_ and numBytesConfirmedTransmitted_, and every Ready,
 * InProgress or Failed report copies and then empties them, so each hash is reported once.
 * Connection pools are created on first use and kept for the life of the transmitter. A connection
 * goes back to its pool only when it is still connected and the caller allows it.
 */
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Ralneren.BlobTransfer;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Logging;

using BlobTransfer.DeDupStore;

namespace BlobTransfer.Impl;
public abstract class TransmitterBase : ActorBase
{ 
    public const int WantedRoundtripTime = 8000;

    public class TransmitOrder : Message
    {
        /// <summary>
        /// Copied into every reply built while an order is set, so the manager can tell which order
        /// a reply belongs to.
        /// </summary>
        public string context = "";
        public int level;
        public HashSet<string>? hashesToTransmit;
        public CancellationToken orderCancellation;
        public ALog? clientsLogger;
    }
    /// <summary>
    /// While this is null, ReportOkAndready and ReportBackFailure send an empty context.
    /// </summary>
    protected TransmitOrder? transmitOrder_ = null;
    protected int transmitterNo_ = -1;
    protected string transmitterType_ = "";
    protected Garrato.CsUtils.Actor.Address manager_ = null!;
    protected Garrato.CsUtils.Logging.ALog alog_;
    public enum Status
    {
        Failed,     // Failed on lower level
        InProgress, // We are transmitting
        Ready,      // All chunks returned
        Stopped,     // This transmitter has stopped
    };

    protected NetSpeed netSpeed_ = new NetSpeed(50000L); // Used to monitor Tx net speed
    protected TimeMeasure lastActionTime_ = new TimeMeasure(); // Used to measure time since last action
    protected int MaxNumChunksInOneTransmit = 100;
    protected int numChunksInNextTransmit_ = 5;
    protected HashSet<string> confirmedTransmitted_ = new HashSet<string>(); // Used by IntermediateReports when not all chunks transmitted!
    /// <summary>
    /// Sent as remainingInTransmitter in intermediate reports, and stays -1 until it is set.
    /// </summary>
    protected int numChunksLeft_ = -1;
    protected long numBytesConfirmedTransmitted_ = 0; // Used by IntermediateReports when not all chunks transmitted!
    /// <summary>
    /// Started at construction. SendIntermediateReport sends nothing while its Get() is below 1000.
    /// </summary>
    private TimeMeasure sinceLastIntermediateReport_ = new TimeMeasure();
    /// <summary>
    /// Keeps the most recent failure message so the parameterless ReportBackFailure can send it
    /// again.
    /// </summary>
    protected string lastErrMsg_ = "";

    // Progress is reported back to the manager
    public class TransmitReply : Message
    {
        /// <summary>
        /// Leaves status at its Failed default and hashesTransmitted null, so this constructor
        /// always builds a failure reply.
        /// </summary>
        public TransmitReply(int _transmitterNo, string _context, string _errMsg)
        {
            transmitterNo = _transmitterNo;
            context = _context;
            errMsg = _errMsg;
        }

        public TransmitReply(int _transmitterNo, string _context, Status _status)
        {
            transmitterNo = _transmitterNo;
            context = _context;
            status = _status;
        }

        /// <summary>
        /// Copies the reference to hashesTransmitted, so the clone and the source share one set.
        /// </summary>
        public TransmitReply(TransmitReply rhs)
        {
            status = rhs.status;
            transmitterNo = rhs.transmitterNo;
            context = rhs.context;
            errMsg = rhs.errMsg;
            hashesTransmitted = rhs.hashesTransmitted;
            remainingInTransmitter = rhs.remainingInTransmitter;
            numBytesTransmitted = rhs.numBytesTransmitted;
        }

        public override Message Clone()
        {
            return new TransmitReply(this);
        }
        /// <summary>
        /// The Failed default is what marks replies built from an error message.
        /// </summary>
        public Status status = Status.Failed;
        public int transmitterNo = -1;
        public string errMsg = "";
        public string context = "";
        public int remainingInTransmitter = 0;
        /// <summary>
        /// Null unless the sender sets it. ReportStopped leaves it null.
        /// </summary>
        public HashSet<string> hashesTransmitted;
        public long numBytesTransmitted = 0;
    }


    /// <summary>
    /// The logger is named after the type and number; for example, type "Sender" with number 3
    /// gives "Sender(3)".
    /// </summary>
    public TransmitterBase(SyncServerConfig config, int transmitterNo, Address manager, string transmitterType) : base(20)
    {
        alog_ = new Garrato.CsUtils.Logging.ALog("" + transmitterType + "(" + transmitterNo + ")");
        transmitterType_ = transmitterType;
        config_ = config!;
        transmitterNo_ = transmitterNo;
        manager_ = manager;
    }

    /// <summary>
    /// Closes the remote connection before the actor's own stop runs. The dedup connection is not
    /// touched here.
    /// </summary>
    public override async Task<bool> StopAsync()
    {
        if (remoteApi_ != null)
        {
            await remoteApi_.DisConnectAsync(false);
        }

        return await base.StopAsync();
    }

    /// <summary>
    /// The dedup store connects first, then the remote service. If either fails, the connect method
    /// has already reported the failure, and the early return first calls DisconnectAll(false).
    /// </summary>
    protected override async Task Run()
    {
        try
        {
            alog_.LogInformation($"{transmitterType_} {transmitterNo_} started. Now connect to remote({config_.remoteConnection}) and dedup({config_.ddConnection}).");
            // The dedup store must be connected before the remote service is tried. Each connect
            // method sends its own failure report before returning false.
            bool connected = await ConnectToDeDup();
            if (!connected)
            {
                await DisconnectAll(false);
                return;
            }
            connected = await ConnectToRemoteBlobTransfer();
            if (!connected)
            {
                await DisconnectAll(false);
                return;
            }
            // Tells the manager the transmitter is connected and usable before any order work
            // starts in InnerRun.
            ReportOkAndready();
            await InnerRun();
            ReportStopped();
            // On a normal exit, live connections go back to their pools. This call sets both
            // fields to null, so the DisconnectAll(false) below then does nothing.
            await DisconnectAll(true);

        }
        catch (Exception ex)
        {
            alog_.LogWarning($"{transmitterType_} {transmitterNo_} Interrupted by Exception: {ex.Message}. Exit!");
            // Any exception from connecting or from InnerRun becomes a Failed reply with its
            // message. The call below then closes the connections without returning them to the
            // pools.
            ReportOnException(ex.Message);
        }

        await DisconnectAll(false);
    }

    /// <summary>
    /// The failure reply carries the exception's message.
    /// </summary>
    protected void ReportOnException(string exMessage)
    {
        ReportBackFailure(exMessage);
    }

    /// <summary>
    /// Reports Ready with zero remaining. The confirmed hashes are copied into a new set before the
    /// fields are cleared, so the clear does not empty the reply's set.
    /// </summary>
    protected void ReportOkAndready()
    {
        // Report OK with info. Act must be cloned
        string? context = "";
        if (transmitOrder_ != null) {
            context = transmitOrder_.context;
        } 
        var reply = new TransmitReply(transmitterNo_, context, Status.Ready);
        alog_.LogDebug("ReportOkAndready() confirmedTransmitted_: {0}", confirmedTransmitted_.Count);
        reply.remainingInTransmitter = 0;
        reply.hashesTransmitted = new HashSet<string>(confirmedTransmitted_.Count);
        foreach (var hash in confirmedTransmitted_)
        {
            reply.hashesTransmitted.Add(hash);
        }
        reply.numBytesTransmitted = numBytesConfirmedTransmitted_;
        confirmedTransmitted_.Clear();
        numBytesConfirmedTransmitted_ = 0;
        // Sends a clone, so later changes to reply do not reach the manager's copy. The clone
        // shares the hash set.
        manager_.Send(reply.Clone());
    }

    protected void ReportStopped()
    {
        // No context and no hash set. The reply only tells the manager that this transmitter
        // number has stopped.
        var reply = new TransmitReply(transmitterNo_, "", Status.Stopped);
        alog_.LogInformation($"ReportStopped(). transmitterNo_: {transmitterNo_}");
        manager_.Send(reply.Clone());
    }

    protected void SendIntermediateReport()
    {
        // Holds back reports until the timer reaches 1000 and there is at least one new confirmed
        // hash, so the manager gets no empty InProgress messages.
        if (sinceLastIntermediateReport_.Get() < 1000 || confirmedTransmitted_.Count == 0)
        {
            return;
        }

        alog_.LogDebug($"SendIntermediateReport() confirmedTransmitted_: {confirmedTransmitted_.Count}");
        var reply = new TransmitReply(transmitterNo_, transmitOrder_!.context, Status.InProgress);
        reply.remainingInTransmitter = numChunksLeft_;
        reply.hashesTransmitted = new HashSet<string>(confirmedTransmitted_.Count);
        foreach (var hash in confirmedTransmitted_)
        {
            reply.hashesTransmitted.Add(hash);
        }
        reply.numBytesTransmitted = numBytesConfirmedTransmitted_;
        confirmedTransmitted_.Clear();
        numBytesConfirmedTransmitted_ = 0;
        // Unlike ReportOkAndready, this reply is sent as it is, without a clone.
        manager_!.Send(reply);
    }

    /// <summary>
    /// A failure reply also carries any hashes confirmed since the last report, so their progress
    /// reaches the manager before the counters are reset.
    /// </summary>
    protected void ReportBackFailure(string errMsg)
    {
        if (manager_ == null)
        {
            return;
        }

        string? context = "";
        if (transmitOrder_ != null) {
            context = transmitOrder_.context;
        } 
        var reply = new TransmitReply(transmitterNo_, context, errMsg);
        reply.hashesTransmitted = new HashSet<string>(confirmedTransmitted_.Count);
        foreach (var hash in confirmedTransmitted_)
        {
            reply.hashesTransmitted.Add(hash);
        }
        reply.numBytesTransmitted = numBytesConfirmedTransmitted_;
        confirmedTransmitted_.Clear();
        numBytesConfirmedTransmitted_ = 0;

        reply.errMsg = errMsg;
        reply.status = Status.Failed;
        alog_.LogInformation($"ReportBackFailure(). transmitterNo_: {transmitterNo_}");
        manager_!.Send(reply);
        // Keeps the message for the parameterless overload below.
        if (errMsg != lastErrMsg_)
        {
            lastErrMsg_ = errMsg;
        }
    }
    protected void ReportBackFailure()
    {
        ReportBackFailure(lastErrMsg_);
    }

    /// <summary>
    /// Reuses a dedup connection that is still live. A stale one is disconnected and dropped. The
    /// pool is created on the first call and reused after that. On failure the error is logged and
    /// reported, and the method returns false.
    /// </summary>
    protected async Task<bool> ConnectToDeDup()
    {
        if ((deDupStore_ != null) && await deDupStore_.IsConnectedAsync())
        {
            return true;
        }

        if (deDupStore_ != null)
        {
            await deDupStore_.DisConnectAsync();
            deDupStore_ = null;
        }

        if (ddPool_ == null)
        {
            ddPool_ = await DeDupStoreClientPool.Create(config_.ddConnection, config_.ddTokenFunc, cancellationToken_);
            if (ddPool_ == null)
            {
                var msg = "Failed to establish connection to pool for DeDupStore Connections(" + config_.ddConnection + ").";
                alog_.LogError(msg);
                ReportOnException(msg);
                return false;
            }
        }

        deDupStore_ = await ddPool_.GetAsync(cancellationToken_);
        if ((deDupStore_ == null) || !await deDupStore_.IsConnectedAsync())
        {
            
            var msg = "No Connection to Deduplication Storage: " + config_.ddConnection;
            alog_.LogError(msg);
            ReportOnException(msg);
            deDupStore_ = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Works like ConnectToDeDup for the remote service. A connection that has dropped is
    /// disconnected with true and discarded before a new one is taken from the pool.
    /// </summary>
    protected async Task<bool> ConnectToRemoteBlobTransfer()
    {
        if (remoteApi_ != null)
        {
            if (remoteApi_.IsConnected())
            {
                return true;
            }

            await remoteApi_.DisConnectAsync(true);
            remoteApi_ = null;
        }

        if (remoteBtPool_ == null)
        {
            remoteBtPool_ = await RemoteBlobTransferPool.Create(config_.remoteConnection, config_.remoteTokenFunc, cancellationToken_);

            if (remoteBtPool_ == null)
            {
                var msg = "Failed to establish connection to pool for Remote BlobTransfer Connections(" + config_.remoteConnection + ").";
                alog_.LogError(msg);
                ReportOnException(msg);
                return false;
            }
        }

        remoteApi_ = await remoteBtPool_.GetAsync(cancellationToken_);
        if ((remoteApi_ == null) || !remoteApi_.IsConnected())
        {
            var msg = "Failed to Connect to Remote " + config_.remoteConnection + ".";
            alog_.LogError(msg);
            ReportOnException(msg);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each connection goes back to its pool only if the pool exists, the connection is still live
    /// and tryPool is true. Otherwise it is disconnected and disposed. Both fields end up null, so
    /// a second call does nothing.
    /// </summary>
    protected async Task DisconnectAll(bool tryPool)
        {
            if (deDupStore_ != null)
            {
                if ((ddPool_ == null) || !await deDupStore_.IsConnectedAsync() || !tryPool)
                {
                    await deDupStore_.DisConnectAsync();
                    await deDupStore_.DisposeAsync();
                }
                else
                {
                    await ddPool_.PutAsync(deDupStore_);
                }
                deDupStore_ = null;
            }

            if (remoteApi_ != null)
            {
                if ((remoteBtPool_ == null) || !remoteApi_.IsConnected() || !tryPool)
                {
                    await remoteApi_.DisConnectAsync(true);
                    await remoteApi_.DisposeAsync();
                }
                else
                {
                    await remoteBtPool_.PutAsync(remoteApi_);
                }
                remoteApi_ = null;
            }
        }

    protected SyncServerConfig config_;
    protected DeDupStoreClient? deDupStore_;
    protected RemoteProxy_V0? remoteApi_;
    DeDupStoreClientPool? ddPool_ = null;
    RemoteBlobTransferPool? remoteBtPool_;

    protected const int IdleBeforeTransmitterStop = 120000; // Terminate idle transmitter after 2 minutes.
    protected abstract Task InnerRun();


    /// <summary>
    /// 8 * 1024, that is 8192.
    /// </summary>
    protected const UInt64 SeekChunkSize = 8 * 1024;
}
