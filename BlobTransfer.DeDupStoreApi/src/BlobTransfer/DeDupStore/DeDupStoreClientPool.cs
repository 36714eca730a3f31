/*
 * Hands out DeDupStoreClient connections from a resource-pool actor that UniqueActorStore keys by
 * connect string, so pool objects with the same string share one actor. Init starts that actor if
 * needed and sends it a configuration naming ConnectToDeDup, CheckConnection and FreeConnection as
 * the callbacks that open, test and close clients, plus a lifetime and a size limit. GetAsync
 * borrows a client and attaches the caller's cancellation token. PutAsync clears that token and
 * hands the client back, or closes it when the actor has stopped. Both read the connect string
 * stored by Create.
 */
using Ralneren.DeDupStore;

using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Actor;
using CommonActors = Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Ws;

using System.Threading;
using System.Threading.Tasks;
using System;
using System.Security.Cryptography;

namespace BlobTransfer.DeDupStore {
  public class DeDupStoreClientPool {
    string connectString_="";
    ALog alog_=new ALog("DeDupStoreClientPool");

    private Address returnMessages_=new Address(1);
    private DeDupStoreClientPool() {
    }

    /// <summary>
    /// Returns null when the actor cannot be started or the configuration message is not accepted.
    /// </summary>
    public static async Task<DeDupStoreClientPool?> Create(string connectString, int ttlInSeconds, int maxNumClientsInPool, BearerTokenDelegate ddTokenFunc, CancellationToken ddCt) {
      DeDupStoreClientPool ddscp=new DeDupStoreClientPool();
      if(!await ddscp.Init(connectString, ddTokenFunc, ddCt, ttlInSeconds, maxNumClientsInPool)) {
        return null;
      }
      return ddscp;
    }

    /// <summary>
    /// Uses Init's defaults: 3*60 = 180 seconds of lifetime and at most 10 clients.
    /// </summary>
    public static async Task<DeDupStoreClientPool?> Create(string connectString, BearerTokenDelegate ddTokenFunc, CancellationToken ddCt) {
      DeDupStoreClientPool ddscp=new DeDupStoreClientPool();
      if(!await ddscp.Init(connectString, ddTokenFunc, ddCt)) {
        return null;
      }
      return ddscp;
    }

    // For debugging with server without token.
    public static async Task<DeDupStoreClientPool?> Create(string connectString) {
      // Configures nothing; it succeeds only when a pool for this string is already running, for
      // example one started by another Create overload.
      DeDupStoreClientPool ddscp=new DeDupStoreClientPool();
      if(!await ddscp.PoolIsRunning(connectString)) {
        return null;
      }
      return ddscp;
    }

    private async Task<bool> Init(string connectString, BearerTokenDelegate ddTokenFunc, CancellationToken ddCt, int ttlInSeconds=3*60, int maxNumClientsInPool=10) {
      //may be reused based on conect string. Not reset - if exists already.
      connectString_=connectString;
      ResourcePoolActor<DeDupStoreClient, DDParamSet> uniquePool=await CommonActors.UniqueActorStore<ResourcePoolActor<DeDupStoreClient, DDParamSet>>.Instance.GetActorAsync(connectString_);

      // Start is attempted once; the second IsRunning check catches an actor that failed to start.
      if(!uniquePool.IsRunning()) {
        await uniquePool.StartAsync();
      }

      if(!uniquePool.IsRunning()) {
        return false;
      }

      DDParamSet ddParamSet=new DDParamSet() {
        connectString=connectString,
        ddTokenFunc=ddTokenFunc,
      };

      // ctForPool is a fresh default token that can never be cancelled, so the pool's lifetime is
      // not tied to ddCt. Because the actor is shared per connect string, a later Init on the same
      // string sends another configuration to that same actor.
      var configMsg=new ResourcePoolActor<DeDupStoreClient, DDParamSet>.ConfigMessage() {
        ReplyTo=returnMessages_, // this is not used, but interface requires it to identify the message
        GetNewResource=ConnectToDeDup,
        getNewResourceParam=ddParamSet,
        CheckResource=CheckConnection,
        FreeResource=FreeConnection,
        ttlInSeconds=ttlInSeconds,
        maxNumResources=maxNumClientsInPool,
        ctForPool=new System.Threading.CancellationToken()
      };

      Address pool=uniquePool.GetAddress();
      bool configRet=await pool.SendAsync(configMsg);
      // Stopping here stops the shared actor, which also affects other pool objects using the same
      // connect string.
      if(!configRet) {
        alog_.LogError("Failed Inject Config to Pool on "+connectString_);
        await uniquePool.StopAsync();
        return false;
      }
      return true;
    }

    private async Task<Boolean> PoolIsRunning(string connectString) {
      connectString_=connectString;
      ResourcePoolActor<DeDupStoreClient, DDParamSet> uniquePool=await CommonActors.UniqueActorStore<ResourcePoolActor<DeDupStoreClient, DDParamSet>>.Instance.GetActorAsync(connectString_);
      return uniquePool.IsRunning();
    }

