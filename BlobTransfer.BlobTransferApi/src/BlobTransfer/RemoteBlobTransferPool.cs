/*
 * Hands out pooled RemoteProxy_V0 connections for one connection string through a resource-pool
 * actor from UniqueActorStore, looked up by that string, so every instance built on the same
 * string shares one pool. Create runs Init, which starts the actor if needed and sends it a config
 * message with the parameters and the ConnectRemote, CheckConnection and FreeConnection callbacks
 * the pool uses to open, test and close proxies. GetAsync borrows a proxy and binds the caller's
 * cancellation token to it. PutAsync clears that token and hands the proxy back, or closes it if
 * the pool has stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;
using Garrato.CsUtils.Common;

namespace BlobTransfer
{
    public class RemoteBlobTransferPool
    {
        /// <summary>
        /// Key for the actor lookup, set by Init; GetAsync and PutAsync use it, so they only reach
        /// the right pool after Create has succeeded.
        /// </summary>
        string connectString_ = "";
        ALog alog_ = new ALog("RemoteBlobTransferPool");
        /// <summary>
        /// Given to the pool as ReplyTo in the config message.
        /// </summary>
        Address returnMessages_ = new Address(1);
        /// <summary>
        /// Bundle the pool passes back into ConnectRemote each time it needs a new proxy.
        /// </summary>
        class RemoteParamSet
        {
            public string connectString = "";
            public BearerTokenDelegate? tokenFunc; // optional token need for web socket
        }

        #region Static Methods
        RemoteBlobTransferPool() { }
        /// <summary>
        /// Returns null whenever Init reports failure, so callers never get an unconfigured pool.
        /// </summary>
        public static async Task<RemoteBlobTransferPool?> Create(string connectString, BearerTokenDelegate? tokenFunc, CancellationToken remoteCt)
        {
            RemoteBlobTransferPool remotePool = new RemoteBlobTransferPool();
            var successCreate = await remotePool.Init(connectString, tokenFunc, remoteCt);   
            if (!successCreate)
                return null;
            else
                return remotePool;
        }


        /// <summary>
        /// With the defaults, idle proxies live for 180 seconds and the pool holds at most 10.
        /// </summary>
        async Task<bool> Init(string connectString, BearerTokenDelegate? tokenFunc, CancellationToken remConnCt, int ttlInSeconds = 180, int maxNumClientsInPool = 10)
        {
            connectString_ = connectString;
            var uniquePool = await UniqueActorStore<ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>>.Instance.GetActorAsync(connectString_);
            // The actor may already run for this connection string; only a stopped one is started,
            // and the second check catches a start that did not take.
            if (!uniquePool.IsRunning())
                await uniquePool.StartAsync();
            if (!uniquePool.IsRunning())
                return false;

            var paramSet = new RemoteParamSet
            {
                connectString = connectString,
                tokenFunc = tokenFunc,
            };
            // The pool gets its own empty token rather than remConnCt, so its lifetime does not
            // follow the connect call's token.
            var cfg = new ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>.ConfigMessage
            {
                ReplyTo = returnMessages_,

                getNewResourceParam = paramSet,
                GetNewResource = ConnectRemote,

                CheckResource = CheckConnection,
                FreeResource = FreeConnection,

                ttlInSeconds = ttlInSeconds, 
                maxNumResources = maxNumClientsInPool,
                ctForPool = default(CancellationToken),
            };


            var poolAddress = uniquePool.GetAddress();
            // On a failed send the shared actor is stopped, so other instances on the same
            // connection string will then see it as not running.
            var successConfig = await poolAddress.SendAsync(cfg);
            if (!successConfig)
            {
                alog_.LogError($"Failed Inject Config to Pool on {connectString_}");
                await uniquePool.StopAsync();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Also overwrites connectString_, so later GetAsync and PutAsync calls use this string.
        /// </summary>
        async Task<bool> PoolIsRunning(string connectString)
        {
            connectString_ = connectString;
            var uniquePool = await UniqueActorStore<ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>>.Instance.GetActorAsync(connectString_);
            return uniquePool.IsRunning();
        }

        /// <summary>
        /// Only ws and wss schemes produce a proxy; any other scheme yields null. The Uri
        /// constructor throws on a malformed or relative string.
        /// </summary>
        async Task<Ralneren.BlobTransfer.RemoteProxy_V0?> ConnectRemote(RemoteParamSet paramSet)
        {
            var uri = new Uri(paramSet.connectString);
                    
            if (uri.Scheme == "ws" || uri.Scheme == "wss")
            {
                var wsClient = new DrapiWsClient(paramSet.tokenFunc);
                // No caller's token: a pooled proxy outlives the user that made it.
                return await Ralneren.BlobTransfer.RemoteProxy_V0.CreateAsync(wsClient, paramSet.connectString, default);
            }
            else
                return null;
        }

        /// <summary>
        /// Returns false for a null proxy or one no longer connected.
        /// </summary>
        Task<bool> CheckConnection(Ralneren.BlobTransfer.RemoteProxy_V0 remote)
        {
            return Task.FromResult(remote != null && remote.IsConnected());
        }

        /// <summary>
        /// A null proxy is ignored; otherwise it is disconnected before it is disposed.
        /// </summary>
        async Task FreeConnection(Ralneren.BlobTransfer.RemoteProxy_V0? remote, string debug, int leftInQueue)
        {
            if (remote == null)
                return;
            await remote.DisConnectAsync(true);
            await remote.DisposeAsync();
        }


        #endregion // Static Methods
        #region Get/Put Connection
        /// <summary>
        /// Returns null when the pool is stopped, when the call gets no reply, or when the reply
        /// carries no proxy.
        /// </summary>
        public async Task<Ralneren.BlobTransfer.RemoteProxy_V0?> GetAsync(CancellationToken ct)
        {
            var pool = await UniqueActorStore<ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>>.Instance.GetActorAsync(connectString_);
            if (!pool.IsRunning())
                return null;
            var address = pool.GetAddress();
            var reply = await address.Call<ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>.GetResourceMessage, ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>.GetResourceReply>(new ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>.GetResourceMessage());
            if (reply == null)
                return null;


            // Binds the caller's token to the proxy only for as long as it is borrowed.
            if (reply.resource != null)
                reply.resource.SetCancellationToken(ct);

            return reply.resource;
        }

        /// <summary>
        /// The token is reset first so a caller's token never reaches the next borrower.
        /// </summary>
        public async Task PutAsync(Ralneren.BlobTransfer.RemoteProxy_V0 remote)
        {
            var pool = await UniqueActorStore<ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>>.Instance.GetActorAsync(connectString_);
            remote.SetCancellationToken(default(CancellationToken));
            // A proxy handed back to a stopped pool is disconnected.
            if (!pool.IsRunning())
            {
                await FreeConnection(remote, "Pool stopped", 0);
                return;
            }
            var address = pool.GetAddress();
            await address.Call<ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>.StoreResourceMessage>(new ResourcePoolActor<Ralneren.BlobTransfer.RemoteProxy_V0, RemoteParamSet>.StoreResourceMessage { resource = remote});

        }

        #endregion // Get/Put Connection
    };
}
