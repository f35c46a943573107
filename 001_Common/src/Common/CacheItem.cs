using System;

namespace Common
{
    internal class CacheItem
    {
        private string _item;
        private DateTimeOffset _expiry;

        public static CacheItem Create(string item, TimeSpan expiry)
        {
            var cacheItem = new CacheItem { _item = item, _expiry = FhirSystemTime.Now().Add(expiry) };

            return cacheItem;
        }

        public string Value => _expiry < FhirSystemTime.Now() ? null : _item;
    }
}
