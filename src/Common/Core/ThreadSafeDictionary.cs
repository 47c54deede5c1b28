using System.Collections.Generic;

namespace MovieMaker.Common.Core
{
    /// <summary>
    /// A dictionary whose every call takes a lock; a missing key reads as default.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> m_items = new Dictionary<TKey, TValue>();

        public void Add(TKey key, TValue value)
        {
            lock (m_items)
            {
                m_items[key] = value;
            }
        }

        public bool Remove(TKey key)
        {
            lock (m_items)
            {
                return m_items.Remove(key);
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                lock (m_items)
                {
                    TValue value;
                    return m_items.TryGetValue(key, out value) ? value : default(TValue);
                }
            }
        }

        public void Clear()
        {
            lock (m_items)
            {
                m_items.Clear();
            }
        }
    }
}
