using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.AssetManagement.Library.Collections
{
    /// <summary>
    /// Every member locks the inner dictionary, so single calls are atomic; a ContainsKey followed
    /// by a read is not.
    /// </summary>
    public class ConcurrentDictionary<K, T>
    {
        /// <summary>
        /// Dictionary
        /// </summary>
        private Dictionary<K, T> dictionary;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConcurrentDictionary()
        {
            dictionary = new Dictionary<K, T>();
        }

        /// <summary>
        /// Add a value to the dictionary
        /// </summary>
        public void Add(K key, T value)
        {
            lock (dictionary)
            {
                if (!dictionary.ContainsKey(key))
                {
                    // Add overwrites an existing key instead of throwing.
                    dictionary.Add(key, value);
                }
                else
                {
                    dictionary[key] = value;
                }
            }
        }

        /// <summary>
        /// Remove a value from the dictionary
        /// </summary>
        public bool Remove(K Key)
        {
            lock (dictionary)
            {
                if (dictionary.ContainsKey(Key))
                {
                    return dictionary.Remove(Key);
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Check if a key is contained in the dictionary
        /// </summary>
        public bool ContainsKey(K key)
        {
            lock (dictionary)
            {
                return dictionary.ContainsKey(key);
            }
        }

        /// <summary>
        /// Access an entry in the dictionary
        /// </summary>
        public T this[K Key]
        {
            get
            {
                lock (dictionary)
                {
                    if (dictionary.ContainsKey(Key))
                    {
                        return dictionary[Key];
                    }
                    else
                    {
                        // A missing key gives default(T), which looks the same as a stored default
                        // value.
                        return default(T);
                    }
                }
            }
        }

        /// <summary>
        /// Get and remove a value from the dictionary
        /// </summary>
        public T Take(K Key)
        {
            // Read and removal share one lock, so two callers can never take the same value.
            lock (dictionary)
            {
                if (dictionary.ContainsKey(Key))
                {
                    T t = dictionary[Key];
                    dictionary.Remove(Key);
                    return t;
                }
                else
                {
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Select entries from the dictionary
        /// </summary>
        public IEnumerable<T> Where(Func<KeyValuePair<K,T>,bool> selector)
        {
            // Results are copied under the lock so callers can iterate while others change the
            // dictionary.
            List<T> list = new List<T>();

            // The selector runs while the lock is held and must not call back into this instance.
            lock (dictionary)
            {
                list.AddRange(from keyPair in dictionary.Where(selector)
                              select keyPair.Value);
            }
            return list;
        }

        /// <summary>
        /// Clear the entire dictionary
        /// </summary>
        public void Clear()
        {
            lock (dictionary)
            {
                dictionary.Clear();
            }
        }

        /// <summary>
        /// Get the count of the dictionary
        /// </summary>
        public int Count
        {
            get
            {
                lock (dictionary)
                {
                    return dictionary.Count;
                }
            }
        }        
    }
}
