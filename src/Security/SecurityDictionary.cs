/*
 * Wraps a Dictionary so that reads run under a shared read lock and writes under an exclusive
 * write lock. Keys, Values and both enumerators return copies made while the lock is held, so
 * callers iterate a snapshot without holding the lock and later writes don't show in it. Each call
 * locks on its own, so a ContainsKey followed by an indexer read is two separate steps, not one
 * atomic one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DuckEmulator.Security
{
    public sealed class SecurityDictionary<TKey, TValue>
        : IDictionary<TKey, TValue>, IDisposable
    {
        private readonly Dictionary<TKey, TValue> _inner;
        /// <summary>
        /// Guards every access to _inner; Dispose disposes it, after which any member that locks
        /// throws ObjectDisposedException.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        public SecurityDictionary()
        {
            _inner = new Dictionary<TKey, TValue>();
        }

        public SecurityDictionary(int capacity)
        {
            _inner = new Dictionary<TKey, TValue>(capacity);
        }

        public SecurityDictionary(SecurityDictionary<TKey, TValue> original)
        {
            // Copies the original's entries into a new inner dictionary; the copy gets its own
            // lock and is independent afterwards.
            _inner = new Dictionary<TKey, TValue>(original);
        }

        #region IDisposable Members

        public void Dispose()
        {
            _lock.Dispose();
        }

        #endregion

        #region IDictionary<TKey,TValue> Members

        public int Count
        {
            get
            {
                using (_lock.ReadLock())
                {
                    return _inner.Count;
                }
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Clear()
        {
            using (_lock.WriteLock())
            {
                _inner.Clear();
            }
        }

        /// <summary>
        /// Dictionary Add throws on an existing key; the using block still releases the write lock.
        /// </summary>
        public void Add(TKey Key, TValue Value)
        {
            using (_lock.WriteLock())
            {
                _inner.Add(Key, Value);
            }
        }

        /// <summary>
        /// Discards whether the key existed, so a missing key is a no-op; the explicit interface
        /// Remove below returns that result.
        /// </summary>
        public void Remove(TKey Key)
        {
            using (_lock.WriteLock())
            {

                _inner.Remove(Key);
                
            }
        }

        public bool ContainsKey(TKey Key)
        {
            using (_lock.ReadLock())
            {
                return _inner.ContainsKey(Key);
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                using (_lock.ReadLock())
                {
                    // This is a new list, so edits to it don't reach the dictionary.
                    return new List<TKey>(_inner.Keys);
                }
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                using (_lock.ReadLock())
                {
                    return new List<TValue>(_inner.Values);
                }
            }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            using (_lock.ReadLock())
            {
                // The whole dictionary is copied under the read lock, which is released on return;
                // enumeration then runs over the copy, costing one full copy per foreach.
                return new Dictionary<TKey, TValue>(_inner).GetEnumerator();
            }
        }

        public TValue this[TKey Key]
        {
            get
            {
                using (_lock.ReadLock())
                {
                    // Throws KeyNotFoundException for an absent key, which QuestManager's lookups
                    // catch and turn into null; the setter adds or overwrites, whereas Add throws.
                    return _inner[Key];
                }
            }
            set
            {
                using (_lock.WriteLock())
                {
                    _inner[Key] = value;
                }
            }
        }

        bool IDictionary<TKey, TValue>.Remove(TKey key)
        {
            using (_lock.WriteLock())
            {
                return _inner.Remove(key);
            }
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            using (_lock.ReadLock())
            {
                return new Dictionary<TKey, TValue>(_inner).GetEnumerator();
            }
        }

        #endregion


        public bool TryGetValue(TKey key, out TValue value)
        {
            using (_lock.ReadLock())
            {
                return _inner.TryGetValue(key, out value);
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            using (_lock.ReadLock())
            {
                // Casting to ICollection reaches Dictionary's explicit pair methods; Contains and
                // Remove below match an entry only when both key and value are equal.
                ICollection<KeyValuePair<TKey, TValue>> Pairs = _inner;
                Pairs.CopyTo(array, arrayIndex);
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            using (_lock.WriteLock())
            {
                _inner.Add(item.Key, item.Value);
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            using (_lock.ReadLock())
            {
                ICollection<KeyValuePair<TKey, TValue>> Pairs = _inner;
                return Pairs.Contains(item);
            }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            using (_lock.WriteLock())
            {
                ICollection<KeyValuePair<TKey, TValue>> Pairs = _inner;
                return Pairs.Remove(item);
            }
        }
    }
}
