using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Actor.CommonActors;
using Garrato.CsUtils.Logging;

namespace Garrato.CsUtils.Common
{
    /// <summary>
    /// An actor that manages creation and reuse of a specific type of resource. The resource can be anything from a TCP connection to a StringBuilder instance.
    /// </summary>
    public class ResourcePoolActor<RESOURCE, PARAM> : ActorWithKeyStart where RESOURCE : class where PARAM : class
    {
        #region Private and Protected Members

        /// <summary>
        /// Pairs a pooled resource with the UTC time it was stored. The TTL sweep compares against
        /// this time, and because entries are only ever enqueued at the tail, the head is always
        /// the oldest.
        /// </summary>
        private class StoreEntry
        {
            public DateTime storeTime;
            public RESOURCE resource;

            private StoreEntry()
            {
            }

            public static StoreEntry Create(RESOURCE _resource)
            {
                return new StoreEntry
                {
                    resource = _resource,
                    storeTime = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// A GetResourceMessage whose resource is still being created. It stays in the pending map
        /// until its task completes or is older than 120 seconds.
        /// </summary>
        private class PendingResource
        {
            public GetResourceMessage getResourceMessage;
            public Task<RESOURCE> fetchResourceTask; // Make sure it has ConfigureAwait(false)
            public DateTime fetchStartTime = DateTime.UtcNow;
        }


        Queue<StoreEntry> resources_ = new Queue<StoreEntry>();
        ConfigMessage configMessage_;
        ALog alog_ = new ALog("ResourcePoolActor");
        /// <summary>
        /// Keyed by a running counter rather than by the request, so two requests from the same
        /// sender never collide.
        /// </summary>
        Dictionary<long, PendingResource> pendingResourceAllocations_ = new Dictionary<long, PendingResource>();
        long nextPendingId_ = 0;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Constructor. Usage:
        /// Instantiate the ResourcePoolActor for a specific resource and param type.
        /// Call Start() to create the actor-thread.
        /// Send a ConfigMessage to let the pool-actor know how resources are acquired and released and how many resources shall be kept in the pool.
        /// The Actor will now be able to handle requests for resources, e.g. TCP-connections which are expensive to create and destroy.
        /// The Actor will pre-allocate them. The Actor must be stopped when the Application is shutting down by sending StopMessage. ResourcePool will release all resources.
        /// </summary>
        public ResourcePoolActor()
            : base(100)
        {
        }

        /// <summary>
        /// The StartAsync method uses actorKey to prefix the ALOG-logger - to make it more identifiable when running multiple instances in the same Process.
        /// </summary>
        public override async Task<bool> StartAsync(string actorKey, CancellationToken ct = default(CancellationToken))
        {
            alog_ = new ALog($"ResourcePoolActor {actorKey}");
            cancellationToken_ = ct;
            return await base.StartAsync(reportDeadTo: null); // null means that the base implementation will create a address. It is returned by StartAsync
        }

        /// <summary>
        /// Restarts InnerRun after any exception, waiting 300 ms first so a failure that repeats
        /// does not spin. After every pass the pooled resources are freed and every pending
        /// request is answered with null.
        /// </summary>
        protected override async Task Run()
        {
            alog_.LogInformation("Started");
            do
            {
                try
                {
                    await InnerRun();
                }
                catch (Exception e)
                {
                    alog_.LogError("Exception: " + e.Message);
                    await Task.Delay(300);
                }

                await CleanUp();
            }
            while (KeepOn());
        }

        /// <summary>
        /// Single-threaded message loop. All pool state is touched only here, so no locking is
        /// needed. Leaving the loop frees every pooled resource and answers every pending request
        /// with null.
        /// </summary>
        protected async Task InnerRun()
        {
            alog_.LogDebug("InnerRun");

            // Clear everything before starting - so that InnerRun can be called multiple time without risk of problems due to state from last attempt.
            resources_.Clear();
            pendingResourceAllocations_.Clear();
            do
            {
                var timeout = 10000; // Default 10 seconds - which should be forever
                // Pending creations are only polled when a message or timeout wakes the loop. 300
                // ms bounds how late a finished creation is delivered to its caller.
                if (pendingResourceAllocations_.Count > 0) { timeout = 300; } // But if there are pending connections, then it must exit often - in order to handle replies on connections

                // Wait for message
                Message msg = (await WaitAsync(timeout));
                var msgReceivedTime = DateTime.UtcNow;

                #region Replay finished pending allocations

                // Stop or cancellation leaves before pending replies are delivered. The cleanup
                // after the loop then answers those callers with null.
                if (msg.IsStop() || cancellationToken_.IsCancellationRequested)
                {
                    break;
                }

                if (pendingResourceAllocations_.Count > 0)
                {
                    // Check all pending state-machines for completion
                    var pendingToRemove = new List<long>();
                    foreach (var spm in pendingResourceAllocations_)
                    {
                        var pendingConnectionRequest = spm.Value;
                        var pendingConnectionId = spm.Key;
                        // The task is already complete, so reading it does not block the loop. A
                        // faulted or cancelled task gives the caller null.
                        if (pendingConnectionRequest.fetchResourceTask.IsCompleted)
                        {
                            var replyTo = pendingConnectionRequest.getResourceMessage.ReplyTo;
                            if (pendingConnectionRequest.fetchResourceTask.IsCompletedSuccessfully == false)
                                alog_.LogError($"Resource allocation failed: {pendingConnectionRequest.fetchResourceTask.Exception?.GetBaseException().Message}");
                            var replyMsg = new GetResourceReply
                            {
                                resource = pendingConnectionRequest.fetchResourceTask.IsCompletedSuccessfully ? pendingConnectionRequest.fetchResourceTask.Result : null,
                                numResourcesInPool = resources_.Count
                            };
                            replyTo.Send(replyMsg);
                            pendingToRemove.Add(pendingConnectionId);
                            alog_.LogDebug($"Pending resource allocation completed. Resource returned to caller.");
                        }
                        else if ((msgReceivedTime - pendingConnectionRequest.fetchStartTime).TotalSeconds > 120)
                        {
                            alog_.LogError($"Pending resource allocation takes too long. Give up and return null-resource to caller.");
                            var replyTo = pendingConnectionRequest.getResourceMessage.ReplyTo;
                            replyTo.Send(new GetResourceReply
                            {
                                resource = null,
                                numResourcesInPool = resources_.Count
                            });
                            pendingToRemove.Add(pendingConnectionId);
                        }
                    }

                    // Remove state-machines that are ready
                    for (var i = 0; i < pendingToRemove.Count; ++i)
                    {
                        pendingResourceAllocations_.Remove(pendingToRemove[i]);
                        alog_.LogTrace($"Pending resource allocation removed from list-of-pending. Left: {pendingResourceAllocations_.Count}");
                    }
                }
                #endregion

                #region Do stuff with timeout
                // Do TTL-cleanup
                if (msg.IsTimeout())
                {
                    // A ttlInSeconds of zero or less, or a missing config, turns the sweep off.
                    // The sweep stops at the first entry that is still young, since every later
                    // entry is younger. For example, with ttl 60, entries stored 90 s and 30 s
                    // ago: only the first is freed.
                    while (configMessage_?.ttlInSeconds > 0 && resources_.Count > 0)
                    {
                        var e = resources_.Peek();
                        var storeTimeSpan = DateTime.UtcNow - e.storeTime;
                        if (storeTimeSpan.TotalSeconds > configMessage_.ttlInSeconds)
                        {
                            resources_.Dequeue();
                            await DoFreeResource(e.resource, "TimeToLive exhausted", resources_.Count);
                            continue;  // check next entry in queue if any
                        }
                        break; // Break out of loop - if currently checked resource has not timed out
                    }
                    // A timeout carries no message, so the handling below is skipped.
                    continue; // Do rest with 300 ms timeout
                }
                #endregion

                #region Handle message
                if (msg is ConfigMessage cfgm)
                {
                    configMessage_ = cfgm;
                    // Default callbacks are filled in so that later code can call them without
                    // null checks: every resource passes the check, and freeing does nothing.
                    if (configMessage_.CheckResource == null)
                    {
                        configMessage_.CheckResource = (r) => { return Task.FromResult(true); };
                    }
                    if (configMessage_.FreeResource == null)
                    {
                        configMessage_.FreeResource = (r, s, h) => Task.CompletedTask;
                    }
                    // Replaces the token given to StartAsync, unless the config carries none.
                    if (cfgm.ctForPool.CanBeCanceled)
                        cancellationToken_ = cfgm.ctForPool;
                    continue; // Go back to wait for next message
                }
                else if (msg is GetResourceMessage grm && grm.ReplyTo != null)
                {
                    // Requests arriving before any ConfigMessage get an immediate null reply. A
                    // request without ReplyTo falls through to the final else and is ignored.
                    if (configMessage_ == null)
                    {
                        // No GetNewResource has been set - just return Null.
                        grm.ReplyTo.Send(new GetResourceReply
                        {
                            resource = null,
                            numResourcesInPool = resources_.Count
                        });
                        continue; // Go back to wait for next message
                    }

                    // Find a connection which is not dead
                    var connectionTakenFromPool = false;
                    StoreEntry entry;
                    // Entries are taken oldest first. Each one that fails the check is freed, so a
                    // single request can drain the whole pool before a new resource is created.
                    while (connectionTakenFromPool == false && resources_.TryDequeue(out entry))
                    {
                        var ok = await DoCheckResource(entry.resource);
                        if (ok)
                        {
                            grm.ReplyTo.Send(new GetResourceReply
                            {
                                resource = entry.resource,
                                numResourcesInPool = resources_.Count,
                                takenFromPool = true
                            });
                            connectionTakenFromPool = true;
                            alog_.LogDebug("Resource found in pool and returned to caller.");
                        }
                        else
                        {
                            alog_.LogWarning("Resource found in pool, but not accepted. Free it and keep-on looking.");
                            await DoFreeResource(entry.resource, "Failed when extracted from queue", resources_.Count);
                        }
                    }
                    if (connectionTakenFromPool == false)
                    {
                        if (configMessage_.GetNewResource == null)
                        {
                            // No GetNewResource has been set - just return Null.
                            grm.ReplyTo.Send(new GetResourceReply
                            {
                                resource = null,
                                numResourcesInPool = resources_.Count
                            });
                        }
                        else
                        {
                            // Creation starts here but is not awaited, so the loop keeps serving
                            // other messages. The reply is sent later by the pending sweep.
                            pendingResourceAllocations_[nextPendingId_++] = new PendingResource
                            {
                                fetchResourceTask = configMessage_.GetNewResource(configMessage_.getNewResourceParam),
                                getResourceMessage = grm
                            };
                            alog_.LogDebug($"Resource NOT found in pool! Resource allocation task (connection) added to pending tasks ({pendingResourceAllocations_.Count}).");
                        }
                    }
                    continue; // Go back to wait for next message
                }
                else if (msg is StoreResourceMessage srm)
                {
                    // Before any ConfigMessage, returned resources are dropped without being
                    // freed, because no FreeResource callback exists yet.
                    if (configMessage_ == null)
                    {
                        continue; // Go back to wait for next message
                    }

                    // Check resource
                    var ok = await DoCheckResource(srm.resource);
                    // A resource that fails the check is freed rather than stored, so the pool
                    // never holds a resource known to be bad.
                    if (ok == false)
                    { // Not ok! Free it and wait for next message
                        await DoFreeResource(srm.resource, "Failed when checked before store in queue", resources_.Count);
                        continue; // Go back to wait for next message
                    }                    

                    var se = StoreEntry.Create(srm.resource);

                    // Check if there are room
                    if (resources_.Count < configMessage_.maxNumResources)
                    {
                        alog_.LogDebug($"Resource stored in pool. Pool size: {resources_.Count}.");
                        resources_.Enqueue(se);
                        continue; // Go back to wait for next message
                    }
                    else
                    {
                        // Remove (or rather find max n resources in pool) - discard old ones.
                        StoreEntry entryToRemove; 
                        // Evicts down to below maxNumResources, so a limit lowered at runtime
                        // shrinks the pool.
                        while (resources_.Count >= configMessage_.maxNumResources && resources_.TryDequeue(out entryToRemove))
                        {
                            // Release it
                            await DoFreeResource(entryToRemove.resource, "Queue full. Dequeue oldest", resources_.Count);
                        }
                        alog_.LogDebug($"Resource stored in pool after removing oldest Resource. Pool size: {resources_.Count}.");
                        resources_.Enqueue(se); // Store new queue
                    }
                }
                else
                {
                    continue; // Go back to wait for next message
                }

                #endregion

            } while (KeepOn());

            await CleanUp();
            alog_.LogInformation("InnerRun End. Cancellation: ", cancellationToken_.IsCancellationRequested);
        }

        /// <summary>
        /// Frees every pooled resource and answers every pending request with null.
        /// </summary>
        private async Task CleanUp()
        {
            while (resources_.Count > 0)
            {
                StoreEntry entryToRemove;
                if (resources_.TryDequeue(out entryToRemove))
                {
                    // Release it
                    await DoFreeResource(entryToRemove.resource, "Cleanup before ResourcePool is stopped", resources_.Count);
                }
            }

            // Entries still in the map never received a reply, so each caller is answered with
            // null instead of waiting forever.
            foreach (var spm in pendingResourceAllocations_)
            {
                var pendingConnectionRequest = spm.Value;
                if (pendingConnectionRequest.getResourceMessage != null)
                {
                    var replyTo = pendingConnectionRequest.getResourceMessage.ReplyTo;
                    replyTo.Send(new GetResourceReply
                    {
                        resource = null,
                        numResourcesInPool = resources_.Count
                    });
                }
            }
            pendingResourceAllocations_.Clear();
        }

        /// <summary>
        /// An exception thrown by the check counts as a failed check, so the resource is freed
        /// instead of being handed out.
        /// </summary>
        private async Task<bool> DoCheckResource(RESOURCE resource)
        {
            if (configMessage_.CheckResource == null)
            { // If no CheckResource-method - then just return OK.
                return true;
            }
            try
            {
                var ok = await configMessage_.CheckResource(resource);
                return ok;
            }
            catch (Exception e)
            {
                alog_.LogError("Exception in CheckResource: {0}.", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so a failing FreeResource never stops the loop.
        /// resourceCount is the pool size after the resource was removed.
        /// </summary>
        private async Task DoFreeResource(RESOURCE resource, String reason,int resourceCount)
        {
            if (configMessage_.FreeResource == null)
            { // If no Release-method - just release - may cause leaked resources when app stops.
                return;
            }
            try
            {
                await configMessage_.FreeResource(resource, reason, resourceCount);
            }
            catch (Exception e)
            {
                alog_.LogError("Exception in FreeResource({0}): {1}.", reason, e.Message);
            }
        }
        #endregion

        #region Public Messages to ResourcePool

        /// <summary>
        /// Request a resource - the recipient must send a GetResourceReply in response to this message - to the ReplyTo address
        /// </summary>
        public class GetResourceMessage : Message
        {
        }

        /// <summary>
        /// Reply to a GetResourceMessage, holding the resource.
        /// </summary>
        public class GetResourceReply : Message
        {
            /// <summary>
            /// Null of resource could not be created (reset by remote, dns failed, out of memory etc). This error is transient and the client may retry - they cannot
            /// distinguish between failure to fetch or connect and a shut-down.
            /// </summary>
            public RESOURCE resource;
            /// <summary>
            /// Captured when the reply is built. For a resource taken from the pool this count
            /// excludes the resource being returned.
            /// </summary>
            public int numResourcesInPool; // Number of resources left in the pool.
            public bool takenFromPool; 
        }

        /// <summary>
        /// This message must be sent to ResourcePool when the user is done with the resource. User cannot use resource after this message has been sent.
        /// Upon receiving this message - it may be forwarded to another user of this resource
        /// </summary>
        public class StoreResourceMessage : Message
        {
            public RESOURCE resource;
        }

        /// <summary>
        /// Use this message to change the configuration of the ResourcePool at runtime. ResourcePools work without this message.Config message has no reply, but can be sent multiple times.
        /// Must y set maxNumResources (default = 0) and GetNewResource. If not set, resource pool will not work - it will just return null references.
        /// Parameters to be dynamically changed: maxNumResources, CheckResource, FreeResource and ConfigMessage (if values are wrong). TimeToLive cannot be changed.
        /// </summary>
        public class ConfigMessage : Message
        {
            /// <summary>
            /// How many (max) resources should be kept (apart from the resources used by the application). The ResourcePool will never allocate more than these, except for some spurious resources that are allocated in connection with getting/fetching of new resources.
            /// </summary>
            public int maxNumResources;       // How many Resources should be kept alive (apart from the resources used by the application)
            /// <summary>
            ///  Set this to a function that takes a PARAM and returns a RESOURCE.
            /// </summary>
            public Func<PARAM, Task<RESOURCE>> GetNewResource;
            /// <summary>
            ///  Set this to a function that takes a RESOURCE and checks it. Leave empty if no check is needed.
            ///  TRUE if resource is still OK
            ///  FALSE if resource is not OK - it will not be used again, but instead FreeResource will be called
            /// </summary>
            public Func< RESOURCE, Task<bool> > CheckResource;
            /// <summary>
            /// A function that takes a resource and releases it. May do nothing for some resources and complex tasks for others. 
            /// Leave empty if nothing needs to be done.
            /// </summary>
            public Func< RESOURCE, String, int, Task > FreeResource;
            /// <summary>
            /// Used by GetNewResource - to create a new resource - for instance the address to connect to.
            /// </summary>
            public PARAM getNewResourceParam;
            /// <summary>
            /// How long (in number of seconds) the resources may be kept in the pool. Older ones are destroyed (calling the FreeResource)
            /// Default = -1 = no limit.
            /// This parameter cannot be changed - keep it permanently through the application lifetime.
            /// </summary>
            public int ttlInSeconds = -1;
            /// <summary>
            /// Becomes the token checked on every iteration of the loop, replacing the one passed
            /// to StartAsync.
            /// </summary>
            public CancellationToken ctForPool;
        }
        #endregion
    }
}
