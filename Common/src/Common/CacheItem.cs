/*
 * Holds a string with an expiry fixed from FhirSystemTime.Now at creation; Value returns null once
 * that moment has passed.
 */
using System;

namespace Common
{
    internal class CacheItem
    {
        private string _item;
        private DateTimeOffset _expiry;

        public static CacheItem Create(string item, TimeSpan expiry)
        {
            return new CacheItem { _item = item, _expiry = FhirSystemTime.Now().Add(expiry) };
        }

        public string Value => _expiry < FhirSystemTime.Now() ? null : _item;
    }
}
