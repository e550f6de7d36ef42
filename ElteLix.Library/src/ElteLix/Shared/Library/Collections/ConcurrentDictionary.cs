/*
 * Wraps a Dictionary so that each operation runs under a lock on that dictionary, making each
 * single call atomic across threads. Missing keys do not throw: the indexer and Take return
 * default(T), and Remove returns false. Two separate calls, such as ContainsKey followed by the
 * indexer, are not atomic together; Take reads and removes in one locked step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.Shared.Library.Collections
{
    public class ConcurrentDictionary<K, T>
    {
        private Dictionary<K, T> dictionary;
        public ConcurrentDictionary()
        {
            dictionary = new Dictionary<K, T>();
        }

        public void Add(K key, T value)
        {
            lock (dictionary)
            {
                // An existing key has its value replaced, so duplicates never throw; a null key
                // still throws from the underlying Dictionary.
                if (!dictionary.ContainsKey(key))
                {
                    dictionary.Add(key, value);
                }
                else
                {
                    dictionary[key] = value;
                }
            }
        }

        public bool Remove(K Key)
        {
            bool removed;
            lock (dictionary)
            {
                if (dictionary.ContainsKey(Key))
                {
                    removed = dictionary.Remove(Key);
                }
                else
                {
                    removed = false;
                }
            }
            return removed;
        }

        public bool ContainsKey(K key)
        {
            bool containsKey;
            lock (dictionary)
            {
                containsKey = dictionary.ContainsKey(key);
            }
            return containsKey;
        }

        public T this[K Key]
        {
            get
            {
                // A missing key gives default(T), which cannot be told apart from a stored default
                // value. There is no setter, so writes go through Add.
                T value = default(T);
                lock (dictionary)
                {
                    if (dictionary.ContainsKey(Key))
                    {
                        value = dictionary[Key];
                    }
                }
                return value;
            }
        }

        public T Take(K Key)
        {
            T value;
            lock (dictionary)
            {
                if (dictionary.ContainsKey(Key))
                {
                    value = dictionary[Key];
                    dictionary.Remove(Key);
                }
                else
                {
                    value = default(T);
                }
            }
            return value;
        }

        public IEnumerable<T> Where(Func<KeyValuePair<K, T>, bool> selector)
        {
            // Matches are copied into a list while the lock is held, so the selector runs under
            // the lock and the caller gets a snapshot that later changes do not affect.
            List<T> items = new List<T>();
            lock (dictionary)
            {
                items.AddRange(dictionary.Where(selector).Select(keyPair => keyPair.Value));
            }
            return items;
        }

        public int Count
        {
            get
            {
                int count = 0;
                lock (dictionary)
                {
                    count = dictionary.Count;
                }
                return count;
            }
        }
    }
}
