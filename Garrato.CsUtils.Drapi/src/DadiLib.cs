/*
 * Encodes and decodes the parameter bytes of messages as a plain sequence of values without type
 * tags, so a reader must read the same types in the same order the writer wrote them.
 * BaseSerializer writes each value into the pooled stream held by its SerializerState, using the
 * byte order picked from the protocol version. GetDisposableArraySegment then copies the result
 * into a rented buffer. DeSerializerState wraps a received message's parameter bytes with a read
 * position, and BaseDeSerializer reads values through it in the message's own byte order.
 * RefDeSerializer adds ref overloads that forward to the out forms. Byte arrays, strings and Guids
 * carry an int length prefix, where -1 stands for null.
 */
namespace Garrato.CsUtils.Drapi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Garrato.CsUtils.Drapi.Net;
    using Microsoft.IO;
    using Garrato.CsUtils.Actor;
    using Garrato.CsUtils.Common;
    using Garrato.CsUtils.Logging;

    /// <summary>
    /// Base class for client-side Structs. (Used by clients, not servers.)
    /// </summary>
    public abstract class RalnerenBaseStruct
    {
        /// <summary>
        /// Implementations read their fields from state in the same order the peer serialized them.
        /// </summary>
        public abstract void DoDeSerialize(DeSerializerState state);
    }

    /// <summary>
    /// Acts as exchange format between DeSerializer and Serializer
    /// </summary>
    public class SerializerState : IDisposable
    {
        private bool useBigEndian_ = false;

        public SerializerState(byte protocolVersion)
        {
            // Versions 0 and 1 select the Little converter, and anything above 1 selects the Big
            // one.
            useBigEndian_ = protocolVersion > 1;
        }

        public void Dispose()
        {
            // Safe to call twice, because the stream is nulled after its first disposal.
            if(outStream != null) 
            {
                outStream.Dispose();
                outStream = null;
            }
        }

        /// <summary>
        /// Copies the whole stream from its start into a pooled buffer that may be longer than len,
        /// and limits the segment to len. For example, 10 written bytes give a segment of offset 0
        /// and count 10. Disposing the segment returns the buffer to the pool. With doDispose the
        /// stream is released, so this state cannot take further writes.
        /// </summary>
        public DisposableArraySegment<byte> GetDisposableArraySegment(bool doDispose = true)
        {
            int len = (int)outStream.Length;
            if(len == 0)
            {
                // No buffer is rented for an empty stream, and the stream is not disposed on this
                // path even when doDispose is true.
                return DisposableArraySegment<byte>.Empty;
            }
            // Needed because after writing, the stream position sits at its end.
            outStream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = SharedArrayPool<byte>.Rent(len);                        
            outStream.Read(buffer, 0, len);
            if(doDispose)
            {
                Dispose();                
            }
            return new DisposableArraySegment<byte>(buffer, 0, len, () => { SharedArrayPool<byte>.Return(buffer); } );
        }

        public bool UseBigEndian()
        {
            return useBigEndian_;
        }

        // Owned
        public Microsoft.IO.RecyclableMemoryStream outStream = RecyclableStream.GetStream() as Microsoft.IO.RecyclableMemoryStream;
    }

    /// <summary>
    /// Arguments are added with overladed Serialize()
    /// </summary>
    public class BaseSerializer : IDisposable
    {
        public BaseSerializer()
        {
            // Uses the built-in protocol version, so the byte order matches what
            // BaseMessage.BuildInVersion selects.
            state_ = new SerializerState(BaseMessage.BuildInVersion);
            bitConverter_ = state_.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;
        }
        public BaseSerializer(byte protocolVersion)
        {
            state_ = new SerializerState(protocolVersion);
            bitConverter_ = state_.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;
        }
        /// <summary>
        /// The state is shared with the caller, and disposing this serializer disposes it unless
        /// TakeStateOwnership was called first.
        /// </summary>
        public BaseSerializer(SerializerState state)
        {
            state_ = state;
            bitConverter_ = state_.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;
        }

        public void Dispose()
        {
            if(state_ != null)
            {
                state_.Dispose();
            }
            state_ = null;
        }

        public SerializerState GetState()
        {
            return state_;
        }

        /// <summary>
        /// Afterwards this serializer's Dispose does nothing and further Serialize calls would meet
        /// a null state_. The caller becomes responsible for disposing the returned state.
        /// </summary>
        public SerializerState TakeStateOwnership()
        {
            SerializerState tmpState = state_;
            state_ = null;
            return tmpState;
        }

        public void Serialize(byte i8)
        {
            byte[] b = new byte[1];
            b[0] = i8;
            state_.outStream.Write(b);
        }

        public void Serialize(bool b)
        {
            Serialize((byte)(b ? 1 : 0));
        }

        public void Serialize(short i16)
        {
            // buf8_ is scratch space reused by every numeric write, so one serializer must not be
            // written from several threads at once. Only its first 2 bytes are written here.
            bitConverter_.Write(buf8_, i16);
            state_.outStream.Write(buf8_, 0, 2);
        }

        public void Serialize(int i32)
        {
            bitConverter_.Write(buf8_, i32);
            state_.outStream.Write(buf8_, 0, 4);
        }

        public void Serialize(long i64)
        {
            bitConverter_.Write(buf8_, i64);
            state_.outStream.Write(buf8_, 0, 8);
        }

        public void Serialize(Double d)
        {
            bitConverter_.Write(buf8_, d);
            state_.outStream.Write(buf8_, 0, 8);
        }

        public void Serialize(float f)
        {
            // Floats travel as 8-byte doubles. DeSerialize(out float) reads 8 bytes and narrows
            // them, so both sides must use the float overloads together.
            Serialize((Double)(f));
        }

        public void Serialize(byte[] byteArr)
        {
            // Null is written as length -1 with no bytes, and an empty array as length 0, so the
            // reader can tell them apart. For example, {1,2,3} becomes a 4-byte length of 3
            // followed by 3 bytes, 7 bytes in all.
            if(byteArr == null)
            {
                Serialize((int)-1);
                return;
            }
            Serialize((int)byteArr.Length);
            if (byteArr.Length > 0)
            {
                state_.outStream.Write(byteArr);
            }
        }

        /// <summary>
        /// Serialize an array of bytes. Will do 'Dispose()' on the arg at the end.
        /// </summary>
        /// <param name="byteArr"></param>
        public void Serialize(DisposableArraySegment<byte> byteArr)
        {
            if(null == byteArr)
            {
                Serialize((int)-1);
                return;
            }
            Serialize((int)byteArr.Count);
            if (byteArr.Count > 0)
            {
                state_.outStream.Write(byteArr.AsSpan());
            }
            // The segment is disposed even when it is empty, so the caller must not use it after
            // this call.
            byteArr.Dispose();
        }

        public void Serialize(string s)
        {
            if(s == null)
            {
                Serialize((byte[])null);
                return;
            }
            // "hi" becomes length 2 plus its two UTF-8 bytes, 6 bytes in all. An empty string
            // gives length 0 and reads back as "", not null.
            Serialize(System.Text.Encoding.UTF8.GetBytes(s));
        }

        public void Serialize(Guid guid)
        {
            // Written as a byte array with length prefix 16, 20 bytes in all. The reader checks
            // that length.
            Serialize(guid.ToByteArray());
        }

        public void Serialize(DateTime? dateTime)
        {
            if(dateTime == null)
            {
                // Int64.MinValue is the sentinel for null, and DeSerialize(out DateTime?) maps it
                // back.
                Serialize(Int64.MinValue);
                return;
            }
            // ToBinary keeps the DateTimeKind, which FromBinary restores on the reading side.
            Serialize(dateTime.Value.ToBinary());
        }

        private GarratoBitConverter bitConverter_;
        private byte[] buf8_ = new byte[8]; // For intermediate storage of serialized types
        protected SerializerState state_;  // State should normally not be manipulated by the subclasses
    }

    public sealed class DeSerializerState
    {
        /// <summary>
        /// When set, reads past the end of the buffer give default values, so a record from an
        /// older peer with fewer fields still reads.
        /// </summary>
        public bool readDefaultValuesIfNotAvailable;

        /// <summary>
        /// Returns the whole buffer, not only the unread part after GetPos().
        /// </summary>
        public ReadOnlyMemory<byte> GetBuf()
        {
            return inBuffer_;
        }

        public int GetPos()
        {
            return pos_;
        }

        internal DeSerializerState(BaseMessage inMessage)
        {
            // The byte order follows the received message itself, so it matches whatever version
            // the writer used.
            useBigEndian_ = inMessage.UseBigEndian();
            pos_ = 0;
            bitConverter_ = inMessage.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;
            inBuffer_ = inMessage.Parameters.AsMemory();
        }
        /// <summary>
        /// Example: with a 12-byte buffer and pos_ at 10, a 4-byte read gives 4 &gt; 2, so the
        /// buffer counts as exhausted.
        /// </summary>
        internal bool BufExhausted(int size)
        {
            // Compared as what is left, so a size near int.MaxValue cannot overflow the sum.
            return size > inBuffer_.Length - pos_;
        }
        /// <summary>
        /// When readDefaultValuesIfNotAvailable is set, a short buffer yields 0 without moving
        /// pos_, so every later read also gets defaults. typeName only goes into the error text.
        /// </summary>
        internal byte GetI8(string typeName)
        {
            if (BufExhausted(1))
            {
                if (readDefaultValuesIfNotAvailable)
                    return default;
                throw new DrapiComException("DeSerialize failed for type " + typeName + ". Data buffer exhausted.");
            }

            var retVal = inBuffer_.Span[pos_];
            ++pos_;
            return retVal;
        }

        internal Int16 GetI16(string typeName)
        {
            if (BufExhausted(2))
            {
                if (readDefaultValuesIfNotAvailable)
                    return default;
                throw new DrapiComException("DeSerialize failed for type " + typeName + ". Data buffer exhausted.");
            }

            var retVal = bitConverter_.ToInt16(inBuffer_.Slice(pos_, 2).Span);
            pos_ += 2;
            return retVal;
        }
        internal Int32 GetI32(string typeName)
        {
            if (BufExhausted(4))
            {
                if (readDefaultValuesIfNotAvailable)
                    return default;
                throw new DrapiComException("DeSerialize failed for type " + typeName + ". Data buffer exhausted.");
            }

            var retVal = bitConverter_.ToInt32(inBuffer_.Slice(pos_, 4).Span);
            pos_ += 4;
            return retVal;
        }

        internal Int64 GetI64(string typeName)
        {
            if (BufExhausted(8))
            {
                if (readDefaultValuesIfNotAvailable)
                    return default;
                throw new DrapiComException("DeSerialize failed for type " + typeName + ". Data buffer exhausted.");
            }

            var retVal = bitConverter_.ToInt64(inBuffer_.Slice(pos_, 8).Span);
            pos_ += 8;
            return retVal;
        }

        internal double GetDouble(string typeName)
        {
            if (BufExhausted(8))
            {
                if (readDefaultValuesIfNotAvailable)
                    return default;
                throw new DrapiComException("DeSerialize failed for type " + typeName + ". Data buffer exhausted.");
            }

            var retVal = bitConverter_.ToDouble(inBuffer_.Slice(pos_, 8).Span);
            pos_ += 8;
            return retVal;
        }
        /// <summary>
        /// The returned span is a view into inBuffer_, not a copy. Under
        /// readDefaultValuesIfNotAvailable a short buffer gives an empty span.
        /// </summary>
        internal ReadOnlySpan<byte> GetSpan(int length)
        {
            if (BufExhausted(length))
            {
                if (readDefaultValuesIfNotAvailable)
                    return default;
                var msg = string.Format("DeSerialize failed. BufExhausted. _pos({0}) + length({1}) > bufSize({2}).", pos_, length, inBuffer_.Length);
                // The unread remainder is added to the error text both as UTF-8 text and as hex,
                // along with the byte order.
                if (inBuffer_.Length > pos_)
                {
                    ReadOnlyMemory<byte> remainder = inBuffer_.Slice(pos_, (inBuffer_.Length - pos_));
                    byte[] remainderBytes = remainder.ToArray();
                    string contentAsString = Encoding.UTF8.GetString(remainderBytes);
                    string contentAsHex = string.Concat(remainderBytes.Select(b => b.ToString("X2")));
                    msg += " content: '" + contentAsString + "'. byteContent: " + contentAsHex + " BigEndian?: " + useBigEndian_.ToString();
                }
                throw new DrapiComException(msg);
            }

            ReadOnlyMemory<byte> retVal = inBuffer_.Slice(pos_, length);
            pos_ += length;
            return retVal.Span;
        }

        // Owned
        readonly ReadOnlyMemory<byte> inBuffer_ = null;
        // Owned
        int pos_; // Index for how many bytes have been DeSerialized
        GarratoBitConverter bitConverter_;
        bool useBigEndian_ = false;
    }

    /// <summary>
    /// The ref forms of BaseDeSerializer's reads, for generated code that passes initialised
    /// variables. C# allows ref and out overloads of one method only in different classes.
    /// </summary>
    public abstract class RefDeSerializer
    {
        /// <summary>
        /// The cast only succeeds because the concrete object is a BaseDeSerializer. Any other
        /// subclass would fail here with InvalidCastException.
        /// </summary>
        BaseDeSerializer Reader => (BaseDeSerializer)this;

        /// <summary>
        /// The incoming value is ignored and overwritten by the value read.
        /// </summary>
        public void DeSerialize(ref bool b) { Reader.DeSerialize(out b); }
        public void DeSerialize(ref int i32) { Reader.DeSerialize(out i32); }
        public void DeSerialize(ref long i64) { Reader.DeSerialize(out i64); }
        public void DeSerialize(ref double d) { Reader.DeSerialize(out d); }
        public void DeSerialize(ref byte[] byteArr) { Reader.DeSerialize(out byteArr); }
        public void DeSerialize(ref string s) { Reader.DeSerialize(out s); }
        public void DeSerialize(ref Guid guid) { Reader.DeSerialize(out guid); }
    }

    public class BaseDeSerializer : RefDeSerializer
    {
        public BaseDeSerializer(DeSerializerState state)
        {
            state_ = state;
        }
        public BaseDeSerializer(BaseMessage inMessage)
        {
            state_ = new DeSerializerState(inMessage);
        }

        public DeSerializerState GetState()
        {
            return state_;
        }

        public void DeSerialize(out byte i8)
        {
            i8 = state_.GetI8("byte");
        }
        public void DeSerialize(out bool b)
        {
            // Any nonzero byte reads as true.
            b = 0 != state_.GetI8("bool (1 byte)");
        }
        public void DeSerialize(out short i16)
        {
            i16 = state_.GetI16("short");
        }
        public void DeSerialize(out int i32)
        {
            i32 = state_.GetI32("int");
        }
        public void DeSerialize(out long i64)
        {
            i64 = state_.GetI64("long");
        }
        public void DeSerialize(out double d)
        {
            d = state_.GetDouble("double");
        }
        public void DeSerialize(out float f)
        {
            f = (float)state_.GetDouble("float");
        }
        public void DeSerialize(out byte[] byteArr)
        {
            // A negative length gives null without consuming more bytes. Length 0 gives an empty
            // array, and length 3 copies the next 3 bytes.
            DeSerialize(out int retLength);
            if (retLength < 0)
            {
                byteArr = null;
                return;
            }
            var span = state_.GetSpan(retLength);
            // Copied into a new array so the result does not depend on the message buffer.
            byteArr = new byte[span.Length];

            if (span.Length > 0)
            {
                span.CopyTo(byteArr);
            }
            return;
        }
        public void DeSerialize(out DisposableArraySegment<byte> blob)
        {
            DeSerialize(out int retLength);
            if (retLength < 0)
            {
                blob = null;
                return;
            }
            // A negative length gives a null blob, and otherwise the segment is built from exactly
            // retLength bytes.
            blob = new DisposableArraySegment<byte>(state_.GetSpan(retLength));
            return;
        }
        public void DeSerialize(out string s)
        {
            byte[] tmp;
            DeSerialize(out tmp);
            if (tmp == null)
            {
                s = null;
                return;
            }
            s = Encoding.UTF8.GetString(tmp);
        }
        public void DeSerialize(out Guid guid)
        {
            byte[] tmp;
            DeSerialize(out tmp);
            if (tmp == null)
            {
                guid = Guid.Empty;
                return;
            }
            // A null or wrong-length array gives Guid.Empty instead of an exception, but its bytes
            // are still consumed. For example, a 20-byte array with prefix 20 moves pos_ 24 bytes
            // ahead.
            if (tmp.Length != 16)
            {
                guid = Guid.Empty;
                return;
            }
            guid = new Guid(tmp);
        }

        public void DeSerialize(out DateTime? dateTime)
        {
            // Reads 8 bytes. The Int64.MinValue sentinel becomes null, and any other value goes
            // through DateTime.FromBinary.
            var binary = state_.GetI64("long");
            if (Int64.MinValue == binary)
            {
                dateTime = null;
                return;
            }
            dateTime = DateTime.FromBinary(binary);
        }

        protected DeSerializerState state_;
    }
}
