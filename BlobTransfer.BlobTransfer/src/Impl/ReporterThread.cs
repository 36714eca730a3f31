using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Actor.CommonActors;
using Ralneren.BlobTransfer;
using SyncReport = Ralneren.BlobTransfer.Sync_V0.SyncReport;

namespace BlobTransfer.Impl
{

    /// <summary>
    /// A central thread/task in the program will keep track of all transfer progress etc.
    /// It needs a destination to forward the progress to.
    /// It will periodically recieve messages about progress.
    /// </summary>
    internal class ReporterThread : ActorWithKeyStart
    {
        // Issue a regular status report, even if no new info.
        // If the receiver of the report sends a SetNullRequest, we will update
        // the blob size (but only if the new blob size is >= 0).

        //ReporterThread Actor after Register:
        // for each report:
        // 1) pass it along to the client in Context, or put an error report into the report, 
        //    returning it back to us.
        // 
        // 2) The progress report returning back to us (if we did not use the "Report-with-error" mechanism,
        //    indicating internal error), is accumulated here. Do this all the time ( Report == inbound or outbound it does not matter).
        //    







        public class Register : Message
        {
            public string context = "";
            public Address? forwardReportTo;
            public Guid externalKey;
        }

        public class UnRegister : Message
        {
            public string context = "";
        }

        public class Report : Message
        {
            public SyncReport? sr;
            /// <summary>
            /// forceOut bypasses the time and chunk-count throttles in ReporterThread.
            /// </summary>
            public bool forceOut = false; // this normally you want.. but not when we want to deliver the last SendCompletedReport.
        }

        /// <summary>
        /// Per-context state. lastSr is the accumulated report that is forwarded to the client.
        /// </summary>
        class ContextInfo
        {
            public Address? reportTo;
            public DateTimeOffset lastReportTime = DateTimeOffset.UtcNow;
            public bool firstReportSent = false;
            public long numChunksSinceLastReport = 0;
            public SyncReport lastSr = new SyncReport();
        }

        private static readonly ReporterThread instance_ = new ReporterThread();

        private string reporterName_ = "";
        private ALog alog_ = new ALog("Reporter");

        // Key is made by the Outbound Transfer, and is the context. 
        private Dictionary<string, ContextInfo> contextInfoMap_ = new Dictionary<string, ContextInfo>();

        // This is "central" to all reporting, so it should "never run out of time".
        public ReporterThread()
            : base(100)
        {
            
        }

        /// <summary>
        /// The name and token are stored before the base start, so Run sees them.
        /// </summary>
        public override async Task<bool> StartAsync(string reporterName, CancellationToken ct)
        {
            cancellationToken_ = ct;
            reporterName_ = reporterName;
            bool ok = await base.StartAsync();
            return ok;
        }



        // ---- Parameters on when a new report should be forwarded to client.
        // It is very small-scale, so do not use it with a large number of concurrent transfers.
        static readonly int ApproximateReportInterval = 10000; // every 1O seconds, each
        /// <summary>
        /// A report goes out once a context has received more than this many messages, even within
        /// the 10 s interval.
        /// </summary>
        static readonly int MaxNumChunksBetweenReport = 1000;// 1k chunks, 16 GB for each concurrent transfer. If transmissions are large.


