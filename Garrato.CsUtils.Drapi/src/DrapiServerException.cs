/*
 * ConnectionDispatcher turns these two exception types into ServerException or ComException
 * replies, and Interface throws them for such replies and for transport failures.
 */
using System;

namespace Garrato.CsUtils.Drapi
{
    public class DrapiServerException : Exception
    {
        public DrapiServerException() {}
        public DrapiServerException(string message) : base(message) {}
        public DrapiServerException(string message, Exception inner) : base(message, inner) {}
    }

    public class DrapiComException : Exception
    {
        public DrapiComException() {}
        public DrapiComException(string message) : base(message) {}
        public DrapiComException(string message, Exception inner) : base(message, inner) {}
    }
}
