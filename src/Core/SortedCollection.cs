using System.Collections.Generic;

namespace Carbon.Core.Collections
{
    /// <summary>
    /// Enumerates a list by index.
    /// </summary>
    public struct Enumerator<T>
    {
        private readonly IReadOnlyList<T> mList;
        private int mIndex;

        public Enumerator(IReadOnlyList<T> list)
        {
            mList = list;
            mIndex = -1;
        }

        public T Current => mList[mIndex];

        public bool MoveNext() => ++mIndex < mList.Count;
    }

    /// <summary>
    /// Values kept in the order of their keys (by the keys' default comparer); a key is held once.
    /// </summary>
    public class SortedCollection<TKey, TValue>
    {
        public struct Entry
        {
            public TKey Key;
            public TValue Value;
        }

        private readonly List<Entry> mEntries = new List<Entry>();
        private readonly IComparer<TKey> mComparer = Comparer<TKey>.Default;

        /// <summary>
        /// The number of entries held without growing the storage.
        /// </summary>
        public int Capacity
        {
            get => mEntries.Capacity;
            set => mEntries.Capacity = value;
        }

        /// <summary>
        /// Gets the value of a key (KeyNotFoundException when absent), or adds or replaces it.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                var index = IndexOf(key);
                if (index < 0)
                    throw new KeyNotFoundException();
                return mEntries[index].Value;
            }
            set
            {
                var index = IndexOf(key);
                if (index >= 0)
                    mEntries[index] = new Entry { Key = key, Value = value };
                else
                    mEntries.Insert(~index, new Entry { Key = key, Value = value });
            }
        }

        public bool ContainsKey(TKey key) => IndexOf(key) >= 0;

        public bool Remove(TKey key)
        {
            var index = IndexOf(key);
            if (index < 0)
                return false;
            mEntries.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// The value with the smallest key.
        /// </summary>
        public bool TryPeek(out TValue value)
        {
            value = mEntries.Count > 0 ? mEntries[0].Value : default;
            return mEntries.Count > 0;
        }

        public void Clear() => mEntries.Clear();

        public Enumerator<Entry> GetEnumerator() => new Enumerator<Entry>(mEntries);

        /// <summary>
        /// The key's index, or the bitwise complement of the index where it would go.
        /// </summary>
        private int IndexOf(TKey key)
        {
            int low = 0, high = mEntries.Count - 1;
            while (low <= high)
            {
                var middle = low + ((high - low) >> 1);
                var order = mComparer.Compare(mEntries[middle].Key, key);
                if (order == 0)
                    return middle;
                if (order < 0)
                    low = middle + 1;
                else
                    high = middle - 1;
            }
            return ~low;
        }
    }
}
