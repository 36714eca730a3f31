/*
 * Connection is an actor that sits between one NetClient and any number of client-side interface
 * instances registered on it. Connect creates it and hands over a net client through AssignNet,
 * which stops any earlier net client, starts the new one with this actor's address as its reply
 * target and then starts the message loop. InnerRun handles the actor's messages one at a time. It
 * forwards invocations to the net client's address, routes replies and callbacks to instances by
 * their instance id, and registers new instances under ids from a process-wide counter. A
 * NetworkError, or an exception escaping the loop, is reported to every registered instance. When
 * the loop ends, the instance table is cleared and the net client reference is dropped, so
 * IsConnected turns false.
 */
namespace Garrato.CsUtils.Drapi
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Drapi.Net;
    using Garrato.CsUtils.Actor;
    using Garrato.CsUtils.Common;
    using Garrato.CsUtils.Logging;
    using Net;

    public class Connection : ActorBase
    {
        /// <summary>
        /// start/stop/assignnet only from MessageIntf interface
        /// and only from one thread at a time.
        /// </summary>
        public Connection(CancellationToken ct = default) : base(ct)
        {
        }


        /// <summary>
        /// Returns null whenever AssignNet reports false, for example when netActor is null, the
        /// stop message to an earlier net client cannot be sent, or the net client fails to start.
        /// </summary>
        public static async Task<Connection> Connect(NetClient netActor, string connectTo, CancellationToken ct = default)
        {
            var retVal = new Connection(ct);
            if (!await retVal.AssignNet(netActor, connectTo))
            {
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Same as the overload above, with a fresh T built through its parameterless constructor.
        /// </summary>
        public static async Task<Connection> Connect<T>(string connectTo, CancellationToken ct = default) where T : NetClient, new()
        {
            var retVal = new Connection(ct);
            if (!await retVal.AssignNet<T>(connectTo))
            {
                return null;
            }
            return retVal;
        }

        /// <summary>
        /// Tells if we have a NetClient running and the av NetClient is connected as well.
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            // InnerRun sets netActor_ to null when the loop ends, so this turns false after a stop
            // or a network error, even if the net client object itself is still alive.
            return netActor_ != null && netActor_.IsRunning();
        }

        public async Task DisConnectAsync()
        {
            // Stopping ends InnerRun, whose cleanup also stops the net client unless the loop
            // ended because of a network error.
            await StopAsync();
        }


        async Task<bool> AssignNet(NetClient netActor, string connectTo)
        {
            alog_.LogDebug("AssignNet to " + connectTo);

            // Stored first because StartAsync reads connectTo_ when it has to start the net client
            // itself.
            connectTo_ = connectTo;
            // A failed stop send aborts here with netAddress_ and netActor_ still set, so the old
            // net client stays assigned.
            if (netAddress_ != null)
            {
                // send stop because Connection is (only?) 
                // user to the contained 'netActor'
                if(!netAddress_.Send(Message.StopMessage(nameof(Connection))))
                {
                    return false;
                }
                netAddress_ = null;
            }
            if (netActor_ != null)
            {
                await netActor_.StopAsync();
            }
            netActor_ = netActor; // netActor_ is now owned by us (Connection) and is thus our responsibility
            if (netActor_ == null)
            {
                return false;
            }
            // GetAddress() is passed so that the net client sends its ToClientMessage and
            // NetworkError messages back to this actor.
            if (!await netActor_.StartAsync(GetAddress(), connectTo_))
            {
                return false;
            }
            // Cached so that HandleToServerMessage can forward invocations without going through
            // netActor_.
            netAddress_ = netActor_.GetAddress();
            // The net client is already running here, so StartAsync skips its own start of it and
            // only starts the message loop; reportDeadTo is set to null.
            var retVal = await StartAsync(null);
            alog_.LogTrace("AssignNet to " + connectTo + " DONE");
            return retVal;
        }

        async Task<bool> AssignNet<T>(string connectTo) where T : NetClient, new()
        {
            return await AssignNet(new T(), connectTo);
        }

        public string TargetAddress()
        {
            return connectTo_;
        }

        public override async Task<bool> StartAsync(Address reportDeadTo = null)
        {
            // Stored even when the method returns false below.
            reportDeadTo_ = reportDeadTo;
            if (netActor_ == null)
            {
                return false; // Not assigned yet
            }
            if (IsRunning())
            {
                await StopAsync();
            }
            // Runs before GetAddress() is handed to the net client below.
            AssureAddressIsSet();
            try
            {
                if (!netActor_.IsRunning())
                {
                    if (!await netActor_.StartAsync(GetAddress(), connectTo_))
                    {
                        // Kept for GetLastError; it holds both the connection description and the
                        // net client's own error text.
                        lastErr_ = "Drapi.Connection Failed for: " + netActor_.GetConnection() + ". (" + netActor_.GetLastError() + ")";
                        return false;
                    }
                }
                return await base.StartAsync(null);
            }
            catch (Exception e)
            {
                // Any exception during start turns into a false result, with its message available
                // through GetLastError.
                lastErr_ = e.Message;
                return false;
            }
        }

        public string GetLastError()
        {
            return lastErr_;
        }


        protected override async Task Run()
        {
            try
            {
                // Exceptions thrown by the handlers, such as DrapiComException from
                // HandleToServerMessage, end the loop here. In that case the cleanup at the end of
                // InnerRun is skipped.
                await InnerRun();
            }
            catch (Exception e)
            {
                // For caller to receive any sort of 'peer closed', we must report that to all instances
                foreach(var v in instanceInfo_)
                {
                    // Each instance gets a new NetworkError carrying the exception text, both on
                    // its channel and through its optional callback.
                    var peerClosed = new NetworkError() { errMsg = e.Message };
                    v.Value.chFromNet.Send(peerClosed);
                    v.Value.networkErrorCallback?.Invoke(peerClosed.errMsg);
                }
            }
        }

        protected async Task InnerRun()
        {
            // Set by a NetworkError. It ends the loop after that message and keeps the cleanup
            // from calling StopAsync on the net client.
            bool gotNetworkError = false;
            while (KeepOn())
            {
                // A null result is skipped and the loop checks KeepOn again.
                Message msg = await WaitAsync();
                if (msg != null)
                {
                    if (msg.IsStop())
                    {
                        break;
                    }

                    switch (msg)
                    {
                        case ToClientMessage toClientMessage:
                            HandleToClientMessage(toClientMessage);
                            break;

                        case ToServerMessage toServerMessage:
                            HandleToServerMessage(toServerMessage);
                            break;

                        case Internal.InstanceRequest instanceReq:
                            // Ids come from a static counter that starts at 1, so 0 never names a
                            // registered instance and serves as the broadcast id in
                            // HandleToClientMessage. For example, the first request in the process
                            // gets 1 and the next gets 2, even when the two requests reach
                            // different connections.
                            var instanceResponse = new Internal.InstanceResponse() { interfaceInstance = GetNextInstanceId() };
                            var instanceInfo = new InstanceInfo() { chFromNet = instanceReq.chFromNet, dispatchCallback = instanceReq.dispatchCallback, networkErrorCallback = instanceReq.networkErrorCallback };
                            instanceInfo_.AddOrUpdate(instanceResponse.interfaceInstance, instanceInfo, (key, oldValue) => { return instanceInfo; });
                            // The reply goes to the requester's own channel, the same channel that
                            // later receives answers addressed to this id.
                            instanceReq.chFromNet.Send(instanceResponse);
                            break;

                        case NetworkError networkError:
                            alog_.LogWarning("NetworkError (or closedown) message: " + networkError.errMsg + ".");
                            gotNetworkError = true;
                            // For caller to receive any sort of 'peer closed', we must report that to all instances
                            foreach (var info in instanceInfo_)
                            {
                                info.Value.chFromNet.Send(networkError);
                                info.Value.networkErrorCallback?.Invoke(networkError.errMsg);
                            }
                            break;
                    }
                    if (gotNetworkError)
                    {
                        break;
                    }
                }
            }
            alog_.LogDebug("Drapi.Connection.InnerRun: Stopping");
            // Cleanup
            instanceInfo_.Clear();
            // After a network error the net client is not stopped; only the reference is dropped
            // below.
            if(netActor_ != null && netActor_.IsRunning() && !gotNetworkError) 
            {
                // Respect the netactor
                await netActor_.StopAsync();
            }
            // Banish our netactor
            netActor_ = null;
        }

        /// <summary>
        /// Send forward towards Netstuff
        /// </summary>
        /// <param name="toServerMessage"></param>
        protected void HandleToServerMessage(ToServerMessage toServerMessage)
        {
            // A null message throws here, while HandleToClientMessage ignores null. The exception
            // leaves InnerRun and Run reports it to all instances as a NetworkError.
            if (toServerMessage == null)
            {
                throw new DrapiComException("Internal error: toServerMessage == null.");
            }

            // Only invocations may travel towards the server. Any other type throws and, through
            // Run, ends the loop.
            if (toServerMessage.messageType == MessageType.Invocation)
            {
                // Send to the actor who takes care of adlib and sends it away.
                if (!netAddress_.Send(toServerMessage))
                {
                    throw new DrapiComException("Failed to forward Drapi Message (ToServerMessage) towards Network.");
                }
                lastEndPointOut_ = toServerMessage.endPoint;
                alog_.LogTrace("HandleToServerMessage ToServerMessage forwarded to network");
            }
            else
            {
                throw new DrapiComException("Internal error: Bad Message Type (" + toServerMessage.messageType.ToString() + ").");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="toClientMessage"></param>
        protected void HandleToClientMessage(ToClientMessage toClientMessage)
        {
            if (toClientMessage == null)
            {
                return;
            }

            try
            {
                // Callbacks go to the instance's dispatchCallback. Everything else, including
                // ServerException answers, goes to its chFromNet channel.
                if (toClientMessage.messageType == MessageType.Callback) // Callback
                {
                    // Id 0 is the broadcast id. The callback runs synchronously on the loop thread
                    // for the first entry the dictionary enumerates, whose order
                    // ConcurrentDictionary does not define.
                    if (toClientMessage.endPoint.interfaceInstance == 0)
                    {
                        foreach (var outer in instanceInfo_)
                        {
                            outer.Value.dispatchCallback?.Invoke(toClientMessage);
                            return; // Only one - violates multicalbacks....
                        }
                        return;
                    }
                    // Unknown ids are dropped without logging.
                    if (!instanceInfo_.TryGetValue(toClientMessage.endPoint.interfaceInstance, out var tmpInfo))
                    {
                        return; // This means that the addressee is not yet alive (while InstanceRequest not yet processed)
                    }
                    // Targeted callbacks run on the thread pool so a slow callback does not hold
                    // up the loop. Their exceptions are not caught by the catch below.
                    Task.Run(() =>
                    {
                        tmpInfo.dispatchCallback?.Invoke(toClientMessage);
                    });
                }
                else // Answer to invocation
                {
                    // An answer with id 0 is sent to every registered instance's channel.
                    if (toClientMessage.endPoint.interfaceInstance == 0)
                    {
                        foreach (var outer in instanceInfo_)
                        {
                            outer.Value.chFromNet.Send(toClientMessage);
                        }
                        return;
                    }
                    if (!instanceInfo_.TryGetValue(toClientMessage.endPoint.interfaceInstance, out var tmpInfo))
                    {
                        return; // This means that the addressee is not yet alive (while InstanceRequest not yet processed)
                    }
                    // A server exception is only logged here and then forwarded like any other
                    // answer.
                    if (toClientMessage.messageType == MessageType.ServerException)
                    {
                        alog_.LogWarning("ServerException from remote site: {0}", toClientMessage.exceptionMsg);
                    }
                    alog_.LogTrace("Forward toClientMessage to interface {0}. Param Length: {1}", toClientMessage.endPoint.interfaceInstance, toClientMessage.Parameters?.Count ?? 0);
                    tmpInfo.chFromNet.Send(toClientMessage);
                }
            }
            catch (Exception e)
            {
                // Routing errors are only logged, and the loop goes on with the next message.
                alog_.LogError(e, "Connection.HandleToClientMessage Exception: " + e.Message);
            }
        }

        private long GetNextInstanceId()
        {
            // The counter is static and shared by every Connection, whose loops may run on
            // different threads, so the increment and read happen under one lock.
            lock (nextInstanceIdMutex_)
            {
                ++nextInstanceId_;
                return nextInstanceId_;
            }
        }

        private static long nextInstanceId_ = 0;
        private static readonly object nextInstanceIdMutex_ = new object();

        private NetClient netActor_ = null;
        private string lastErr_ = "";
        private Drapi.Net.EndPoint lastEndPointOut_ = null;
        private string connectTo_ = "";

        /// <summary>
        /// One entry per registered instance: the channel for answers and error notices, plus two
        /// optional callbacks.
        /// </summary>
        struct InstanceInfo
        {
            public Address chFromNet;
            public Action<ToClientMessage> dispatchCallback;
            public Action<string> networkErrorCallback;
        }

        Address netAddress_ = null;
        /// <summary>
        /// Keyed by instance id. It is filled by InstanceRequest handling and emptied when InnerRun
        /// ends.
        /// </summary>
        private ConcurrentDictionary<long, InstanceInfo> instanceInfo_ = new ConcurrentDictionary<long, InstanceInfo>();

        ALog alog_ = new ALog("Drapi.Connection");
    }
}
