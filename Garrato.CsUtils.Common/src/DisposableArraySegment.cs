/*
 * Wraps a slice of an array together with a cleanup action, mainly so that buffers rented from
 * SharedArrayPool go back to the pool when the last holder is done. A reference count starts at 1.
 * GetCopy raises the count and returns the same object, and each Dispose lowers it, running the
 * action once the count reaches zero. The finalizer runs the action if Dispose never got there.
 * List access and enumeration are forwarded to the wrapped ArraySegment.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Garrato.CsUtils.Common
{
    public class DisposableArraySegment<T> : IList<T>, IReadOnlyList<T>, IDisposable
    {
        private readonly ArraySegment<T> _arraySegment;
        /// <summary>
        /// Set to null after it runs in Dispose, so further Dispose calls do nothing.
        /// </summary>
        private          Action          _disposeAction;
        private object _owner;
        public void SetOwner(object owner) { _owner = owner; } 

        /// <summary>
        /// Fallback for a segment that was never fully disposed: the cleanup action runs when the
        /// object is collected.
        /// </summary>
        ~DisposableArraySegment() {
            _disposeAction?.Invoke();
        }
        
        /// <summary>
        /// Starts at 1 for the creator. After one GetCopy it is 2; the first Dispose drops it to 1
        /// and returns, and the second drops it to 0 and runs the action.
        /// </summary>
        private int _refCount = 1;
        public DisposableArraySegment(T[] array, Action disposeAction) {
            _arraySegment = new ArraySegment<T>(array);
            _disposeAction = disposeAction;
        }

        public DisposableArraySegment(T[] array, int offset, int count, Action disposeAction) {
            _arraySegment = new ArraySegment<T>(array, offset, count);
            _disposeAction = disposeAction;
        }

        /// <summary>
        /// The segment covers only the first length elements of the rented array, so Count reports
        /// length whatever the rented array's size.
        /// </summary>
        public DisposableArraySegment(int length) {
            var array = SharedArrayPool<T>.Rent(length);
            _arraySegment = new ArraySegment<T>(array, 0, length);
            _disposeAction = () => {
                SharedArrayPool<T>.Return(array);
            };
        }

        /// <summary>
        /// Copies origArray into a pooled array, so later changes to origArray are not seen through
        /// this segment.
        /// </summary>
        public DisposableArraySegment(T[] origArray) {
            var array = SharedArrayPool<T>.Rent(origArray.Length);
            _arraySegment = new ArraySegment<T>(array, 0, origArray.Length);
            System.Array.Copy(origArray, 0, array, 0, origArray.Length);
            _disposeAction = () => {
                SharedArrayPool<T>.Return(array);
            };
        }

        /// <summary>
        /// Same as the array overload, but copies from a span.
        /// </summary>
        public DisposableArraySegment(ReadOnlySpan<T> origSpan) {
            var array = SharedArrayPool<T>.Rent(origSpan.Length);
            _arraySegment = new ArraySegment<T>(array, 0, origSpan.Length);
            origSpan.CopyTo(array);
            _disposeAction = () => {
                SharedArrayPool<T>.Return(array);
            };
        }

        /// <summary>
        /// Makes an independent pooled copy with its own count of 1, unlike GetCopy, which shares
        /// this object.
        /// </summary>
        public DisposableArraySegment<T> Clone() {
            var newArray = SharedArrayPool<T>.Rent(Count);
            System.Array.Copy(Array, Offset, newArray, 0, Count);
            return new DisposableArraySegment<T>(newArray, 0, Count, () => {
                SharedArrayPool<T>.Return(newArray);
            });
        }

        /// <summary>
        /// Returns the whole backing array. Only the Count elements starting at Offset belong to
        /// the segment, so callers must use both values.
        /// </summary>
        public T[] Array => _arraySegment.Array;
        public int Offset => _arraySegment.Offset;

        public int Count => _arraySegment.Count;

        /// <summary>
        /// Shared empty instance whose dispose action does nothing, so disposing it returns nothing
        /// to a pool.
        /// </summary>
        public static DisposableArraySegment<T> Empty { get; } = new DisposableArraySegment<T>(new T[0], () => {});

        /// <summary>
        /// No data is copied: the count goes up and this object is returned, so each holder must
        /// call Dispose exactly once.
        /// </summary>
        public DisposableArraySegment<T> GetCopy() {
            _refCount++;
            return this;
        }

        public override bool Equals(object obj) {
            return Equals(obj as DisposableArraySegment<T>);
        }

        /// <summary>
        /// Compares the wrapped ArraySegment values: the same array reference, offset and count. It
        /// does not compare element contents; BlobComparer does that.
        /// </summary>
        public bool Equals(DisposableArraySegment<T> das) {
            // If parameter is null, return false:
            if (das is null) {
                return false;
            }

            // Optimization for a common success case:
            if (ReferenceEquals(this, das)) {
                return true;
            }


            // Return true if the fields match:
            return _arraySegment == das._arraySegment;
        }

        public override int GetHashCode() => _arraySegment.GetHashCode();

        /// <summary>
        /// Two nulls are equal. A null on one side only is unequal, because Equals returns false
        /// for a null argument.
        /// </summary>
        public static bool operator ==(DisposableArraySegment<T> lhs, DisposableArraySegment<T> rhs) {
            // Check for null on left side.
            if (lhs is null) {
                // Check for null on right side.
                if (rhs is null) {
                    // null == null = true.
                    return true;
                }

                // Only the left side is null.
                return false;
            }

            // If we get here, lhs is not null
            return lhs.Equals(rhs);
        }

        public static bool operator !=(DisposableArraySegment<T> a, DisposableArraySegment<T> b) => !(a == b);

        bool ICollection<T>.IsReadOnly => ((IList<T>) _arraySegment).IsReadOnly;


        #region Indexer
        public T this[int index] {
            get => _arraySegment[index];
            set => _arraySegment[index] = value;
        }
        #endregion

        public T[] ToArray() { return _arraySegment.ToArray(); }

        /// <summary>
        /// Decrements first and returns early while other holders remain. At zero it runs the
        /// action and clears it, then suppresses the finalizer so the action cannot run a second
        /// time.
        /// </summary>
        public void Dispose() {
            _refCount--;
            if (_refCount > 0) {
                return;
            }
            _disposeAction?.Invoke();
            _disposeAction = null;
            GC.SuppressFinalize(this);
        }

        int IList<T>.IndexOf(T item) {
            return ((IList<T>) _arraySegment).IndexOf(item);
        }

        /// <summary>
        /// Forwarded to ArraySegment, whose size-changing list members throw NotSupportedException,
        /// so Insert, RemoveAt, Add, Clear and Remove cannot change the segment's length.
        /// </summary>
        void IList<T>.Insert(int index, T item) {
            ((IList<T>) _arraySegment).Insert(index, item);
        }

        void IList<T>.RemoveAt(int index) {
            ((IList<T>) _arraySegment).RemoveAt(index);
        }

        void ICollection<T>.Add(T item) {
            ((ICollection<T>) _arraySegment).Add(item);
        }

        void ICollection<T>.Clear() {
            ((ICollection<T>) _arraySegment).Clear();
        }

        bool ICollection<T>.Contains(T item) {
            return ((ICollection<T>) _arraySegment).Contains(item);
        }

        void ICollection<T>.CopyTo(T[] array, int arrayIndex) {
            ((ICollection<T>) _arraySegment).CopyTo(array, arrayIndex);
        }

        bool ICollection<T>.Remove(T item) {
            return ((ICollection<T>) _arraySegment).Remove(item);
        }

        public IEnumerator<T> GetEnumerator() {
            return ((IEnumerable<T>) _arraySegment).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable) _arraySegment).GetEnumerator();
        }
    }
}
