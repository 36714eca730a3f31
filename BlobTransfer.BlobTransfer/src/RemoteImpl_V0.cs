/*
 * Serves the Remote_V0 blob interface by passing every call to a RemoteImpl built from a cloned
 * RemoteConfig, so later changes to the caller's config object do not reach this instance. Factory
 * checks the config type, runs the private constructor, then calls _Init, which creates the inner
 * object. The constructor must run first, because _Init hands the cancellation token stored there
 * to RemoteImpl, along with the context's parent logger. Each forwarding override throws
 * DrapiServerException while impl_ is null, which is the case before _Init and after
 * OnInterfaceDetach has released the inner object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Ralneren.BlobTransfer;
using Ralneren.DeDupStore;

using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Logging;

using BlobTransfer.Impl;

namespace BlobTransfer
{
    //
    public class RemoteImpl_V0 : Remote_V0
    {
        private string NotInitException = "RemoteImpl_V0 not initialized properly. Null impl.";

        // Shared state
        private BlobTransfer.Impl.RemoteImpl? impl_;

        // 
        public static async Task<Interface?> Factory(ServerImplContext serverImplContext, ImplConfigBase remoteConfig) 
        {
            // `is not` is also true for null, so a missing config throws here just like one of the
            // wrong type.
            if (remoteConfig is not RemoteConfig)
            {
                throw new DrapiServerException("Bad RemoteConfig provided to RemoteImpl_V0");
            }

            // Construction comes before _Init because the constructor sets cancellationToken_,
            // which _Init passes on.
            var retVal = new RemoteImpl_V0(serverImplContext);

            // Copy config
            bool isOk = await retVal._Init(remoteConfig.Clone() as RemoteConfig);
            // A false result from _Init makes Factory return null instead of the wrapper.
            if (!isOk) return null;
            
            // 
            return retVal;
        }

        //
        private Task<bool> _Init(RemoteConfig remoteConfig)
        {
            // RemoteImpl receives the cloned config, the token copied in the constructor and the
            // parent logger from the server context.
            impl_ = new BlobTransfer.Impl.RemoteImpl(remoteConfig, cancellationToken_, serverImplContext_.parentLogger);
            // _Init does no asynchronous work, so it returns an already completed task that
            // carries the success flag.
            return Task.FromResult(impl_ != null);
        }

        //
        private RemoteImpl_V0(ServerImplContext serverImplContext) : base(serverImplContext) 
        {
            // The token is read from the server context here so it is already set when Factory
            // calls _Init.
            cancellationToken_ = serverImplContext_.cancellationToken;
        }

        //
	    public override async Task<Int64> GetBlobSize(BlobKey blobKey)
        {
            // This null guard is repeated in each forwarding member, so calls made after
            // OnInterfaceDetach fail with the same message instead of a null reference error.
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetBlobSize(blobKey);
        }

        //
	    public override async Task<BlobBasicInfo> GetBlobBasicInfo(Guid externalKey, bool scanForLength)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetBlobBasicInfo(externalKey, scanForLength);
        }

        /// <summary>
        /// Like GetBlobBasicInfo, this looks a blob up by its external Guid rather than by BlobKey.
        /// </summary>
        public override async Task<BlobDeepInfo> GetBlobDeepInfo(Guid externalKey)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetBlobDeepInfo(externalKey);
        }

        //
	    public override async Task<string> GetBlobHash(BlobKey blobKey)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetBlobHash(blobKey);
        }

        //
    	public override async Task<bool> SetTopLevel(string hash, int level) 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.SetTopLevel(hash, level);
        }

        //
	    public override async Task<NextBatch> GetMissingCurrentLevel(int fetchedSoFar, int maxNoofReplies) 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetMissingCurrentLevel(fetchedSoFar, maxNoofReplies);
        }

        // 
	    public override async Task<Int64> PrepareNextLevel()
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.PrepareNextLevel();
        }

        // Return hash
        public override async Task<KeyValuePair<string, bool>> SendChunk(string chunkHash, byte[] chunk)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.SendChunk(chunkHash, chunk);
        }

        //
        public override async Task<Dictionary<string, bool>> SendChunks(Dictionary<string, byte[]> chunkMap)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            // The whole map is sent in one call, and the result dictionary is whatever the inner
            // SendChunks returns.
            return await impl_.SendChunks(chunkMap);
        }
        
        //
        public override async Task<Dictionary<string, byte[]>> GetChunks(HashSet<string> chunkHashes)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetChunks(chunkHashes);
        }

        //
        public override async Task<byte[]> GetChunk(string chunkHash)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.GetChunk(chunkHash);
        }

        //
	    public override Task<string> GetDeDupStore() 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            // The inner GetDeDupStore returns a plain string, so it is wrapped in a completed task
            // to fit the async signature.
            return Task.FromResult(impl_.GetDeDupStore());
        }

        // 
        public override async Task Bind(Guid externalKey, BlobKey blobKey, Int64 length, string userProperty) 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            await impl_.Bind(externalKey, blobKey, length, userProperty);
        }

        //
        public override async Task<bool> DeleteBlob(Guid externalKey, double delayDeleteInDays)
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            return await impl_.DeleteBlob(externalKey, delayDeleteInDays);
        }

        //
        public override Task SetLogContext(Dictionary<string, string> logContext) 
        {
            if (impl_ == null) throw new DrapiServerException(NotInitException);
            // The inner SetLogContext is called without awaiting, so the method returns a task
            // that is already complete.
            impl_.SetLogContext(logContext);
            return Task.CompletedTask;
        }

        //
        public override async Task OnInterfaceDetach()
        {
            // Unlike the other members, this does not throw when impl_ is null, so detaching a
            // second time does nothing.
            if (impl_ != null) 
            {
                await impl_.OnInterfaceDetach();
                // Clearing the reference after the inner detach makes every later call fail the
                // null guard.
                impl_ = null;
            }
        }
    }
}
