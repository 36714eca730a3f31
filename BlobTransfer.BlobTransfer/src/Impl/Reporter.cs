using System;
using System.Threading.Tasks;
using Ralneren.BlobTransfer;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Logging;

namespace BlobTransfer.Impl
{

    /// <summary>
    /// A central thread/task in the program will keep track of all transfer progress etc.
    /// It needs a destination to forward the progress to.
    /// It will periodically recieve messages about progress.
    /// </summary>
    public class Reporter
    {
        // The external key is used to match registrations from requesters and senders, from both sides
        Address? reporterThread_ = null!;
        Guid externalKey_;

        /// <summary>
        /// This function will register the other end (the hand off) of the report generation towards a client.
        /// </summary>
        /// <param name="reporterAddress"></param>
        public static async Task<string> Register(Address reporterAddress, Guid externalKey)
        {
             Address handle = await UniqueActorStore<ReporterThread>.Instance.GetAddressAsync();

            ReporterThread.Register register = new ReporterThread.Register();

            register.forwardReportTo = reporterAddress; // this is the client that should recieve the report from thsi particular transaction
            register.context = Guid.NewGuid().ToString();
            register.externalKey = externalKey;
            // Registration is asynchronous; reports sent before ReporterThread handles it are
            // dropped as unregistered.
            handle.Send(register); // both inbound and outbound transactions need this!
            return register.context;

        }

        public static async Task UnRegister(string reporterKey)
        {
            Address handle = await UniqueActorStore<ReporterThread>.Instance.GetAddressAsync();
            ReporterThread.UnRegister ur = new ReporterThread.UnRegister();
            ur.context = reporterKey;
            handle.Send(ur);
        }


        // ----
        // Ths is the main create.
        public static async Task<Reporter?> Create(string context, Guid externalKey, string userProperty = "", bool inbound = false)
        {
            Reporter reporter = new Reporter(context, externalKey, userProperty, inbound);

            reporter.reporterThread_ = await UniqueActorStore<ReporterThread>.Instance.GetAddressAsync();

            return reporter;
        }

        string context_ = "";
        string userProperty_ = "";
        bool inbound_ = true;
        private ALog alog_ = new ALog("Reporter");

        private Reporter(string context, Guid externalKey, string userProperty, bool inbound)
        {
            context_ = context;
            externalKey_ = externalKey;
            userProperty_ = userProperty;
            inbound_ = inbound;
        }


        /// <summary>
        /// Set blob size to -1 if it is unknown. 
        /// (could be unknown if ProceserThread has to start all other threads 
        /// first before informing about it).
        /// </summary>
        /// <param name="blobSize"></param>
        public void SetNull(long blobSize)
        {
            ReporterThread.SetNullRequest snr = new ReporterThread.SetNullRequest();
            snr.blobSize = blobSize;
            snr.context = context_;
            reporterThread_!.Send(snr);
        }

        /// <summary>
        /// bytesMadeGood equals blobSize, and the completed status makes ReporterThread forward
        /// this report and then drop the context.
        /// </summary>
        public void SendCompletedReport(long blobSize, bool inBound)
        {
            alog_.LogInformation($"SendCompletedReport({blobSize} bytes)");
            Sync_V0.SyncReport msg = new Sync_V0.SyncReport();
            msg.externalKey = externalKey_;
            msg.blobSize = blobSize;
            msg.bytesMadeGood = blobSize;
            msg.asyncContext = context_;
            msg.userProperty = userProperty_;
            msg.inbound = inBound;
            msg.status = Sync_V0.SyncReport.Status.EReportAddCompleted;

            ReporterThread.Report wrapperMsg = new ReporterThread.Report();
            wrapperMsg.forceOut = true;
            wrapperMsg.sr = msg;
            reporterThread_!.Send(wrapperMsg);
        }

        /// <summary>
        /// EReportStopped is a final status, so this also ends the context in ReporterThread.
        /// </summary>
        public void SendError(string errMsg)
        {
            Sync_V0.SyncReport msg = new Sync_V0.SyncReport();
            msg.status = Sync_V0.SyncReport.Status.EReportStopped;
            msg.errorMsg = errMsg;
            msg.asyncContext = context_;
            msg.userProperty = userProperty_;
            msg.inbound = inbound_;
            msg.externalKey = externalKey_;

            ReporterThread.Report wrapperMsg = new ReporterThread.Report();
            wrapperMsg.forceOut = true;
            wrapperMsg.sr = msg;
            alog_.LogError(errMsg);
            reporterThread_!.Send(wrapperMsg);
        }


        /// <summary>
        /// Values are deltas that ReporterThread adds to its running totals; sending the same one
        /// twice counts it twice.
        /// </summary>
        public void ReportProgress(long deltaBMG, long deltaIn, long deltaOut)
        {

            ReporterThread.ProgressReport pr = new ReporterThread.ProgressReport();
            pr.deltaBMG = deltaBMG;
            pr.deltaIn = deltaIn;
            pr.deltaOut = deltaOut;
            pr.context = context_;
            pr.userProperty = userProperty_;
            pr.inbound = inbound_;
            pr.externalKey = externalKey_;


            reporterThread_!.Send(pr);
        }

        /// <summary>
        /// bmg is absolute. ReporterThread keeps it only if it is larger than the current value.
        /// </summary>
        public void ReportBMG(long bmg, bool inVerification = false)
        {
            ReporterThread.BmgReport pr = new ReporterThread.BmgReport();
            pr.BMG = bmg;
            pr.context = context_;
            pr.userProperty = userProperty_;
            pr.inbound = inbound_;
            pr.inVerification = inVerification;
            pr.externalKey = externalKey_;
            reporterThread_!.Send(pr);
        }

    }

}
