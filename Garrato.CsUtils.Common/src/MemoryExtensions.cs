/*
 * Gives a view of a DisposableArraySegment's live range as Memory or Span without copying, built
 * from its Array, Offset and Count. A null segment yields an empty view instead of throwing.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Garrato.CsUtils.Common
{
    public static class MemoryExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Memory<T> AsMemory<T>(this DisposableArraySegment<T> segment) {
            return segment == null
                ? Memory<T>.Empty
                : new Memory<T>(segment.Array, segment.Offset, segment.Count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Span<T> AsSpan<T>(this DisposableArraySegment<T> segment) {
            return segment == null
                ? Span<T>.Empty
                : new Span<T>(segment.Array, segment.Offset, segment.Count);
        }

        /// <summary>
        /// start is relative to the segment. For example, Offset 10, start 2 and length 3 cover
        /// array elements 12 to 14. Bounds are checked against the whole array, not against Count.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Span<T> AsSpan<T>(this DisposableArraySegment<T> segment, int start, int length) {
            return segment == null
                ? Span<T>.Empty
                : new Span<T>(segment.Array, segment.Offset + start, length);
        }
    }
}
