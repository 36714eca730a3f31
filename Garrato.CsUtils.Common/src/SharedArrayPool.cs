using System.Buffers;
using System.Threading;

namespace Garrato.CsUtils.Common
{
    /// <summary>
    /// SharedArrayPool<T> stores shared ArrayPools for specific Types. The shared pool is accessed using .Instance property
    /// Using this pool does not guarantee that buffer rented has all clear (zero) values. To make sure that the array is cleaned (zero), then do the following:
    /// var buff = SharedArrayPool<T>.Instance.Rent(123); buff.Fill( new byte[] {0,0 ...});
    /// </summary>
    public class SharedArrayPool<T>
    {
        public static SharedArrayPool<T> Instance
        {
            get
            {
                return instance_;
            }
        }
        /// <summary>
        /// The counter is incremented even for sizes below 1. A negative size makes the array
        /// constructor throw after the counter was already incremented.
        /// </summary>
        public static T[] Rent(int minimumSize)
        {
            SharedArrayPool<T> pool = Instance;
            Interlocked.Increment(ref pool.numArraysRented_);
            // Requests smaller than 1 get a fresh array and bypass ArrayPool. Return recognises
            // these arrays by their zero length and does not hand them back to the pool.
            if (minimumSize < 1)
                return new T[minimumSize];

            T[] rentedArray = pool.thePool_.Rent(minimumSize);
            return rentedArray;

        }
        public static void Return(T[] arrayToReturn)
        {
            if (arrayToReturn == null)
                return;

            SharedArrayPool<T> pool = Instance;
            // The counter is decremented for every non-null array returned, whether or not it was
            // rented here, so returning an array twice makes GetCount wrong.
            Interlocked.Decrement(ref pool.numArraysRented_);

            if (arrayToReturn.Length < 1)
            { // User created an empty array (zero-length)
                return;
            }

            pool.thePool_.Return(arrayToReturn);
            return;
        }
        /// <summary>
        /// Counts arrays rented but not yet returned. Increment and decrement are interlocked, and
        /// an int read is atomic.
        /// </summary>
        public int GetCount()
        {
            return numArraysRented_;
        }

        SharedArrayPool()
        {
        }
        /// <summary>
        /// Every SharedArrayPool&lt;T&gt; shares the process-wide ArrayPool&lt;T&gt;.Shared, so
        /// arrays may be mixed with other users of that pool.
        /// </summary>
        ArrayPool<T> thePool_ = ArrayPool<T>.Shared;
        int numArraysRented_ = 0;
        static readonly SharedArrayPool<T> instance_ = new SharedArrayPool<T>();

    }
}
