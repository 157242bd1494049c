/*
 * An in-memory store shared by all threads, one per type argument and keyed by string, whose
 * entries stay until RemoveAllExpired runs.
 */
using System;
using System.Collections.Concurrent;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Utilities
{
    public static class EntityBaseCache<T> where T : EntityBase
    {
        private static readonly ConcurrentDictionary<string, T> Items = new ConcurrentDictionary<string, T>();

        public static void Set(string key, T item)
        {
            Items[key] = item;
        }

        public static T Get(string key)
        {
            T item;
            // A missing key gives null rather than an exception.
            return Items.TryGetValue(key, out item) ? item : null;
        }

        public static void RemoveAllExpired()
        {
            foreach (var pair in Items)
            {
                T removed;
                // Removing while enumerating a ConcurrentDictionary is allowed, and an Expiry
                // equal to now already counts as expired.
                if (pair.Value.Expiry <= DateTime.Now)
                {
                    Items.TryRemove(pair.Key, out removed);
                }
            }
        }
    }
}
