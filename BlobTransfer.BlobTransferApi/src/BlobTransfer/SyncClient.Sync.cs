/*
 * Forwards sync, store lookup, blob deletion, connection checks and correlation id straight to
 * remote_ and returns its results unchanged; remote_ must already be set, as on a client made by
 * CreateAsync, or each call throws NullReferenceException.
 */
using System;
using System.Threading.Tasks;


using Ralneren.DeDupStore;

using Ralneren.BlobTransfer;

namespace BlobTransfer
{
    public partial class SyncClient : IAsyncDisposable
    {
        #region Sync
        /// <summary>
        /// timeBeforeGiveUp is passed through as is; its default is -1.
        /// </summary>
        public async Task<Sync_V0.SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp = -1)
        {
            var ackReport = await remote_.Sync(externalKey, timeBeforeGiveUp);
            return ackReport;
        }

        public async Task<string> GetDeDupStore()
        {
            var path = await remote_.GetDeDupStore();
            return path;
        }

        /// <summary>
        /// DeleteLocalBlob and DeleteRemoteBlob pass the delay in days through unchanged and return
        /// the proxy's success flag.
        /// </summary>
        public async Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays)
        {
            bool ok = await remote_.DeleteLocalBlob(externalKey, delayDeleteInDays);
            return ok;
        }

        public async Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays)
        {
            bool ok = await remote_.DeleteRemoteBlob(externalKey, delayDeleteInDays);
            return ok;
        }

       
        #endregion // Sync

        #region Check Connections
        /// <summary>
        /// Both checks report what the proxy reports and do no probing of their own.
        /// </summary>
        public async Task<bool> CheckDeDupConnection()
        {
            bool isConnected = await remote_.CheckDeDupConnection();
            return isConnected;
        }
        public async Task<bool> CheckRemoteConnection()
        {
            bool isConnected = await remote_.CheckRemoteConnection();
            return isConnected;
        }

        public async Task SetCorrelationId(Guid correlationId)
        {
           await remote_.SetCorrelationId(correlationId);
        }

        #endregion // Check Connections
    }
}
