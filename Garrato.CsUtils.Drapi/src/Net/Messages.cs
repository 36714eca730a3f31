using System;
using Garrato.CsUtils.Actor;
using Garrato.CsUtils.Common;

namespace Garrato.CsUtils.Drapi.Net
{
    /// <summary>
    /// One byte on the wire. Invocation is the name the connection forwards calls under, so it
    /// must equal Call.
    /// </summary>
    public enum MessageType : byte
    {
        Call = 1,
        Invocation = Call,
        Reply = 2,
        Callback = 3,
        ServerException = 4,
        ComException = 5,
        Error = 6,
        ExceptionError = 7,
        Ping = 8,
        Pong = 9,
        Data = 10
    }

    /// <summary>
    /// Interface number, version, method and instance that a message is addressed to.
    /// </summary>
    public class EndPoint
    {
        public enum methodOp { ConstructorMethod = 0, DeconstructorMethod = 1 }

        public short interfaceNo;
        public short version;
        public short method;
        public long interfaceInstance;
    }

    /// <summary>
    /// The reserved method ids under the names the generated code of other Drapi versions uses.
    /// </summary>
    public enum InterfaceInternalMethod { Attach = 0, Detach = 1 }

    public static class MethodEndpoint
    {
        public enum _ReservedMethodsE : short { _Open = 0, _Close = 1 }

        /// <summary>
        /// A method id that compares with the short of an EndPoint.
        /// </summary>
        public struct _Method
        {
            private readonly short id_;
            private _Method(short id) { id_ = id; }
            public static explicit operator _Method(_ReservedMethodsE reserved) => new _Method((short)reserved);
            public static implicit operator short(_Method method) => method.id_;
        }
    }

    /// <summary>
    /// The header and parameters shared by both directions. Byte order is big-endian from
    /// protocol version 2.
    /// </summary>
    public class BaseMessage : Message
    {
        public const byte BuildInVersion = 2;

        public MessageType messageType;
        public EndPoint endPoint = new EndPoint();
        public DisposableArraySegment<byte> Parameters = DisposableArraySegment<byte>.Empty;
        private byte protocolVersion_ = BuildInVersion;

        public BaseMessage(MessageType type)
        {
            messageType = type;
        }

        public byte GetProtocolVersion() { return protocolVersion_; }
        public void SetProtocolVersion(byte protocolVersion) { protocolVersion_ = protocolVersion; }
        public bool UseBigEndian() { return protocolVersion_ > 1; }
        public bool HaveParam() { return Parameters != null && Parameters.Count > 0; }
        public void SetMessageType(MessageType type) { messageType = type; }

        protected override void Dispose(bool disposing)
        {
            if (Parameters != null && Parameters != DisposableArraySegment<byte>.Empty)
                Parameters.Dispose();
            Parameters = DisposableArraySegment<byte>.Empty;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Client to server; the server stamps the connection and the peer it came from.
    /// </summary>
    public class ToServerMessage : BaseMessage
    {
        public long connectionId;
        public string peer = "";

        public ToServerMessage(MessageType type) : base(type) { }
    }

    /// <summary>
    /// Server to client: replies, callbacks and exceptions.
    /// </summary>
    public class ToClientMessage : BaseMessage
    {
        public long serversConnectionId;
        public string exceptionMsg = "";

        public ToClientMessage(MessageType type) : base(type) { }
    }

    /// <summary>
    /// Sent by a transport when its connection fails or closes.
    /// </summary>
    public class NetworkError : Message
    {
        public string errMsg = "";
    }

    /// <summary>
    /// The frame format: '&gt;', version, type, flags, end point, [length + parameters],
    /// [length + exception text] and '&lt;'.
    /// </summary>
    public class SerializerRawV1
    {
        [Flags]
        public enum Flags : short
        {
            HaveParam = 1,
            HaveBrotliCompressedParam = 2,
            HaveException = 4
        }

        public SerializerRawV1() { }
    }
}
