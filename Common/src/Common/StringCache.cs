/*
 * Holds a process-wide cache of strings keyed by a context and a key joined as "context|key", each
 * entry with an expiry that defaults to one hour. The cache starts disabled; while disabled, Get
 * returns null and Add does nothing, so callers must set Enabled to true first. Every Get, Add and
 * Count first sweeps out expired entries, treating an entry as expired when its Value comes back
 * null. Turning the cache off clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
  public sealed class StringCache
  {
    private static readonly StringCache Singleton = new StringCache();
    private readonly Dictionary<string, CacheItem> _cache;
    private readonly TimeSpan _defaultExpiry;
    private bool _disabled;

    private StringCache()
    {
      _cache = new Dictionary<string, CacheItem>();
      _defaultExpiry = new TimeSpan(1, 0, 0);

      _disabled = true;
    }

    public static bool Enabled
    {
      get { return !Singleton._disabled; }

      set
      {
        // Because _disabled is the inverse of Enabled, this is true only when the requested state
        // differs from the current one, so setting the same value again is a no-op and keeps the
        // entries.
        if (value == Singleton._disabled)
        {
          Singleton._disabled = !value;

          if (Singleton._disabled)
          {
            Reset();
          }
        }
      }
    }

    public static string Get(string context, string key)
    {
      return Get(CacheId(context, key));
    }

    private static string Get(string cacheId)
    {
      if (Singleton._disabled || cacheId == null)
      {
        return null;
      }

      RemoveExpired();

      return GetValue(cacheId);
    }

    private static string GetValue(string cacheId)
    {
      CacheItem item;
      if (!Singleton._cache.TryGetValue(cacheId, out item))
      {
        return null;
      }

      return item.Value;
    }

    public static void Add(string context, string key, string item)
    {
      Add(CacheId(context, key), item);
    }

    public static void Add(string context, string key, string item, TimeSpan expiry)
    {
      Add(CacheId(context, key), item, expiry);
    }

    private static void Add(string cacheId, string item)
    {
      Add(cacheId, item, Singleton._defaultExpiry);
    }

    private static void Add(string cacheId, string item, TimeSpan expiry)
    {
      // A null id comes from an empty context or key, so such an Add is silently dropped, just as
      // Get returns null for it.
      if (Singleton._disabled || cacheId == null)
      {
        return;
      }

      RemoveExpired();

      // If the item is already cached delete it first, so that we get replaced with the new one
      if (Singleton._cache.ContainsKey(cacheId))
      {
        Singleton._cache.Remove(cacheId);
      }

      // Add to the cache
      Singleton._cache.Add(cacheId, CacheItem.Create(item, expiry));
    }

    /// <summary>
    /// Context "drug" and key "42" give "drug|42"; a null or empty context or key gives null, which
    /// Get and Add treat as a miss and a no-op.
    /// </summary>
    private static string CacheId(string context, string key)
    {
      if (string.IsNullOrEmpty(context) || string.IsNullOrEmpty(key))
      {
        return null;
      }

      return $"{context}|{key}";
    }

    public static int Count
    {
      get
      {
        RemoveExpired();

        return Singleton._cache.Count;
      }
    }

    private static void RemoveExpired()
    {
      // Matching keys are copied into a list before any removal, so the dictionary is not changed
      // while its Keys are still being enumerated.
      foreach (var item in Singleton._cache.Keys.Where(HasExpired).ToList())
      {
        Singleton._cache.Remove(item);
      }
    }

    private static bool HasExpired(string cacheId)
    {
      return GetValue(cacheId) == null;
    }

    public static void Reset()
    {
      Singleton._cache.Clear();
    }
  }
}
