using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DuckEmulator.Utilities;

namespace DuckEmulator.Security
{
    /// <summary>
    /// List wrapper whose members each take a ReaderWriterLockSlim: reads share the lock, writes
    /// are exclusive. Compound steps such as Contains then Add are not atomic across calls.
    /// </summary>
    public sealed class SecurityList<T> : IList<T>
    {
        public SecurityList()
        {
            _inner = new List<T>();
        }

        public SecurityList(int capacity)
        {
            _inner = new List<T>(capacity);
        }

        public SecurityList(SecurityList<T> original)
        {
            // Copies the other list under that list's read lock, so its count and items agree.
            using (original._lock.ReadLock())
            {
                _inner = new List<T>(original._inner);
            }
        }

        /// <summary>
        /// Frees only the lock; the class does not declare IDisposable, so a using block will not
        /// call this.
        /// </summary>
        public void Dispose()
        {
            _lock.Dispose();
        }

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

        public T this[int index]
        {
            get
            {
                using (_lock.ReadLock())
                {
                    return _inner[index];
                }
            }
            set
            {
                using (_lock.WriteLock())
                {
                    _inner[index] = value;
                }
            }
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            // Returns an enumerator over a copy made under the read lock, so later changes never
            // invalidate a running foreach.
            using (_lock.ReadLock())
            {
                // optimization, we use a clone of the original enumerator
                // That way we don't need to retake the lock for each item unlocking just after the enumerator created
                return new List<T>(_inner).GetEnumerator();
            }
        }

        public void Add(T item)
        {
            using (_lock.WriteLock())
            {
                _inner.Add(item);
            }
        }

        public void Clear()
        {
            using (_lock.WriteLock())
            {
                _inner.Clear();
            }
        }

        public bool Contains(T item)
        {
            using (_lock.ReadLock())
            {
                return _inner.Contains(item);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            using (_lock.ReadLock())
            {
                _inner.CopyTo(array, arrayIndex);
            }
        }

        public bool Remove(T item)
        {
            using (_lock.WriteLock())
            {
                return _inner.Remove(item);
            }
        }

        /// <summary>
        /// Same snapshot as the generic enumerator; this non-generic one is what a foreach over a
        /// SecurityList variable binds to.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            // read locks are used to allow read access from different threads
            using (_lock.ReadLock())
            {
                // optimization, we use a clone of the original enumerator
                // That way we don't need to retake the lock for each item unlocking just after the enumerator created
                return new List<T>(_inner).GetEnumerator();
            }
        }

        public int IndexOf(T item)
        {
            using (_lock.ReadLock())
            {
                return _inner.IndexOf(item);
            }
        }

        public void Insert(int index, T item)
        {
            using (_lock.WriteLock())
            {
                _inner.Insert(index, item);
            }
        }

        public void RemoveAt(int index)
        {
            using (_lock.WriteLock())
            {
                _inner.RemoveAt(index);
            }
        }

        public ReadOnlyCollection<T> AsReadOnly()
        {
            using (_lock.ReadLock())
            {
                // The wrapper reads through this list live rather than holding a copy, so later
                // changes show through it.
                return new ReadOnlyCollection<T>(this);
            }
        }

        public void ForEach(Action<T> action)
        {
            // WriteLock used cause operation is unknown
            using (_lock.WriteLock())
            {
                foreach (var item in _inner)
                {
                    action(item);
                }
            }
        }

        public bool Exists(Predicate<T> match)
        {
            // The predicate runs under the read lock, so it must not write to this list.
            using (_lock.ReadLock())
            {
                foreach (var item in _inner)
                {
                    if (match(item)) return true;
                }
            }
            return false;
        }

        #region Fields
        private readonly List<T> _inner;
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        #endregion
    }
}
