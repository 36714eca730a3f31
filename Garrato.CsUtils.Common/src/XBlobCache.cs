/*
 * Keeps at most capacity byte arrays keyed by string and evicts them in update order, oldest
 * first. cache_ holds the data. cacheOrder_ maps a rising counter to a key, sorted so that its
 * first entry is the oldest. reverseOrder_ maps each key back to its counter so that Remove can
 * find the key's slot. All three must change together. Reads do not refresh an entry's age.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garrato.CsUtils.Common {
    public class XBlobCache {
        /// <summary>
        /// Goes up on every Update and resets only in Clear, giving each update a unique,
        /// increasing position.
        /// </summary>
        private long timer_ = 0;
        private readonly long                        capacity_  = 1;
        private          Dictionary<string, byte[]>  cache_     = new Dictionary<string, byte[]>();
        private          SortedDictionary<long, string> cacheOrder_ = new SortedDictionary<long, string>();
        private          Dictionary<string, long>       reverseOrder_ = new Dictionary<string, long>();

        public XBlobCache(long capacity) {
            capacity_ = capacity;
        }
        
        public long Capacity => capacity_;

        public long Count => cacheOrder_.Count;

        /// <summary>
        /// Removing the key first moves an existing key to the newest slot. With capacity 2,
        /// updating a, b, a gives the order b, a; updating c then evicts b.
        /// </summary>
        public void Update(string blobHash, byte[] blob) {
            Remove(blobHash);
            timer_++;
            // Clears any entry already at this counter value, because SortedDictionary.Add throws
            // on a duplicate key.
            cacheOrder_.Remove(timer_);
            cacheOrder_.Add(timer_, blobHash);
            reverseOrder_[blobHash] = timer_;
            cache_[blobHash]        = blob;
            Reduce(capacity_);
        }

        public byte[] Get(string blobHash) {
            if (cache_.TryGetValue(blobHash, out var retVal)) {
                return retVal;
            }
            return null;
        }

        public bool Get(string blobHash, out byte[] retVal) {
            return cache_.TryGetValue(blobHash, out retVal);
        }


        public bool Exists(string blobHash) {
            return cache_.ContainsKey(blobHash);
        }

        public void Reduce(long maxSizeAfterReduction = -1) {
            // A negative argument means reducing down to capacity.
            if (maxSizeAfterReduction < 0) {
                maxSizeAfterReduction = capacity_;
            }
            // Drops the oldest entries from all three maps until Count is within the limit.
            while (cacheOrder_.Count > maxSizeAfterReduction) {
                var firstEntry = cacheOrder_.First();
                var removeKey = firstEntry.Value;
                reverseOrder_.Remove(removeKey);
                cache_.Remove(removeKey);
                cacheOrder_.Remove(firstEntry.Key);
            }
        }

        public void Remove(string blobHash) {
            if (reverseOrder_.TryGetValue(blobHash, out var timer)) {
                cacheOrder_.Remove(timer);
            }
            reverseOrder_.Remove(blobHash);
            cache_.Remove(blobHash);
        }

        public byte[] GetOldest() {
            if (cacheOrder_.Count == 0) {
                return null;
            }
            var firstEntry = cacheOrder_.First();
            return Get(firstEntry.Value);
        }

        public byte[] PopOldest() {
            var retVal = GetOldest();
            if (retVal == null) {
                return null;
            }
            // Reduce(Count - 1) drops exactly one entry: the oldest, which was just returned.
            Reduce(Count - 1);
            return retVal;
        }

        public void Clear()
        {
            cache_.Clear();
            cacheOrder_.Clear();
            reverseOrder_.Clear();
            cache_ = new Dictionary<string, byte[]>();
            cacheOrder_ = new SortedDictionary<long, string>();
            reverseOrder_ = new Dictionary<string, long>();
            timer_ = 0;
        }
    }
}
