/*
 * Serves the Sync_V0 interface by passing calls to a SyncImpl created from the SyncServerConfig
 * given to Factory. Factory checks the config type, builds the wrapper, and calls _Init, which
 * rejects a null config and constructs SyncImpl. Unlike the remote wrapper, this uses the config
 * object as given instead of cloning it. Every override except OnInterfaceDetach checks impl_,
 * either directly or through the two-argument Sync, and throws DrapiServerException when it is
 * null. OnInterfaceDetach awaits the inner detach and then clears impl_.
 */
using System;
using System.Threading.Tasks;

using Ralneren.BlobTransfer;

using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Drapi;

namespace BlobTransfer
{
    public class SyncImpl_V0 : Sync_V0
    {
        private string NotInitException = "SyncImpl_V0 not initialized properly. Null impl.";

        // The wrapped service
        private SyncImpl? impl_;
   
        //
        public static async Task<Interface?> Factory(ServerImplContext serverImplContext, ImplConfigBase syncConfig) 
        {
            // `is not` is true for null as well, so a null config also throws here.
            if (syncConfig is not SyncServerConfig)
            {
                throw new DrapiServerException("Bad SyncConfig provided to SyncImpl_V0");
            }

            var retVal = new SyncImpl_V0(serverImplContext);

            // Copy settings
            bool isOk = await retVal._Init(syncConfig as SyncServerConfig);
            // _Init returns false only when no SyncImpl was created, and in that case Factory
            // yields null instead of the wrapper.
            if (!isOk) return null;

            //
            return retVal;
        }

        //
     	private Task<bool> _Init(SyncServerConfig? syncConfig)
        {
            // The parameter is nullable because Factory passes the result of an `as` cast.
            if (syncConfig == null) throw new DrapiServerException("Null SyncConfig provided to SyncImpl_V0");

             // Instantiate Sync
            impl_ = new SyncImpl(syncConfig);

            // No asynchronous work is done, so the success flag is returned in an already
            // completed task.
            return Task.FromResult(impl_ != null);
        }

        //
        private SyncImpl_V0(ServerImplContext serverImplContext) : base(serverImplContext) 
        {
        }

        //
        public override Task<string> GetDeDupStore() 
        {
            // GetDeDupStore is not declared in SyncImpl, so it is inherited from BaseImpl and
            // returns a string, which is wrapped in a completed task here.
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return Task.FromResult(impl_.GetDeDupStore());
        }

        //
        public override async Task<string> SyncAsync(Guid externalKey) 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.
            SyncAsync(externalKey, (Sync_V0.SyncReport sr) => 
            {
                // Each progress report is relayed to the client through the Callback member
                // inherited from Sync_V0.
                Callback.AsyncReport(sr);   
            });
        }

        //
        public override async Task CancelSync(string asyncContext)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            await impl_.CancelSync(asyncContext);
        }

        //
        public override async Task<SyncReport> Sync(Guid externalKey) 
        {
            // Passes -1 as timeBeforeGiveUp; the value goes down unchanged to SyncServer, which
            // decides what it means.
            return await Sync(externalKey, -1);
        }

        //
        public override async Task<Sync_V0.SyncReport> Sync(Guid externalKey, int timeBeforeGiveUp) 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.Sync(externalKey, timeBeforeGiveUp);
        }

        //
        public override async Task<bool> DeleteLocalBlob(Guid externalKey, double delayDeleteInDays)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.DeleteLocalBlob(externalKey, delayDeleteInDays);
        }

        //
        public override async Task<bool> DeleteRemoteBlob(Guid externalKey, double delayDeleteInDays)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.DeleteRemoteBlob(externalKey, delayDeleteInDays);
        }


        //
        public override async Task<bool> CheckDeDupConnection() 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.CheckDeDupConnection();
        }

        //
        public override async Task<bool> CheckRemoteConnection() 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.CheckRemoteConnection();
        }

        //
        public override async Task SetCorrelationId(Guid correlationId)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            await impl_.SetCorrelationId(correlationId);
        }

        //
        public override async Task OnInterfaceDetach()
        {
            // Without a live impl_ this does nothing, so a repeated detach does not throw.
            if (impl_ != null)
            {
                await impl_.OnInterfaceDetach();
                // Clearing impl_ after the inner detach makes later calls fail the null guard.
                impl_ = null;
            }
        }
    }
}
