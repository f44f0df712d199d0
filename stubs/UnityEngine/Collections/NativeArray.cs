// Stand-in for Unity.Collections' NativeArray<T>: a read view over managed data (Length, indexer).

namespace Unity.Collections
{
    /// <summary>A fixed-length array of values, as handed out by texture and GPU readbacks.</summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] m_Items;

        internal NativeArray(T[] items)
        {
            m_Items = items ?? new T[0];
        }

        /// <summary>Number of elements.</summary>
        public int Length => m_Items == null ? 0 : m_Items.Length;

        /// <summary>Element at <paramref name="index"/>.</summary>
        public T this[int index]
        {
            get { return m_Items[index]; }
            set { m_Items[index] = value; }
        }
    }
}
