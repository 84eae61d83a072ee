using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BrameVo
{
    /// <summary>
    /// Entries expire ttl after their last AddOrUpdate. Expired entries are removed only when read,
    /// so Count can include stale ones.
    /// </summary>
    class TTLCache<TKey, TValue>
    {
        TimeSpan ttl;
        ConcurrentDictionary<TKey, Tuple<TValue, DateTime>> cache = new ConcurrentDictionary<TKey, Tuple<TValue, DateTime>>();

        public TTLCache(TimeSpan ttl)
        {
            this.ttl = ttl;
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            DateTime expiration = DateTime.Now.Add(ttl);
            cache[key] = Tuple.Create(value, expiration);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            Tuple<TValue, DateTime> data;

            if (cache.TryGetValue(key, out data))
            {
                // Only an expiry strictly after now is live, so a zero ttl never yields a hit.
                if (data.Item2 > DateTime.Now)
                {
                    value = data.Item1;
                    return true;
                }
                else
                {
                    // Removes this expired entry only, never one that AddOrUpdate has put in its
                    // place since. Another reader may have removed it first, or a writer replaced
                    // it, which only prints a message.
                    if (!((ICollection<KeyValuePair<TKey, Tuple<TValue, DateTime>>>)cache).Remove(
                            new KeyValuePair<TKey, Tuple<TValue, DateTime>>(key, data)))
                    {
                        Console.WriteLine(String.Format("Unable to remove {0}", key));
                    }
                }
            }

            value = default(TValue);
            return false;
        }

        public int Count()
        {
            return this.cache.Count;
        }
    }
}
