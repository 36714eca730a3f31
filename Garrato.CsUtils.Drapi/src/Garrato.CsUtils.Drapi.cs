/*
 * Runs one actor per client connection that turns incoming calls into skeleton dispatches and
 * sends the replies back through the network server actor. Run wraps InnerRun, whose loop waits
 * for messages with the configured idle period. In that loop, timeouts trigger idle notifications,
 * Call messages go through HandleCall, callbacks are forwarded, and a ServerDisconnectOrder ends
 * the loop. HandleCall keeps one skeleton per connection, interface, version and instance; it
 * creates the skeleton on the constructor call and drops it after the deconstructor call. A static
 * counter shared by all dispatchers limits how many accept new skeletons.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Diagnostics;

using System.IO.Pipelines;

using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;


using Garrato.CsUtils.Drapi;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Logging;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi.Internal;

using MessageType = Garrato.CsUtils.Drapi.Net.MessageType;

namespace Garrato.CsUtils.Drapi
{
    public class ConnectionDispatcher : ActorBase
    {
        /// <summary>
        /// Interface.DisConnectAsync posts this on the server side to end the dispatcher's loop,
        /// which then passes it on to the network server. Run also sends one, with the error text,
        /// when its loop failed. errMsg stays empty for the plain disconnect.
        /// </summary>
        public class ServerDisconnectOrder : Message
        {
            public string errMsg = "";
        }

        readonly Address netServer_;
        readonly ServerConfig serverConfig_;
        /// <summary>
        /// Skeletons of this connection, keyed by the string HandleCall builds. They are added on a
        /// constructor call, removed after the deconstructor call, and walked for idle
        /// notifications and for the final deconstructors in Run.
        /// </summary>
        readonly Dictionary<string, SkeletonBase> skeletons_ = new Dictionary<string, SkeletonBase>();
        string targetPath_ = "";
        ALog alog_ = new ALog("ConnectionDispatcher");
        /// <summary>
        /// HandleCall clears this to end InnerRun after the current reply has been handled.
        /// </summary>
        bool keepOn_ = true;

        public static async Task<ConnectionDispatcher> Create(Address netServer, ServerConfig serverConfig, string targetPath)
        {
            ConnectionDispatcher disp = new ConnectionDispatcher(netServer, serverConfig, targetPath);
            bool res = await disp.StartAsync();
            if (!res)
                return null;
            return disp;
        }

        ConnectionDispatcher(Address netServer, ServerConfig serverConfig, string targetPath)
            : base( serverConfig.cancellationToken )
        {
            netServer_ = netServer;
            targetPath_ = targetPath;
            serverConfig_ = serverConfig.Clone();
            alog_.InheritRunContext(serverConfig.parentLogger);
        }

        /// <summary>
        /// The reply reuses the call's endpoint. comException selects ComException over
        /// ServerException, and Interface.CheckMessage rethrows these on the client as
        /// DrapiComException or DrapiServerException respectively.
        /// </summary>
        protected void BuildExceptionReply(out ToClientMessage reply, bool comException, 
                                                ToServerMessage call, string message)
        {
            reply = new ToClientMessage(MessageType.Reply);
            reply.endPoint = call.endPoint;
            if (comException)
                reply.messageType = MessageType.ComException;
            else
                reply.messageType = MessageType.ServerException;
            reply.exceptionMsg = message;
        }
        protected void BuildServerExceptionReply(out ToClientMessage reply, 
                                                ToServerMessage call, string message)
        {
            BuildExceptionReply(out reply, false, call, message);
        }
        protected void BuildComExceptionReply(out ToClientMessage reply, 
                                                ToServerMessage call, string message)
        {
            BuildExceptionReply(out reply, true, call, message);
        }

        /// <summary>
        /// Resolves or creates the skeleton for a call, dispatches the call to it and returns the
        /// reply to send; a null reply means nothing is sent. Only DrapiServerException and
        /// DrapiComException become exception replies here. Any other exception escapes through
        /// InnerRun to Run, which ends the loop and sends a ServerDisconnectOrder.
        /// </summary>
        protected async Task<ToClientMessage> HandleCall(ToServerMessage call)
        {
            ToClientMessage reply = null;

            try 
            {
                // create a key based off of [ConnectionId][InterfaceNo][Version][InterfaceInstance]
                var key = call.connectionId.ToString() + "." +
                        call.endPoint.interfaceNo.ToString() + "." +
                            call.endPoint.version.ToString() + "." +
                                call.endPoint.interfaceInstance.ToString();

                if (!skeletons_.ContainsKey(key))
                {
                    // An unknown key with any method other than the constructor gets a
                    // ComException reply and no skeleton is created; the loop keeps running.
                    if (call.endPoint.method != (short) EndPoint.methodOp.ConstructorMethod)
                    {
                        BuildComExceptionReply(out reply, call, "First Call must be a Constructor!!");
                        return reply;
                    }

                    alog_.LogDebug($"Got Constructor Request {call.endPoint.interfaceInstance}");

                    // The static counter includes this dispatcher. With the limit 2999, a
                    // constructor is refused once 3000 dispatchers run. A limit of zero or less
                    // turns the check off.
                    if ((maxNumConnections_ > 0) && (currentNumConnections_ > maxNumConnections_))
                    {
                        BuildServerExceptionReply(out reply, call, "Server too busy. Connection rejected!");
                        return reply;
                    }

                    // Callbacks from CallbackBase.PackAndSend and server-side disconnects from
                    // Interface.DisConnectAsync reach this dispatcher through dispatcherAddress.
                    var implContext = new ServerImplContext() { 
                                constructorParams = null, 
                                dispatcherAddress = this.GetAddress(), 
                                interfaceInstance = call.endPoint.interfaceInstance,
                                cancellationToken = serverConfig_.cancellationToken,
                                parentLogger = serverConfig_.parentLogger
                            };

                    var newSkeleton = await serverConfig_.GetSkeleton( 
                                    call.endPoint.interfaceNo, call.endPoint.version, implContext,
                                    call.connectionId, targetPath_);
                    // A missing skeleton yields a ComException reply naming the module, interface
                    // and version. It also clears keepOn_, so InnerRun stops after sending that
                    // reply.
                    if (newSkeleton == null)
                    {
                        alog_.LogError(
                            $"Failed to lookup Skeleton! TargetPath: {targetPath_}. "+
                            $"InterfaceNo: {call.endPoint.interfaceNo}. IF-Version: {call.endPoint.version}.");
                        string interfaceName = "";
                        InterfaceConfig interfaceConfig = serverConfig_.GetInterfaceConfig(targetPath_, call.endPoint.interfaceNo);
                        if (interfaceConfig != null)
                            interfaceName = interfaceConfig.GetInterfaceName();

                        BuildComExceptionReply(out reply, call, 
                                    $"Unable to find implementation for module: {serverConfig_.GetModuleName( targetPath_ )}. "+
                                    $"Interface: {interfaceName} (interface num: {call.endPoint.interfaceNo}). "+
                                    $"Version: {call.endPoint.version}");
                        keepOn_ = false;
                        return reply;
                    }

                    alog_.LogTrace("Skeleton lookup OK.");

                    // The exception thrown here is caught below and returned to the client as a
                    // ServerException reply.
                    if (!newSkeleton.HaveImplementation())
                    {
                        alog_.LogError("Failed to instantiate Implementation.");
                        throw new DrapiServerException("Failed to instantiate Implementation.");
                    }

                    alog_.LogTrace("Adding Skeleton to cache.");
                    // if we got this far the call was the constructor
                    // so we know the newSkeleton is the right one.
                    skeletons_.Add(key, newSkeleton);
                }

                SkeletonBase skeleton;
                // If this lookup fails, the reply is still null, so nothing is sent, and the
                // cleared keepOn_ ends the loop.
                if (!skeletons_.TryGetValue(key, out skeleton))
                {
                    alog_.LogError("Failed to re-lookup Skeleton!");
                    keepOn_ = false;
                    return reply;
                }

                // A constructor call with parameters carries the client's module name as UTF-8
                // (see Interface.SendConstructorAsync). A mismatch gets a ServerException reply
                // instead of a dispatch.
                if ( (call.endPoint.method == (short) EndPoint.methodOp.ConstructorMethod) && call.HaveParam() )
                {
                    var serverModuleName = serverConfig_.GetModuleName(targetPath_);
                    var requestedModuleName = Encoding.UTF8.GetString( call.Parameters.AsSpan() );
                    if (requestedModuleName != serverModuleName)
                    {
                        BuildServerExceptionReply(out reply, call, $"Exception: Module name {requestedModuleName} not recognized on Server. Wrong EndPoint?");
                        return reply;
                    }
                }


                alog_.LogTrace($"Ready to Dispath... Method: {call.endPoint.method}");
                // guaranteed to be ok if we got to here
                reply = await skeleton.DispatchAsync(call);
                call?.Dispose();

                // After the deconstructor call the skeleton is dropped whatever the reply says, so
                // the next call with that key must be a constructor again.
                alog_.LogTrace($"Got reply Method: {call.endPoint.method}");

                // special, remova skeleton when deconsturctor ok, or returns error...
                if (call.endPoint.method == (short) EndPoint.methodOp.DeconstructorMethod)
                    skeletons_.Remove(key);

                alog_.LogTrace("HandleCall. Done with incoming ToServerMessage (the call).");
                return reply;
            }
            // special-special - DrapiServerException thrown by user's impl and pass up to Client...
            catch (DrapiServerException e)
            {
                // Example: an implementation throws DrapiServerException("Disk full"). The reply
                // then carries "Exception: Disk full", and the client's GetReplyAsync throws
                // "Server Exception(Exception: Disk full)".
                BuildServerExceptionReply(out reply, call, $"Exception: {e.Message}");
            }
            catch (DrapiComException e)
            {
                BuildComExceptionReply(out reply, call, $"Exception: {e.Message}");
            }

            return reply;
        }

        /// <summary>
        /// Wraps InnerRun. After the loop ends, skeletons still cached get their deconstructor
        /// calls, a loop that threw is reported to the network server, and the connection counter
        /// is decremented.
        /// </summary>
        protected override async Task Run()
        {
            bool catchException = false;

            try 
            {
                Interlocked.Increment( ref currentNumConnections_ );
                await InnerRun();
            } 
            catch( Exception e )
            {
                this.exitError_ = $"ConnectionDispatcher Exception: {e.Message}. StackTrace: ({e.StackTrace})";
                alog_.LogError( e, this.exitError_ );
                catchException = true;
            }

            // Skeletons still cached, for example when no deconstructor call arrived, are
            // deconstructed here; an exception skips the remaining ones.
            try {
                // call deconstructors
                foreach( var kv in skeletons_ )
                    await kv.Value.CallDeconstructorAsync();
            }
            catch( Exception e)
            {
                this.exitError_ = $"ConnectionDispatcher Exception in Deconstructor loop: {e.Message}";
                alog_.LogError(e, this.exitError_);
            }

            try {
                // Notify Server if we've entered error...
                if (catchException)
                    netServer_.Send( new ServerDisconnectOrder() 
                                        { errMsg = exitError_ } );
            }
            catch( Exception e)
            {
                this.exitError_ = $"ConnectionDispatcher Exception in Exception: {e.Message}";
                alog_.LogError( e.Message );
            }

            Interlocked.Decrement( ref currentNumConnections_ );
        }

        /// <summary>
        /// The loop runs until a stop message, a cleared keepOn_, a failed send or the actor's own
        /// KeepOn ends it.
        /// </summary>
        protected async Task InnerRun()
        {
            keepOn_ = true;
            byte protocolVersion = BaseMessage.BuildInVersion;

            while (keepOn_ && KeepOn())
            {
                Message msg = await WaitAsync(serverConfig_.idleNotificationPeriod);
                if (msg == null)
                    continue;

                if (msg.IsStop())
                    break;

                if (msg.IsTimeout())
                {
                    // An exception from one skeleton's IdleNotification is logged and skips the
                    // rest of the skeletons for this round only.
                    foreach( var kvp in skeletons_)
                    {
                        try {
                            var skeleton = kvp.Value;
                            await skeleton.IdleNotification();
                        }
                        catch (Exception e)
                        {
                            alog_.LogError("Exception in Idle: {0}.", e.Message);
                            break;
                        }
                    }
                } 
                else if (msg is ToServerMessage ts)
                {
                    if (ts.messageType != MessageType.Call)
                        continue;
                    
                    // The version of the latest call is stamped on its reply and on the callbacks
                    // forwarded after it.
                    protocolVersion = ts.GetProtocolVersion();
                    ToClientMessage reply = await HandleCall(ts);
                    if (reply != null)
                    {
                        if (reply.messageType == MessageType.ServerException)
                        {
                            alog_.LogDebug("Returning packed ServerException to client: {0}.", reply.exceptionMsg);
                        }

                        reply.SetProtocolVersion( protocolVersion );
                        // A failed send ends the loop, and so does a call that HandleCall stopped it for.
                        keepOn_ = await netServer_.SendAsync(reply) && keepOn_;
                    }
                } 
                else if (msg is ToClientMessage tc)
                {
                    // pass on
                    tc.SetProtocolVersion( protocolVersion );
                    // Callbacks posted by CallbackBase.PackAndSend arrive here and are passed on
                    // to the network server; a failed send ends the loop.
                    keepOn_ = await netServer_.SendAsync(tc);
                } 
                else if (msg is ServerDisconnectOrder sd)
                {
                    // A disconnect order is passed on to the network server and ends this loop;
                    // skeletons still cached are then deconstructed in Run.
                    netServer_.Send( sd );
                    keepOn_ = false;
                }
                else if (msg.IsStop()) 
                {   
                    keepOn_ = false;
                }

                msg.IsTimeout();
            }
        }
        /// <summary>
        /// Shared by all dispatchers in the process, and changed only through Interlocked in Run.
        /// </summary>
        static int currentNumConnections_ = 0;
        static int maxNumConnections_ = 2999;
    }
}
