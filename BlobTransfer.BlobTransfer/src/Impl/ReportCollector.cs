/*
 * Receives wrapped sync reports as an actor and hands the latest one to an optional callback.
 * Create starts the actor and returns null if StartAsync fails. The loop waits with no limit until
 * a report has a final status (completed, stopped or add error). It then shortens the wait to 300
 * ms, so the collector ends once reports stop arriving.
 */
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System;

using Ralneren.BlobTransfer;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Logging;


namespace BlobTransfer.Impl
{
    public class ReportCollector : ActorBase
    {
        private Sync_V0.SyncReport? lastReport_ = null;

        readonly Action<Sync_V0.SyncReport>? reportAction_ = null;

        public static async Task<ReportCollector?> Create(Action<Sync_V0.SyncReport>? reportAction = null)
        {
            ReportCollector reportCollector = new ReportCollector(reportAction);

            bool ok = await reportCollector.StartAsync();
            if (!ok)
            {
                return null;
            }

            return reportCollector;
        }

        private ReportCollector(Action<Sync_V0.SyncReport>? reportAction = null): 
        base(20)
        {
            reportAction_ = reportAction;

        }

        protected override async Task Run()
        {
            // Unbounded until a final report, then 300 ms; the loop ends on stop or timeout.
            int waitTimeMs = -1; // this is the true way to wait for ever.
            while (true)
            {

                Message msg = await WaitAsync(waitTimeMs);
                if (msg.IsStop() || msg.IsTimeout())
                    break;


                ReporterThread.Report? repIn = msg as ReporterThread.Report;
                if (repIn != null)
                {
                    lastReport_ = repIn.sr;
                }

                // Runs for every message that is not a stop or timeout, even one that is not a
                // Report, passing the most recently stored report; before any Report arrives,
                // lastReport_ is still null.
                reportAction_?.Invoke(lastReport_!);

                // Sitting done to wait for ever, until we get a new message.
                if (lastReport_!.status == Sync_V0.SyncReport.Status.EReportAddCompleted || lastReport_.status == Sync_V0.SyncReport.Status.EReportStopped || lastReport_.status == Sync_V0.SyncReport.Status.EReportAddError)
                {
                    // Never reset, so a later non-final report keeps the 300 ms wait.
                    waitTimeMs = 300;
                }
            }

        }
    }

}
