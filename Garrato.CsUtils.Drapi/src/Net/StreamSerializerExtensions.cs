/*
 * Turns a message bound for the server or the client into one frame and writes it to a stream.
 * Both public writers go through WriteFrame. The client variant adds the server's connection id as
 * a 32-bit field after the end point, and it adds length-prefixed UTF-8 exception text when there
 * is any. Multi-byte fields are big-endian when the message's protocol version is above 1 and
 * little-endian otherwise. The frame is built completely in a MemoryStream, so an error while
 * building it writes nothing to the stream.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Garrato.CsUtils.Common;

namespace Garrato.CsUtils.Drapi.Net
{
    /// <summary>
    /// Frame writers that mirror the readers in StreamDeserializerExtensions. Each frame is built
    /// in memory and written in one go.
    /// </summary>
    public static class StreamSerializerExtensions
    {
        /// <summary>
        /// compressThreshold is kept for the callers; parameters are always sent raw.
        /// </summary>
        public static Task WriteServerMessage(this Stream stream, ToServerMessage msg, int compressThreshold)
        {
            // Server-bound frames never carry a connection id or an exception section.
            return stream.WriteFrame(msg, null, null);
        }

        public static Task WriteClientMessage(this Stream stream, ToClientMessage msg, int compressThreshold)
        {
            // An empty text counts as absent, so the HaveException flag and its section appear
            // only for non-empty text.
            string exceptionMsg = string.IsNullOrEmpty(msg.exceptionMsg) ? null : msg.exceptionMsg;
            // The wire field is 32 bits, so only the low 32 bits of the long id are sent.
            return stream.WriteFrame(msg, (int)msg.serversConnectionId, exceptionMsg);
        }

        private static async Task WriteFrame(this Stream stream, BaseMessage msg, int? serversConnectionId, string exceptionMsg)
        {
            var converter = msg.UseBigEndian() ? GarratoBitConverter.Big : GarratoBitConverter.Little;
            // Flags start at zero, and only HaveParam and HaveException are ever set here.
            var flags = (SerializerRawV1.Flags)0;
            if (msg.HaveParam())
                flags |= SerializerRawV1.Flags.HaveParam;
            if (exceptionMsg != null)
                flags |= SerializerRawV1.Flags.HaveException;

            using var frame = new MemoryStream();
            // Both helpers share one scratch buffer: Write16 copies its first two bytes into the
            // frame and Write32 copies all four.
            var buf = new byte[4];
            void Write16(short value) { converter.Write(buf, value); frame.Write(buf, 0, 2); }
            void Write32(int value) { converter.Write(buf, value); frame.Write(buf, 0, 4); }

            // Example: a server frame with no parameters is 1+1+1+2+2+2+2+4 = 15 header bytes plus
            // the closing '<', so 16 bytes.
            frame.WriteByte((byte)'>');
            frame.WriteByte(msg.GetProtocolVersion());
            frame.WriteByte((byte)msg.messageType);
            Write16((short)flags);
            Write16(msg.endPoint.interfaceNo);
            Write16(msg.endPoint.version);
            Write16(msg.endPoint.method);
            Write32((int)msg.endPoint.interfaceInstance);
            if (serversConnectionId.HasValue)
                Write32(serversConnectionId.Value);
            if (msg.HaveParam())
            {
                Write32(msg.Parameters.Count);
                frame.Write(msg.Parameters.AsSpan());
            }
            if (exceptionMsg != null)
            {
                var text = Encoding.UTF8.GetBytes(exceptionMsg);
                Write32(text.Length);
                frame.Write(text);
            }
            frame.WriteByte((byte)'<');

            // GetBuffer may return an array longer than the data, so the length is passed
            // explicitly.
            await stream.WriteAsync(frame.GetBuffer(), 0, (int)frame.Length);
            await stream.FlushAsync();
        }
    }
}
