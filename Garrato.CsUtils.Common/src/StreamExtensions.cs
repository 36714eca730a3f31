/*
 * Async stream readers built on ReadExactlyAsync. Each reader fills a buffer of exactly the size
 * asked for, then returns a byte, decodes a 16- or 32-bit integer with the given
 * GarratoBitConverter, or returns a pooled segment.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garrato.CsUtils.Common
{
    /// <summary>
    /// Reads that take exactly the bytes asked for, or throw EndOfStreamException.
    /// </summary>
    public static class StreamExtensions
    {
        public static async Task<byte> ReadByteAsync(this Stream stream, CancellationToken cancellationToken)
        {
            var buf = new byte[1];
            // ReadExactlyAsync throws EndOfStreamException when the stream ends before the buffer
            // is full.
            await stream.ReadExactlyAsync(buf, cancellationToken);
            return buf[0];
        }

        public static async Task<short> ReadInt16Async(this Stream stream, GarratoBitConverter converter, CancellationToken cancellationToken)
        {
            var buf = new byte[2];
            await stream.ReadExactlyAsync(buf, cancellationToken);
            // The byte order is the converter's, not the machine's.
            return converter.ToInt16(buf);
        }

        public static async Task<int> ReadInt32Async(this Stream stream, GarratoBitConverter converter, CancellationToken cancellationToken)
        {
            var buf = new byte[4];
            await stream.ReadExactlyAsync(buf, cancellationToken);
            return converter.ToInt32(buf);
        }

        /// <summary>
        /// The segment is rented from SharedArrayPool; the caller disposes it.
        /// </summary>
        public static async Task<DisposableArraySegment<byte>> ReadDisposableArraySegmentAsync(this Stream stream, int length, CancellationToken cancellationToken = default)
        {
            var segment = new DisposableArraySegment<byte>(length);
            try
            {
                await stream.ReadExactlyAsync(segment.Array, segment.Offset, length, cancellationToken);
            }
            catch
            {
                // On any failure, cancellation or early end included, the rented segment is
                // returned before rethrowing, since the caller never receives it.
                segment.Dispose();
                throw;
            }
            // From here the caller owns the segment and must dispose it.
            return segment;
        }
    }
}
