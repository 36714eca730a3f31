/*
 * Server-side base for callbacks. PackAndSend wraps a serialized callback in a ToClientMessage for
 * this interface's endpoint and posts it to the dispatcher address held in the ServerImplContext.
 * The dispatcher's run loop then forwards it to the client with the current protocol version
 * stamped on it. The client protocol version is only stored and returned here, through its setter
 * and getter.
 */
using System.Collections.Concurrent;
using System.Linq;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;
using Garrato.CsUtils.Drapi.Net;
using Garrato.CsUtils.Logging;

using MessageType = Garrato.CsUtils.Drapi.Net.MessageType;

namespace Garrato.CsUtils.Drapi
{
    /// <summary>
    /// This class is a base-class used by Drapi implementation code. Interfaces shall
    /// inherit their callbacks from this base class.
    /// </summary>
    public class CallbackBase
    {
        protected ServerImplContext serverImplContext_ = null;
        protected readonly short interfaceNo_ = -1;
        protected readonly short version_ = -1;
        /// <summary>
        /// Starts at the built-in version until SetClientsProtocolVersion replaces it; PackAndSend
        /// does not read it.
        /// </summary>
        byte clientsProtocolVersion_ = BaseMessage.BuildInVersion;

        protected CallbackBase(short service, short version, ServerImplContext serverImplContext)
        {
            this.interfaceNo_ = service;
            this.version_ = version;
            this.serverImplContext_ = serverImplContext;
        }

        public void PackAndSend(short cbMethod, SerializerState serializerState)
        {
            // Without a context or a dispatcher address the callback is dropped, and nothing is
            // logged.
            if (serverImplContext_ == null || serverImplContext_.dispatcherAddress == null)
                return;

            var callbackMessage = new ToClientMessage(MessageType.Reply);
            callbackMessage.messageType = MessageType.Callback;
            callbackMessage.endPoint.interfaceNo = interfaceNo_;
            callbackMessage.endPoint.version = this.version_;
            callbackMessage.endPoint.method = cbMethod;
            callbackMessage.endPoint.interfaceInstance = serverImplContext_.interfaceInstance;
            // A null serializerState leaves Parameters null, so the callback carries no
            // parameters.
            callbackMessage.Parameters = serializerState?.GetDisposableArraySegment( true );

            // A failed send is only logged; the caller gets no signal.
            if (!serverImplContext_.dispatcherAddress.Send( callbackMessage )) 
            {
                var alog = new ALog("CallbackBase");
                alog.LogError("Failed to send Callback."); // prob only reason...
            }
        }

        public void SetClientsProtocolVersion( byte protocolVersion )
        {
            clientsProtocolVersion_ = protocolVersion;
        }
        public byte GetClientsProtocolVersion()
        {
            return clientsProtocolVersion_;
        }

    }
}