        // ---- This is the ReporterThread's Actor Loop ---------------
        protected override async Task Run()
        {
            while (KeepOn())
            {
                SyncReport? reportSr = null;
                bool forceOut = false;
                Message msg = await WaitAsync();
                ContextInfo? ci;

                // Register a new transfer (inBound or outBound, Reporter does not care)
                if (msg is Register reg)
                {
                    alog_.LogDebug($"Register {reg.context}. Have {contextInfoMap_.Count} Reporter contexts (before the new one).");
                    ContextInfo ctxInfo = new ContextInfo { reportTo = reg.forwardReportTo };

                    // A registration with no target is not stored, so all later messages for that
                    // context are dropped as unregistered.
                    if (ctxInfo.reportTo == null)
                    {
                        alog_.LogError("Run: Null Pointer in Registration. No reports will be issued!");
                    }
                    else
                    {
                        ctxInfo.lastSr.asyncContext = reg.context;
                        ctxInfo.lastSr.externalKey = reg.externalKey;
                        contextInfoMap_[reg.context] = ctxInfo;
                        alog_.LogDebug($"Register Done. Now have {contextInfoMap_.Count} Reporter contexts.");
                    }
                    // oh null value, what mayhem will you bring int this world?
                }
                else if (msg is UnRegister unReg)
                {
                    alog_.LogDebug($"UnRegister {unReg.context}");
                    // UnRegister is turned into a stopped report. That makes it a last report, so
                    // it is forwarded and the context removed below.
                    if (contextInfoMap_.TryGetValue(unReg.context, out ci))
                    {
                        ci.lastSr.asyncContext = unReg.context;
                        ci.lastSr.errorMsg = "Cancellation Requested by User.";
                        ci.lastSr.status = SyncReport.Status.EReportStopped;
                        reportSr = ci.lastSr;

                        contextInfoMap_[unReg.context] = ci;
                    }

                    alog_.LogDebug($"UnRegister Done. Now have {contextInfoMap_.Count} Reporter contexts.");
                }
                else if (msg is Report report)
                {
                    SyncReport aReport = report.sr!;
                    forceOut = report.forceOut;
                    alog_.LogDebug($"Report {aReport.asyncContext} {aReport.externalKey.ToString()}  Num Registered: {contextInfoMap_.Count}.");
                    if (contextInfoMap_.TryGetValue(aReport.asyncContext, out ci))
                    {
                        ci.numChunksSinceLastReport++; //?? purpose ??

                        // Update all stuff except blob size.
                        ci.lastSr.externalKey = aReport.externalKey;
                        ci.lastSr.errorMsg = aReport.errorMsg;
                        ci.lastSr.asyncContext = aReport.asyncContext;
                        ci.lastSr.status = aReport.status;
                        ci.lastSr.userProperty = aReport.userProperty;
                        ci.lastSr.inbound = aReport.inbound;

                        // BlobsSize can be -1 until we know the real blobSize.
                        if (aReport.blobSize >= 0)
                        {
                            ci.lastSr.blobSize = aReport.blobSize;
                        }

                        // Byte counters only move forward; a stale or reordered Report cannot
                        // lower them.
                        if (aReport.bytesTransmittedIn > ci.lastSr.bytesTransmittedIn)
                        {
                            ci.lastSr.bytesTransmittedIn = aReport.bytesTransmittedIn;
                        }
                        if (aReport.bytesTransmittedOut > ci.lastSr.bytesTransmittedOut)
                        {
                            ci.lastSr.bytesTransmittedOut = aReport.bytesTransmittedOut;
                        }

                        if (aReport.bytesMadeGood > ci.lastSr.bytesMadeGood)
                        {
                            ci.lastSr.bytesMadeGood = aReport.bytesMadeGood;
                        }

                        // bytesMadeGood is clamped to the blob size once that size is known.
                        // Example: 120 with blobSize 100 becomes 100.
                        if (ci.lastSr.blobSize > 0 && ci.lastSr.bytesMadeGood > ci.lastSr.blobSize)
                        {
                            ci.lastSr.bytesMadeGood = ci.lastSr.blobSize;
                        }

                        reportSr = ci.lastSr;
                        contextInfoMap_[aReport.asyncContext] = ci;
                    }
                    else
                    {
                        alog_.LogWarning($"Report: Context {aReport.asyncContext} NOT Registered.");
                    }
                }
                else if (msg is ProgressReport prgRep)
                {

                    if (contextInfoMap_.TryGetValue(prgRep.context, out ci))
                    {
                        // Deltas accumulate directly, with no clamp to blob size on this path.
                        ci.lastSr.bytesMadeGood += prgRep.deltaBMG;
                        ci.lastSr.bytesTransmittedIn += prgRep.deltaIn;
                        ci.lastSr.bytesTransmittedOut += prgRep.deltaOut;

                        ci.lastSr.asyncContext = prgRep.context;
                        ci.lastSr.userProperty = prgRep.userProperty;
                        ci.lastSr.status = SyncReport.Status.EReportAddContinue;
                        ci.lastSr.inbound = prgRep.inbound;
                        ci.lastSr.externalKey = prgRep.externalKey;
                        ci.lastSr.errorMsg = "";
                        ci.numChunksSinceLastReport++;  // what is this used for?

                        reportSr = ci.lastSr;
                        contextInfoMap_[prgRep.context] = ci;


                        alog_.LogDebug($"Run: ProgressReport. EK: {prgRep.externalKey.ToString()}. BMG: {ci.lastSr.bytesMadeGood}");
                    }
                    else
                    {
                        alog_.LogWarning($"ProgressReport: Context {prgRep.context} NOT Registered.");
                    }
                }
                else if (msg is BmgReport bmgRep)
                {
                    if (contextInfoMap_.TryGetValue(bmgRep.context, out ci))
                    {

                        // Only a larger value is kept, so a late or stale BmgReport cannot move
                        // progress backwards.
                        if (bmgRep.BMG > ci.lastSr.bytesMadeGood)
                        {
                            ci.lastSr.bytesMadeGood = bmgRep.BMG;
                        }

                        ci.lastSr.asyncContext = bmgRep.context;
                        ci.lastSr.userProperty = bmgRep.userProperty;
                        ci.lastSr.inbound = bmgRep.inbound;

                        ci.lastSr.externalKey = bmgRep.externalKey;
                        ci.lastSr.errorMsg = "";

                        if (bmgRep.inVerification)
                        {
                            ci.lastSr.status = SyncReport.Status.EReportVerifying;
                        }
                        else
                        {
                            ci.lastSr.status = SyncReport.Status.EReportAddContinue;
                        }
                        ci.numChunksSinceLastReport++; // what is this used for?

                        reportSr = ci.lastSr;
                        contextInfoMap_[bmgRep.context] = ci;
                    }

                }
                else if (msg is SetNullRequest snr) // SetNull on blobSize happens because ProcessorThread set it to -1 first (because it does not know it yet).
                {
                    if (contextInfoMap_.TryGetValue(snr.context, out ci))
                    {
                        // The report is updated in place, so externalKey, byte counts and the
                        // inbound flag keep what has accumulated.
                        ci.lastSr.blobSize = snr.blobSize;
                        ci.lastSr.status = SyncReport.Status.EReportAddContinue;
                        ci.lastSr.asyncContext = snr.context;
                        ci.lastSr.userProperty = snr.userProperty;

                        contextInfoMap_[snr.context] = ci;
                    }
                }



                // ---- When we reach this point, both "Report" and "ProgressReport"  have behaved the same.
                // The hand-off should be ready to forward the member "DtSyncReport" to the client, 
                // but if we keep failing to forward it, we send via the "error report serialization way", which is caught
                // on the other end!!

                // so this pattern is fragile...  Let's see what happens.
                if (reportSr != null && contextInfoMap_.Count > 0)
                {
                    // Report some errors right away
                    if (reportSr.errorMsg != null && reportSr.errorMsg.Length > 0)
                    {
                        alog_.LogError(reportSr.errorMsg);
                    }
                    
                    // There is a possibility that time has passed and it is "model-ok" to generate another
                    // report. Of course, it is possible that a transfer client would want to have reports tha are much
                    // cloder together, but that would be madness if there are many concurrent transfers in progress.
                    // Please implement it in a "per transfer" basis in the ChunkReceiver or ChunkSender (or possibly this class) if 
                    // you "really" need it.
                    // So this is just so that no transfer is "blocked" by reports going out to unwilling/busy clients.
                    if (contextInfoMap_.TryGetValue(reportSr!.asyncContext, out ci))
                    {

                        // Always send last report. We select the other with custom rules.
                        bool lastReport = (reportSr.status == SyncReport.Status.EReportAddCompleted || reportSr.status == SyncReport.Status.EReportStopped || reportSr.status == SyncReport.Status.EReportAddError); 
                        // Any one of these conditions sends the report: final status, forceOut,
                        // first report for the context, the chunk-count limit, or the context's own
                        // time interval.
                        bool sendReport =  lastReport || forceOut || !ci.firstReportSent || ci.numChunksSinceLastReport > MaxNumChunksBetweenReport
                                          || (DateTimeOffset.UtcNow - ci.lastReportTime).TotalMilliseconds >= ApproximateReportInterval;

                        if (sendReport)
                        {
                            ci.firstReportSent = true;

                            ci.lastReportTime = DateTimeOffset.UtcNow;
                            ci.numChunksSinceLastReport = 0;

                            if (ci.reportTo != null)
                            {
                                Report report = new Report { sr = reportSr };
                                // The send is awaited, so a slow client delays every context
                                // served by this actor.
                                bool ok = await ci.reportTo.SendAsync(report);
                                if (!ok) // many reasons all associated with failure to decode and invoke underlying delegate
                                {
                                    // Should not be possible.. We have already saved the blobsize.
                                    alog_.LogError("Failed to forward Report towards client.");
                                }
                            }

                            contextInfoMap_[reportSr.asyncContext] = ci;
                        }

                        // A final report removes the context even when no reportTo was set; later
                        // messages for it then only log a warning.
                        if (lastReport)
                        {
                            alog_.LogDebug($"Last Report Sent to context {reportSr.asyncContext}. Remove it from Reporter Context Dictionary.");
                            // It was the last report.
                            contextInfoMap_.Remove(reportSr.asyncContext);
                        }
                    }
                    ci = null;

                }
                reportSr = null;
            }

            alog_.LogDebug("Run: Stopping.");
        }