    /// <summary>
    /// Handed to the actor as getNewResourceParam, to be passed to ConnectToDeDup for each new
    /// client.
    /// </summary>
    class DDParamSet {
      public string connectString="";
      public BearerTokenDelegate? ddTokenFunc=null;
    }

    /// <summary>
    /// Waits up to 60000 ms (60 s) for the actor's reply and returns null when the actor is not
    /// running or the reply is null. The caller's token is attached only when the reply carries a
    /// client.
    /// </summary>
    public async Task<DeDupStoreClient?> GetAsync(CancellationToken ct) { // NB!!!! Only case with ww/wss targets that requires a ct. The reason is that bearer can expire after 180 seconds for specific tokens - so an new bearer must be tageen from some local implemenation.
      ResourcePoolActor<DeDupStoreClient, DDParamSet> uniqueDd=await CommonActors.UniqueActorStore<ResourcePoolActor<DeDupStoreClient, DDParamSet>>.Instance.GetActorAsync(connectString_);
      if(!uniqueDd.IsRunning()) {
        return null;
      }

      Address poolAddress=uniqueDd.GetAddress();
      ResourcePoolActor<DeDupStoreClient, DDParamSet>.GetResourceMessage getMsg=new ResourcePoolActor<DeDupStoreClient, DDParamSet>.GetResourceMessage();
      var getReply=await poolAddress.Call<ResourcePoolActor<DeDupStoreClient, DDParamSet>.GetResourceMessage, ResourcePoolActor<DeDupStoreClient, DDParamSet>.GetResourceReply>(getMsg, 60000);

      if(getReply==null) {
        return null;
      }

      if(getReply.resource!=null) {
        getReply.resource.SetCancellationToken(ct);
      }
      if(getReply.takenFromPool) {
        alog_.LogDebug($"DeDupStoreClient fetched from pool. Pool size: {getReply.numResourcesInPool}.");
      } else {
        alog_.LogInformation("DeDupStoreClient fetched from pool, but created fresh by pool implementation.");
      }
      return getReply.resource;
    }

    /// <summary>
    /// The token is reset first so a borrower's token does not stay on a pooled client; unlike
    /// GetAsync, the result of the store call is not checked.
    /// </summary>
    public async Task PutAsync(DeDupStoreClient dd) {
      ResourcePoolActor<DeDupStoreClient, DDParamSet> uniqueDd=await CommonActors.UniqueActorStore<ResourcePoolActor<DeDupStoreClient, DDParamSet>>.Instance.GetActorAsync(connectString_);
      dd.SetCancellationToken(new CancellationToken());
      // When the pool is stopped the client is disconnected here.
      if(!uniqueDd.IsRunning()) {
        await FreeConnection(dd, "Pool stopped", 0);
        return;
      }

      // This is the reason of the use of TPL - this obviosly needs manual implementation otherwise
      Address poolAddress=uniqueDd.GetAddress();
      await poolAddress.Call<ResourcePoolActor<DeDupStoreClient, DDParamSet>.StoreResourceMessage>(new ResourcePoolActor<DeDupStoreClient, DDParamSet>.StoreResourceMessage() { resource=dd }, 60000);
    }

    /// <summary>
    /// The token delegate comes from the pool's configuration, so every pooled client shares it.
    /// No caller's token is given: each user's own comes with GetAsync.
    /// </summary>
    private async Task<DeDupStoreClient?> ConnectToDeDup(DDParamSet ddParamSet) {
      // Passes default, so connecting on the pool's behalf cannot be cancelled by any one
      // borrower's token.
      DeDupStoreClient? deDupStore=await DeDupStoreClient.CreateAsync(ddParamSet.connectString, ddParamSet.ddTokenFunc, default);
      bool notOk=deDupStore==null;
      if(!notOk) {
        notOk=!(await deDupStore!.IsConnectedAsync());
      }
      if(notOk) {
        alog_.LogError("Failed to connect to DeDup on "+ddParamSet.connectString);
        return null;
      }
      return deDupStore;
    }

    /// <summary>
    /// Returns true only for a non-null client whose proxy reports connected, and logs the server
    /// connection id otherwise.
    /// </summary>
    private async Task<bool> CheckConnection(DeDupStoreClient dd) {
      bool ok =dd!=null;
      if(ok) {
        ok=await dd!.IsConnectedAsync();
      }
      if(!ok) {
        alog_.LogInformation($"CheckConnection: serversConnId: {dd.GetServerConnectionId()} no longer connected.");
      }
      return ok;
    }

    /// <summary>
    /// Logs the reason and the remaining count, then disconnects and disposes; leftInPool is used
    /// only in the log text.
    /// </summary>
    private async Task FreeConnection(DeDupStoreClient dd, string dbgWhy, int leftInPool) {
      if(dd==null) {
        return;
      }
      alog_.LogInformation($"FreeConnection(serversConnId: {dd.GetServerConnectionId()}). {dbgWhy}. Left in pool: {leftInPool}.");
      await dd!.DisConnectAsync();
      await dd.DisposeAsync();
      return;
    }
  }
}
