/*
 * Wraps a Dictionary so that each read, write, removal and key listing runs under one private
 * lock, letting several threads share it. A sequence of separate calls is not atomic as a whole.
 */
using System.Collections.Generic;
using System.Collections;

namespace Renmera.Common
{
    public class ThreadSafeDictionary<TKey, TValue>
    {
        private readonly object _Padlock = new object();
        private readonly Dictionary<TKey, TValue> _Dictionary = new Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get
            {
                lock (_Padlock)
                {
                    // A missing key yields default(TValue), such as null or 0, instead of
                    // throwing, so a stored default looks the same as an absent key.
                    if (!_Dictionary.ContainsKey(key))
                        return default(TValue);
                    return _Dictionary[key];
                }
            }

            set
            {
                lock (_Padlock)
                {
                    _Dictionary[key] = value;
                }
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (_Padlock)
            {
                return _Dictionary.TryGetValue(key, out value);
            }
        }

        public bool Remove(TKey key)
        {
            lock (_Padlock)
            {
                return _Dictionary.Remove(key);
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                lock (_Padlock)
                {
                    // Returns a copied list, so callers can enumerate the keys outside the lock
                    // while other threads change the dictionary.
                    return new List<TKey>(_Dictionary.Keys);
                }
            }
        }


    }
}
