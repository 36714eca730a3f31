/*
 * Adds sync operations to BaseImpl by holding a SyncServer and passing each call straight to it,
 * returning its task unchanged. The base class is set up from the config's DD connection and
 * cancellation token, while SyncServer receives the whole config.
 */
using System;
using System.Threading.Tasks;

using Ralneren.BlobTransfer;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Drapi;
using BlobTransfer.Impl;

namespace BlobTransfer
{
    //
    public class SyncImpl : BaseImpl
    {
        // BaseImpl rightfully does not know about sync

        // Do the actual syncing
        private SyncServer sync_;

        //
        public SyncImpl(SyncServerConfig syncConfig) : base(syncConfig.ddConnection, syncConfig.cancellationToken)
        {         
            // alog_ is not declared in this class, so it comes from BaseImpl, and this sets it to
            // a logger named for SyncImpl.
            sync_ = new SyncServer(syncConfig);
            //
            alog_ = new ALog("SyncImpl");
        }

        //
        public Task<string> SyncAsync(Guid externalKey, Action<Sync_V0.SyncReport> reportCallback) 
        {
            // The callback goes to SyncServer unchanged; SyncImpl_V0 uses it to relay each report
            // to its client.
            return sync_.SyncAsync(externalKey, reportCallback);
        }
 
        //
        public Task CancelSync(string asyncContext) 
        {
            return sync_.CancelSync(asyncContext);
        }

        //
        public Task<Sync_V0.SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp) 
        {
            // timeBeforeGiveUp reaches SyncServer as given, including the -1 that SyncImpl_V0
            // passes when the caller supplies no value.
            return sync_.Sync(externalKey, timeBeforeGiveUp);
        }

        //
        public Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays)
        {
            return sync_.DeleteLocalBlob(externalKey, delayDeleteInDays);
        }

        //
        public Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays)
        {
            return sync_.DeleteRemoteBlob(externalKey, delayDeleteInDays);
        }
        
        //
        public Task<bool> CheckDeDupConnection() 
        {
            return sync_.CheckDeDupConnection();
        }

        //
        public Task<bool> CheckRemoteConnection() 
        {
            return sync_.CheckRemoteConnection();
        }

        //
        public Task SetCorrelationId(Guid correlationId)
        {
            return sync_.SetCorrelationId(correlationId);
        }

        //
        public Task OnInterfaceDetach()
        {
            // There is no null check because sync_ is always set in the constructor.
            return sync_.OnInterfaceDetach();
        }
    }
}
