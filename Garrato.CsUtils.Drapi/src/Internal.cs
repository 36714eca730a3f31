using System;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Drapi.Net;

namespace Garrato.CsUtils.Drapi.Internal
{
    /// <summary>
    /// Registers a proxy on its Connection: replies go to chFromNet, callbacks and network errors
    /// to the two actions.
    /// </summary>
    public class InstanceRequest : Message
    {
        public Address chFromNet;
        public Action<ToClientMessage> dispatchCallback;
        public Action<string> networkErrorCallback;
    }

    public class InstanceResponse : Message
    {
        public long interfaceInstance;
    }
}
