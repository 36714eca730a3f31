using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Actor.CommonActors
{
    // A server for cross chatter you can use within a program.
    // channels communicate via a MessageHub.
    // The Hub must be "Started"
    public sealed class XMessageHub : ActorBase
    {
        public class ListenRequest : Message
        {
            public Address acceptor;
            public string connectStr = "";
        }
        public class ConnectRequest : Message
        {
            public Address client;
            public string connectStr = "";
        }
        public class ConnectResponse : Message
        {
            public bool ok;
            public Address server;
            public string errMsg = "";
            public Int64 connectionId = -1;
        }
        // ask a client to accept a server for connection.
        public class PleaseAccept : Message
        {
            public Address client;
            public Address messageHub;
            public string connectStr = "";
            public Int64 connectionId = -1;
        }
        // let the hub know that the server accepted the client.
        public class ServerAccept : Message
        {
            public Address server;
            public Int64 connectionId = -1;
        }

        //
        private struct ConnectionInfo
        {
            public string connectStr;
            public Address client;
        }

        /// <summary>
        /// A single hub exists per process, built by the static constructor; it still has to be
        /// started before use.
        /// </summary>
        private static readonly XMessageHub instance_;
        static 
        XMessageHub()
        {
            instance_ = new XMessageHub();
        }
        private 
        XMessageHub() :
            base(20)
        {
        }

        public
        static
        XMessageHub 
        Instance
        {
            get
            {
                return instance_;
            }
        }


        private 
        bool 
        Send(
            Address address,
            Message message
        )
        {
            return address.Send(message);
        }

        //
        // ActorBase
        //
        protected override 
        async Task Run()
        {
            // maintains a list of acceptors that can accept connections from new Clients.
            //     listen("connectstr");
            // maintains a list of clients that are in flight towards an acceptor.
            // sends him a
            // accept();
            // which will create a server that will connect to the client.
            // 
            // so a client does Connect("connectstr") and gets a PleaseServe(hubChannel, connectionId(global)), accepts, sends a CanServe(serverChannel, connectionId)

            while(!cancellationToken_.IsCancellationRequested)
            {
                var msg = await WaitAsync();
                if (msg.IsStop())
                    break;

                if (msg is ListenRequest lr)
                {
                    if (lr.acceptor != null)
                    {
                        // A later listen on the same connect string replaces the earlier acceptor.
                        acceptors_[lr.connectStr] = lr.acceptor;
                    }
                    continue;
                }
                if(msg is ConnectRequest cr)
                {
                    // Else, would have to record it and send PleaseAccept when the acceptor was defined...
                    // Also, we cannot ask them to connect until we know he is there. 
                    if (cr.client != null)
                    {
                        Address acceptor;
                        if (!acceptors_.TryGetValue(cr.connectStr, out acceptor))
                        {

                            Send(cr.client, new ConnectResponse()
                            {
                                ok = false,
                                errMsg = "Unable to connect to "+cr.connectStr+"."
                            });
                        }
                        else
                        {
                            // Ids start at 1 and only ever increase, so -1 never matches a real
                            // connection.
                            nextConnectionId_++;
                            Send(acceptor, new PleaseAccept()
                            {
                                client = cr.client,
                                messageHub = GetAddress(),
                                connectStr = cr.connectStr,
                                connectionId = nextConnectionId_
                            });

                            var ci = new ConnectionInfo();
                            ci.client = cr.client;
                            ci.connectStr = cr.connectStr;

                            // The client is recorded after PleaseAccept is sent, and this is safe
                            // because the ServerAccept is handled on this same loop.
                            connections_[nextConnectionId_] = ci;
                        }
                    }
                    continue;
                }
                if( msg is ServerAccept sa)
                {
                    // A ServerAccept with an unknown or already finished id is ignored.
                    if ( connections_.TryGetValue(sa.connectionId, out var ci)
                    )
                    {
                        if (sa.server == null)
                        {
                            Send(ci.client, new ConnectResponse()
                            {
                                ok = false,
                                errMsg = "Server refused connection to " + ci.connectStr + "."
                            });
                            // The entry is removed on both refusal and success, so each id is
                            // answered only once.
                            connections_.Remove(sa.connectionId);
                        }
                        else
                        {
                            Send(ci.client, new ConnectResponse()
                            {
                                ok = true,
                                server = sa.server,
                                connectionId = sa.connectionId
                            });
                            connections_.Remove(sa.connectionId);
                        }
                    }

                    continue;
                }
            }
        }

        // State
        //
        // Acceptors.
        // connectStr -> acceptor address.
        Dictionary<string, Address> acceptors_ = new Dictionary<string, Address>();
        // Connections in progress.
        // connectionId -> connection info
        Dictionary<Int64, ConnectionInfo> connections_ = new Dictionary<Int64, ConnectionInfo>();
        Int64 nextConnectionId_ = 0;
    }
}
