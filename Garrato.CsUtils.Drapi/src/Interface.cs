/*
 * Client-side base for Drapi interface proxies, which can also be constructed on the server side
 * from a ServerImplContext. On the client, GetConnection<T> connects a NetClient.
 * SetConnectionAsync then takes the connection actor's address, registers messageReceiver_ to
 * learn the instance number, and sends the constructor call with the module name. Subclasses send
 * calls with CallMethod and await each answer with GetReplyAsync or GetReplySync, which turn
 * exception replies, network errors, timeouts and stops into DrapiServerException or
 * DrapiComException. Any such failure clears connectionAddress_ and disconnects, so a later
 * CheckConnection throws.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Garrato.CsUtils.Actor;

using System.Runtime.CompilerServices;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Drapi.Internal;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Logging;

namespace Garrato.CsUtils.Drapi
{
    class MessageHeader
    {
        public  short   Version {get; set;}
        public  Net.MessageType MessageType {get; set;}
        public  SerializerRawV1.Flags Flags {get; set;}
        public  short   InterfaceNo {get; set;}
        public  short   Method {get; set;}
        public  int     InterfaceInstance {get; set;}
        public  short   ServersConnectionId {get; set;}
    }

    /// <summary>
    /// ConnectionDispatcher.HandleCall builds one of these for each new skeleton. dispatcherAddress
    /// is the dispatcher actor that callbacks and server-side disconnects are sent to.
    /// </summary>
    public class ServerImplContext
    {
        public byte[] constructorParams;
        public long interfaceInstance;
        public Address dispatcherAddress;
        public CancellationToken cancellationToken;
        public ALog parentLogger;
    }

    /// <summary>
    /// Abstract class every implemenetation of the Drapi-Interface shall inherti from.
    /// </summary>
    public abstract class Interface : IDisposable, IAsyncDisposable
    {
        protected byte [] constructorParameters_ = null;

        // the actual network connection to the service/process we shall communicate towards...
        protected Connection internalConnection_ = null;

        // when we get (remote) callbacks - these callbacks will come in via this function...
        protected Action<ToClientMessage> dispatchCallback_ = null;
        protected Action<string> networkErrorCallback_ = null;

        // the remote connection dispatched messages to...
        protected long serversConnectionId_;

        public CurrentCallInfo currentCallInfo_ = new CurrentCallInfo();
        protected CancellationToken cancellationToken_;

        protected ServerImplContext serverImplContext_ = null;
        Address connectionAddress_ = null;

        /// <summary>
        /// Creates a new NetClient object of type T and connects it to the supplied netAddr.
        /// </summary>
        public static async Task<Connection> GetConnection<T>(string netAddr, CancellationToken ct = new CancellationToken(),
                byte[] constructorParams = null) where T : NetClient, new()
        {
            Connection conn = null;

            NetClient nc = new T();
            // Whether the returned connection is usable is checked later, by PrepareInterface
            // through IsConnected.
            conn = await Connection.Connect(nc, netAddr, ct);

            return conn;
        }

        /// <summary>
        /// Replies and the registration acknowledgement are awaited here; SendRegisterRequest hands
        /// this address to the connection actor.
        /// </summary>
        protected Address messageReceiver_ = new Address(20);

        protected short version_ = -1;
        protected short interfaceNo_ = -1;
        protected string interfaceName_ = "";
        /// <summary>
        /// Stays -1 until RegisterInstanceAsync stores the number from the InstanceResponse, or
        /// until the server-side constructor copies it from the context. GetEndPoint puts it into
        /// every call.
        /// </summary>
        protected long interfaceInstance_ = -1;
        protected string moduleName_ = "";
        protected string interfaceHash_ = "";
        protected string lastError_ = "";
        string targetAddress_ = "";

        /// <summary>
        /// Reply wait in milliseconds, 150000 (150 s) by default; SendConstructorAsync uses 119000
        /// for the constructor reply.
        /// </summary>
        int replyTimeout_ = 150000;
        ALog alog_ = new ALog("Drapi.Interface");

        public Interface(string moduleName, string interfaceName, 
                    short interfaceNo, short version, 
                    long interfaceInstance, CancellationToken ct = new CancellationToken())
        {
            moduleName_ = moduleName;
            interfaceName_ = interfaceName;
            interfaceNo_ = interfaceNo;
            version_ = version;
            cancellationToken_ = ct;
            interfaceInstance_ = interfaceInstance;

            // Cancelling the token disconnects without calling the remote deconstructor.
            cancellationToken_.Register( async () => await DisConnectAsync(false) );
        }

        /// <summary>
        /// Server-side constructor. Unlike the client constructor, it registers no cancellation
        /// callback.
        /// </summary>
        public Interface(short version, ServerImplContext serverImplContext)
        {
            serverImplContext_ = serverImplContext;
            if (serverImplContext_ != null)
                interfaceInstance_ = serverImplContext_.interfaceInstance;

            version_ = version;
            // A null context leaves the default token.
            cancellationToken_ = serverImplContext?.cancellationToken ?? default;
        }

        public bool IsConnected()
        {
            // On the client, the connection actor must also be running and connected; without a
            // connection object, only the address counts.
            if (internalConnection_ != null)
                return internalConnection_.IsRunning() && internalConnection_.IsConnected() && connectionAddress_ != null;
            else
                return connectionAddress_ != null;
        }

        public void SetReplyTimeout( int milliSec )
        {
            replyTimeout_ = milliSec;
            // Any negative value becomes -1; for example, SetReplyTimeout(-500) stores -1.
            if (replyTimeout_ < 0)
                replyTimeout_ = -1;

            return;
        }

        public int GetReplyTimeout()
        {
            return replyTimeout_;
        }

        public void SetCancellationToken(CancellationToken ct)
        {
            cancellationToken_ = ct;
        }

        /// <summary>
        /// On the server side, only a ServerDisconnectOrder goes to the dispatcher, whose loop then
        /// ends and deconstructs its skeletons. On the client, the deconstructor call is sent first
        /// when requested, and then the connection is closed.
        /// </summary>
        public virtual async Task DisConnectAsync(bool callRemoteDeconstructor = true)
        {
            // server-side
            try
            {
                // Reset first, so GetServerConnectionId reports -1 after a disconnect.
                serversConnectionId_ = -1;
                if (serverImplContext_ != null && serverImplContext_.dispatcherAddress != null)
                {
                    serverImplContext_.dispatcherAddress.Send(new ConnectionDispatcher.ServerDisconnectOrder());
                    return;
                } 
                else if (callRemoteDeconstructor) { // else - if Client-side:
                    // Call ignores a failed send of the deconstructor call, and any exception here
                    // is swallowed below.
                    Call((short) EndPoint.methodOp.DeconstructorMethod, (DisposableArraySegment<byte>)null, true);  
                }
            }
            catch {} // ok - may not have been connected to begind with...

            if (internalConnection_ != null)
            {
                // Gives the deconstructor call 300 ms before the connection actor is shut down.
                if (callRemoteDeconstructor)
                    await Task.Delay(300);
                
                await internalConnection_.DisConnectAsync();
            }
            // A later call then fails at once in CheckConnection.
            connectionAddress_ = null;
        }

        // legacy
        public virtual void DisConnect(bool dispose = true)
        {
            // Blocks the caller until the asynchronous disconnect completes; dispose calls the
            // remote deconstructor.
            DisConnectAsync(dispose).GetAwaiter().GetResult();
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only client-side instances disconnect here, without the remote deconstructor; the
        /// connection address is disposed afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // flush connection
                if (serverImplContext_ == null || serverImplContext_.dispatcherAddress == null) {
                    DisConnect(false);
                }
                
                if (connectionAddress_ != null)
                {
                    connectionAddress_.Dispose();
                    connectionAddress_ = null;
                }
            }
        }
        #endregion IDisposable

        #region IAsyncDisposable
        public async ValueTask DisposeAsync()
        {
            await DisposeAsyncCore();
            // Called with false after the async core, so the synchronous disconnect path does not
            // run a second time.
            Dispose(false);

            GC.SuppressFinalize(this);
        }
        protected virtual async ValueTask DisposeAsyncCore()
        {
            // flush connection
            if (serverImplContext_ == null || serverImplContext_.dispatcherAddress == null) {
                await DisConnectAsync(false);
            }

            if (connectionAddress_ != null)
            {
                await connectionAddress_.DisposeAsync();
                connectionAddress_ = null;
            }
        }
        #endregion IAsyncDisposable

        /// <summary>
        /// Built from the current fields, so endpoints made after registration carry the instance
        /// number from the InstanceResponse.
        /// </summary>
        public Net.EndPoint GetEndPoint(short method)
        {
            var addr = new Net.EndPoint() { interfaceNo = interfaceNo_, version = version_, 
                                    interfaceInstance = interfaceInstance_, method = method };
            return addr;
        }

        // should only be called by Drapi-generated code...
        public virtual Task<string> _GetHash()
        {
            return Task.FromResult(interfaceHash_);
        }

        // should only be called by Drapi-generated code...
        public string _GetLastError()
        {
            return lastError_;
        }

        /// <summary>
        /// Returns silently when there is no connection address. For any method except the
        /// deconstructor, a failed send throws DrapiComException.
        /// </summary>
        void Call(short method, SerializerState state, bool ralnerenAsync = false)
        {
            if (connectionAddress_ == null)
                return;

            var message = new ToServerMessage( MessageType.Call );
            message.endPoint = GetEndPoint(method);
            if (state != null)
            {
                message.Parameters = state.GetDisposableArraySegment( true );
            }

            if (method == (short) EndPoint.methodOp.DeconstructorMethod)
            {
                connectionAddress_.Send(message);
            }
            else if (!connectionAddress_.Send(message))
            {
                throw new DrapiComException("Drapi Call Failed!");
            }
        }

        /// <summary>
        /// Same as above for parameters that are already encoded, such as the module name sent by
        /// SendConstructorAsync; null parameters send none.
        /// </summary>
        void Call(short method, DisposableArraySegment<byte> parameters, bool ralnerenAsync = false)
        {
            if (connectionAddress_ == null)
                return;

            var message = new ToServerMessage( MessageType.Call );
            message.endPoint = GetEndPoint(method);
            message.Parameters = parameters;

            if (method == (short) EndPoint.methodOp.DeconstructorMethod)
            {
                connectionAddress_.Send(message);
            }
            else if (!connectionAddress_.Send(message))
            {
                throw new DrapiComException("Drapi Call Failed!");
            }
        }

        protected void CallMethod(short method, SerializerState state, bool ralnerenAsync = false)
        {
            Call(method, state, ralnerenAsync);
        }

        /// <summary>
        /// Waits up to replyTimeout_ for one message and checks it with CheckMessage. Any failure
        /// records lastError_, clears connectionAddress_ and disconnects without the remote
        /// deconstructor. It then throws, or returns null when throwOnError is false. Example: a
        /// ServerException reply carrying "Exception: Disk full" becomes
        /// DrapiServerException("Server Exception(Exception: Disk full)").
        /// </summary>
        protected async Task<ToClientMessage> GetReplyAsync(bool throwOnError = true)
        {
            lastError_ = "";

            ToClientMessage reply = null;
            bool serverException = false;
            try {
                var message = await messageReceiver_.WaitAsync( replyTimeout_, cancellationToken_ );
                reply = CheckMessage(message);
            }
            catch( DrapiServerException sx)
            {
                alog_.LogError(sx, "GetReplyAsync: DrapiServerException: ", sx.Message);
                serverException = true;
                lastError_ = sx.Message;
                connectionAddress_ = null;
            }
            catch( Exception ex)
            {
                lastError_ = ex.Message;
                connectionAddress_ = null;
            }

            // reply is null only after one of the catches above, since CheckMessage either returns
            // a message or throws.
            if (reply == null) {
                // clean out...
                await DisConnectAsync(false);                // thow away

                if (throwOnError) {
                    if (serverException)
                        throw new DrapiServerException("Server Exception(" + lastError_ + ")");
                    else
                        throw new DrapiComException("Communication Exception(" + lastError_ + ")");
                }
            }

            return reply;
        }      

        protected ToClientMessage GetReplySync(bool throwOnError = true)
        {
            // Task.Run keeps the async continuations off the caller's synchronization context
            // while this thread blocks.
            Task<ToClientMessage> tr = Task.Run( () => GetReplyAsync(throwOnError) );

            // GetResult rethrows the Drapi exception itself, not wrapped in an AggregateException.
            return tr.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Maps the received message to a reply or an exception. Exception replies keep the
        /// server's text and kind; a null message, NetworkError, timeout, stop or unknown type
        /// becomes DrapiComException; a normal reply stores the server's connection id.
        /// </summary>
        ToClientMessage CheckMessage(Message actorMessage)
        {
            if (actorMessage == null) {
                throw new DrapiComException("Failed to read incoming message.");
            }

            if (actorMessage is ToClientMessage cm)
            {
                if (cm.messageType == MessageType.ServerException) {
                    throw new DrapiServerException(cm.exceptionMsg);
                }
                else if (cm.messageType == MessageType.ComException) {
                    throw new DrapiComException(cm.exceptionMsg);
                }
            
                lastError_ = "";
                serversConnectionId_ = cm.serversConnectionId;
                return cm;
            }
            else if (actorMessage is NetworkError na)
            {
                alog_.LogError( "NetworkError: " + na.errMsg );
                throw new DrapiComException( na.errMsg );
            }
            else if (actorMessage.IsTimeout())
            {
                throw new DrapiComException($"Timeout ({replyTimeout_} ms) expired while waiting for reply ({lastError_}).");
            }
            else if (actorMessage.IsStop()) {
                throw new DrapiComException("Stop order while waiting for reply (" + lastError_ + ")."); 
            }

            throw new DrapiComException("Unknown incoming message type.");
        }

        protected void CheckConnection()
        {
            if (connectionAddress_ == null)
                throw new DrapiComException("Connection not open (" + lastError_ + ").");
        }

        protected async Task<bool> SendConstructorAsync()
        {
            int storeReplyTimeout = GetReplyTimeout();
            // The constructor reply gets 119000 ms, and the previous timeout is restored after the
            // reply arrives.
            SetReplyTimeout( 119000 );

            // to obtain memory we have to annoy a bit...
            byte [] mname = SharedArrayPool<byte>.Rent( moduleName_.Length * 4 );
            // Four bytes per UTF-16 character is more than UTF-8 needs: "Calc" asks for 16 bytes
            // and encodes to 4. The segment covers only the encoded bytes and returns the array to
            // the pool when disposed.
            int encodedLength = Encoding.UTF8.GetBytes( moduleName_.AsSpan(), mname.AsSpan() );

            DisposableArraySegment< byte > dispMname = new DisposableArraySegment<byte>( mname, 0, encodedLength, () => {
                SharedArrayPool<byte>.Return( mname );
            });

            // ConnectionDispatcher.HandleCall compares these bytes with its own module name and
            // answers a mismatch with a ServerException reply.
            Call( (short) EndPoint.methodOp.ConstructorMethod, dispMname);
            ToClientMessage reply = await GetReplyAsync();

            SetReplyTimeout( storeReplyTimeout );
            
            // GetReplyAsync throws on failure here, so whenever this method returns, it returns
            // true.
            return reply != null;
        }

        protected bool SendRegisterRequest()
        {
            if (connectionAddress_ == null)
                return false;

            // The request hands the connection actor this interface's receiver address together
            // with its callback and network-error delegates.
            var request = new InstanceRequest();
            request.chFromNet = this.messageReceiver_;
            request.dispatchCallback = this.dispatchCallback_;
            request.networkErrorCallback = this.networkErrorCallback_;
            
            if (!connectionAddress_.Send( request ))
                return false;

            return true;
        }

        /// <summary>
        /// Sends the registration and waits up to 120 s for an InstanceResponse. Cancellation, or
        /// any other message such as a timeout, returns false.
        /// </summary>
        protected async Task<bool> RegisterInstanceAsync()
        {
            if (!SendRegisterRequest())
                return false;

            // wait for ack... but not too long - start up is costly...
            Message message = await messageReceiver_.WaitAsync(120000, cancellationToken_);
            if (cancellationToken_.IsCancellationRequested)
                return false;

            var response = message as InstanceResponse;
            if (response == null)
                return false;

            // Adopted as the instance number for every later endpoint, including the constructor
            // call.
            this.interfaceInstance_ = response.interfaceInstance;
            lastError_ = "";

            return true;
        }

        bool PrepareInterface( Connection connection )
        {
            // Cleared first, so a failed preparation leaves no stale address behind.
            connectionAddress_ = null;
            targetAddress_ = "";

            if ( !connection.IsConnected() )
            {
                lastError_ = connection.GetLastError();
                return false;
            }

            connectionAddress_ = connection.GetAddress();
            targetAddress_ = connection.TargetAddress();
            if (connectionAddress_ == null)
            {
                lastError_ = "Internal Error: Failed to obtain Address to Connection Actor.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registration must come before the constructor, because the constructor call's endpoint
        /// uses the instance number that registration stores.
        /// </summary>
        protected async Task<bool> SetConnectionAsync( Connection connection)
        {
            alog_.LogTrace("SetConnectionAsync");

            if (!PrepareInterface(connection))
                return false;

            // Send registration
            bool ok = await RegisterInstanceAsync();
            if (!ok)
            {
                lastError_ = "Internal Error: Interface Registration on Connection failed.";
                return false;
            }

            bool sendConstr = await SendConstructorAsync();

            alog_.LogTrace("SetConnectionAsync DONE");
            return sendConstr;
        }

        /// <summary>
        /// These hooks are overridable; the defaults do nothing.
        /// </summary>
        public virtual Task OnIdle()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnInterfaceDetach()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnInterfaceAttach(ReadOnlyMemory<byte> constructorParams)
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// The connection id from the last normal reply, or -1 after a disconnect.
        /// </summary>
        public long GetServerConnectionId()
        {
            return this.serversConnectionId_;
        }
    }
}
