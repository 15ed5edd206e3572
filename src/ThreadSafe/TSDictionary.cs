/*
 * Wraps Dictionary<K,V> so that single operations and whole enumerations run under one Locker. The
 * indexer, Add, Remove, lookups and Count each take the lock for just that call. The Keys and
 * Values views and the enumerators take it when they are created and release it only on Dispose.
 * As a result, a full pass over the contents sees no change from other members of this class.
 * Members are hidden with new rather than overridden, so code holding the object as a plain
 * Dictionary<K,V> calls the unlocked base members.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Janus.ThreadSafe
{
    public class TSDictionary<K,V> : Dictionary<K,V>, IEnumerable<KeyValuePair<K, V>>
    {
        /// <summary>
        /// The single lock used by every member, the nested views and the enumerators; each Acquire
        /// returns a handle that is released when disposed.
        /// </summary>
        Janus.Utils.Locker _locker = new Janus.Utils.Locker();

        public TSDictionary() : base()
        { }

        public TSDictionary(IDictionary<K, V> dictionary) : base(dictionary)
        { }


        public TSDictionary(IEqualityComparer<K> comparer) : base(comparer)
        { }


        public TSDictionary(int capacity) : base(capacity)
        { }

        public TSDictionary(IDictionary<K, V> dictionary, IEqualityComparer<K> comparer)
            : base(dictionary, comparer)
        { }

        public TSDictionary(int capacity, IEqualityComparer<K> comparer) : base(capacity, comparer)
        { }


        /// <summary>
        /// Reads the base count under the lock; the value can change as soon as the lock is
        /// released.
        /// </summary>
        public new int Count
        {
            get
            {
                using (this._locker.Acquire())
                    return base.Count;
            }
        }

        /// <summary>
        /// Each read creates a new TSKeyCollection, which takes the lock in its constructor, so the
        /// caller must Dispose the returned view to release it.
        /// </summary>
        public new TSKeyCollection Keys
        {
            get
            {
                return new TSKeyCollection(this);
            }
        }

        /// <summary>
        /// Like Keys, each read returns a new view that holds the lock until it is disposed.
        /// </summary>
        public new TSValueCollection Values
        {
            get
            {
                return new TSValueCollection(this);
            }
        }


        /// <summary>
        /// The getter copies the value inside the lock and returns it after release. A missing key
        /// throws KeyNotFoundException from the base indexer, and the using block still releases
        /// the lock.
        /// </summary>
        public new V this[K key]
        {
            get
            {
                V rv;
                using (this._locker.Acquire())
                    rv = base[key];
                return rv;
            }
            set
            {
                using (this._locker.Acquire())
                    base[key] = value;
            }
        }
        
        /// <summary>
        /// A duplicate key makes the base Add throw ArgumentException; the lock is released either
        /// way.
        /// </summary>
        public new void Add(K key, V value)
        {
            using (this._locker.Acquire())
                base.Add(key, value);
        }

        public new void Clear()
        {
            using (this._locker.Acquire())
                base.Clear();
        }

        public new bool ContainsKey(K key)
        {
            using (this._locker.Acquire())
                return base.ContainsKey(key);
        }

        public new bool ContainsValue(V value)
        {
            using (this._locker.Acquire())
                return base.ContainsValue(value);
        }

        /// <summary>
        /// Returns the struct enumerator so that foreach over a TSDictionary binds to it directly.
        /// Foreach disposes it at the end, which releases the lock taken when it was created.
        /// </summary>
        public new TSEnumerator GetEnumerator()
        {
            return new TSEnumerator(this);
        }

        /// <summary>
        /// The explicit interface versions box the same TSEnumerator, so IEnumerable consumers also
        /// hold the lock until they dispose the enumerator.
        /// </summary>
        IEnumerator<KeyValuePair<K, V>> IEnumerable<KeyValuePair<K, V>>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public new bool Remove(K key)
        {
            using (this._locker.Acquire())
                return base.Remove(key);
        }

        public new bool TryGetValue(K key, out V value)
        {
            using(this._locker.Acquire())
                return base.TryGetValue(key, out value);
        }

        /// <summary>
        /// Returns a handle on the lock that every member uses; the lock stays held until that
        /// handle is disposed.
        /// </summary>
        public IDisposable Acquire()
        {
            return _locker.Acquire();
        }

        /// <summary>
        /// Read-only view of the keys that holds the dictionary lock from construction until
        /// Dispose. Count, CopyTo and enumeration read the wrapped KeyCollection directly, and
        /// every mutating member throws NotSupportedException.
        /// </summary>
        public class TSKeyCollection : ICollection<K>, IEnumerable<K>, ICollection, IEnumerable, IDisposable
        {
            TSDictionary<K, V> _dict;
            Dictionary<K, V>.KeyCollection _wrapped;
            IDisposable _locker;

            public TSKeyCollection(TSDictionary<K, V> dictionary)
            {
                _dict = dictionary;
                _locker = dictionary.Acquire();
                _wrapped = ((Dictionary<K, V>)dictionary).Keys;
            }

            public void Dispose()
            {
                _locker.Dispose();
            }

            public object SyncRoot
            {
                get { return this._dict; }
            }

            public bool IsSynchronized
            {
                get { return true; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public int Count
            {
                get
                {
                    return _wrapped.Count;
                }
            }

            /// <summary>
            /// The cast means an array that is not a K[] throws InvalidCastException before
            /// anything is copied.
            /// </summary>
            public void CopyTo(Array array, int index)
            {
                _wrapped.CopyTo((K[])array, index);
            }

            public void CopyTo(K[] array, int index)
            {
                _wrapped.CopyTo(array, index);
            }

            public void Add(K item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(K item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(K item)
            {
                // Goes through the dictionary's ContainsKey, which takes the lock itself, rather
                // than searching the wrapped collection.
                return _dict.ContainsKey(item);
            }

            public IEnumerator<K> GetEnumerator()
            {
                return new TSEnumerator(_wrapped, _dict);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new TSEnumerator(_wrapped, _dict);
            }

            /// <summary>
            /// Takes its own lock handle, separate from the view's, before creating the inner
            /// enumerator. Dispose releases that handle and then disposes the inner enumerator.
            /// </summary>
            public struct TSEnumerator : IEnumerator<K>, IEnumerator, IDisposable
            {
                IDisposable _locker;
                Dictionary<K, V>.KeyCollection.Enumerator _enumerator;

                internal TSEnumerator(Dictionary<K, V>.KeyCollection collection, TSDictionary<K,V> dictionary)
                {
                    _locker = dictionary.Acquire();
                    _enumerator = collection.GetEnumerator();
                }

                public K Current
                {
                    get { return _enumerator.Current; }
                }

                object IEnumerator.Current
                {
                    get { return _enumerator.Current; }
                }

                public void Dispose()
                {
                    _locker.Dispose();
                    _enumerator.Dispose();
                }

                public bool MoveNext()
                {
                    return _enumerator.MoveNext();
                }

                /// <summary>
                /// Reset is not supported; to iterate again, get a new enumerator from
                /// GetEnumerator.
                /// </summary>
                public void Reset()
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Value counterpart of TSKeyCollection. The lock is held from construction until Dispose,
        /// and writes throw NotSupportedException. Contains goes through ContainsValue, which scans
        /// every value.
        /// </summary>
        public class TSValueCollection : ICollection<V>, IEnumerable<V>, ICollection, IEnumerable, IDisposable
        {
            TSDictionary<K, V> _dict;
            Dictionary<K, V>.ValueCollection _wrapped;
            IDisposable _locker;

            public TSValueCollection(TSDictionary<K, V> dictionary)
            {
                _dict = dictionary;
                _locker = dictionary.Acquire();
                _wrapped = ((Dictionary<K, V>)dictionary).Values;
            }

            public void Dispose()
            {
                _locker.Dispose();
            }

            public object SyncRoot
            {
                get { return this._dict; }
            }

            public bool IsSynchronized
            {
                get { return true; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }

            public int Count
            {
                get
                {
                    return _wrapped.Count;
                }
            }

            /// <summary>
            /// As with the key view, an array that is not a V[] fails the cast with
            /// InvalidCastException.
            /// </summary>
            public void CopyTo(Array array, int index)
            {
                _wrapped.CopyTo((V[])array, index);
            }

            public void CopyTo(V[] array, int index)
            {
                _wrapped.CopyTo(array, index);
            }

            public void Add(V item)
            {
                throw new NotSupportedException();
            }

            public bool Remove(V item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(V item)
            {
                return _dict.ContainsValue(item);
            }

            public IEnumerator<V> GetEnumerator()
            {
                return new Enumerator(_wrapped, _dict);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new Enumerator(_wrapped, _dict);
            }

            /// <summary>
            /// Works the same way as the key view's TSEnumerator: it takes a lock handle when
            /// created, releases it in Dispose, and does not support Reset.
            /// </summary>
            public struct Enumerator : IEnumerator<V>, IEnumerator, IDisposable
            {
                IDisposable _locker;
                Dictionary<K, V>.ValueCollection.Enumerator _enumerator;

                internal Enumerator(
                    Dictionary<K, V>.ValueCollection collection,
                    TSDictionary<K, V> dictionary)
                {
                    _locker = dictionary.Acquire();
                    _enumerator = collection.GetEnumerator();
                }

                public V Current
                {
                    get { return _enumerator.Current; }
                }

                object IEnumerator.Current
                {
                    get { return _enumerator.Current; }
                }

                public void Dispose()
                {
                    _locker.Dispose();
                    _enumerator.Dispose();
                }

                public bool MoveNext()
                {
                    return _enumerator.MoveNext();
                }

                public void Reset()
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Struct returned by the dictionary's GetEnumerator. It takes a lock handle in its
        /// constructor and releases it in Dispose, so the lock spans the whole foreach over the
        /// key/value pairs.
        /// </summary>
        public struct TSEnumerator : IEnumerator<KeyValuePair<K, V>>,IEnumerator, IDisposable
        {
            Dictionary<K,V>.Enumerator _enumerator;
            IDisposable _locker;

            public TSEnumerator(TSDictionary<K,V> dictionary)
            {
                _locker = dictionary.Acquire();
                _enumerator = ((Dictionary<K, V>)dictionary).GetEnumerator();
            }

            public KeyValuePair<K, V> Current
            {
                get { return _enumerator.Current; }
            }

            object IEnumerator.Current
            {
                get { return _enumerator.Current; }
            }

            public void Dispose()
            {
                _locker.Dispose();
            }

            public bool MoveNext()
            {
                // Adding a new key to the base dictionary between MoveNext calls makes the next
                // MoveNext throw InvalidOperationException.
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                throw new NotImplementedException();
            }
        }
    }
}