        #region Messages to this thread.
  

        /// <summary>
        /// Another thread is sending info to us here.
        /// </summary>
        public class ProgressReport : Message
        {
            public long deltaBMG = 0;
            public long deltaIn = 0;
            public long deltaOut = 0;
            public string context = "";
            public string userProperty = "";
            public bool inbound = true;
            public Guid externalKey;
        }

        /// <summary>
        /// Another thread is sending info to us here.
        /// </summary>
        public class BmgReport : Message
        {
            public long BMG = 0;
            public string context = "";
            public string userProperty = "";
            public bool inbound = true;
            public bool inVerification = false;
            public Guid externalKey;
        }
        /// <summary>
        /// It is the task of the receiver to empty the queue before destruction!
        /// As long as the number of unnotified progress reports in the queue is nonzero,
        /// we must accept calls!
        /// 
        /// The "sender" will set the BlobSize to the correct value, but it can be -1 when first sent from receiver in cases
        /// where the receiver does not know it yet, this messages fixes it.
        /// </summary>
        public class SetNullRequest : Message
        {
            /// <summary>
            /// -1 is the "size unknown" marker that ReporterThread ignores in Report messages.
            /// </summary>
            public long blobSize = -1;
            public string context = "";
            public string userProperty = "";
        }

        #endregion // Messages to this thread.




    }


}
