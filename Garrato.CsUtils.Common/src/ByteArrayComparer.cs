/*
 * Lets byte arrays act as dictionary or set keys by content. Both equality and hashing go through
 * the framework's structural equality comparer, which compares the arrays element by element
 * rather than by reference.
 */
using System;
using System.Collections.Generic;

namespace Garrato.CsUtils.Common
{
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        private static ByteArrayComparer _default;
        public static ByteArrayComparer Default
        {
            get
            {
                // Created on first access; later calls reuse the same instance.
                if (_default == null)
                {
                    _default = new ByteArrayComparer();
                }
                return _default;
            }
        }
        public bool Equals(byte[] obj1, byte[] obj2)
        {
            return System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(obj1, obj2);
        }

        public int GetHashCode(byte[] obj)
        {
            return System.Collections.StructuralComparisons.StructuralEqualityComparer.GetHashCode(obj);
        }
    }
}
