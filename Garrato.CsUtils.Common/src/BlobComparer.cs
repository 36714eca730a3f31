/*
 * Compares byte segments by content, not by reference. Two segments are equal when their visible
 * bytes match, and the hash mixes every visible byte, so equal content gives equal hashes in
 * dictionaries and sets. A null segment becomes an empty span through AsMemory, so it equals an
 * empty segment.
 */
using System;
using System.Collections.Generic;

namespace Garrato.CsUtils.Common
{
    public class BlobComparer : IEqualityComparer<DisposableArraySegment<byte>>
    {
        private static BlobComparer _default;
        public static BlobComparer Default
        {
            get
            {
                // Created on first access; later calls reuse the same instance.
                if (_default == null)
                {
                    _default = new BlobComparer();
                }
                return _default;
            }
        }
        public bool Equals(DisposableArraySegment<byte> obj1, DisposableArraySegment<byte> obj2)
        {
            return obj1.AsMemory().Span.SequenceEqual(obj2.AsMemory().Span);
        }

        public int GetHashCode(DisposableArraySegment<byte> obj)
        {
            var hash = new HashCode();
            hash.AddBytes(obj.AsMemory().Span);
            return hash.ToHashCode();
        }


    }
}
