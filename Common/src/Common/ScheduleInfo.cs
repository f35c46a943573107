/*
 * Holds a schedule identifier, its display text and a date string whose setter also derives
 * TimeZoneOffset.
 */
using System;

namespace Common
{
    public class ScheduleInfo
    {
        private string _dateStr;
        public string Id { get; set; }
        public string Display { get; set; }
        public string TimeZoneOffset { get; private set; }
        /// <summary>
        /// An empty or unparseable value leaves MinValue, which gives an empty offset. An offset
        /// other than zero or one hour makes the setter throw.
        /// </summary>
        public string DateStr { get { return _dateStr; } set { _dateStr = value; DateTime.TryParse(value, out DateTime timeValue); TimeZoneOffset = timeValue.GetTimeZoneOffset(); } }

        public static ScheduleInfo Create(string id)
        {
            return Create(id, string.Empty, string.Empty);
        }

        public static ScheduleInfo Create(string id, string date, string display)
        {
            return new ScheduleInfo { Id = id, DateStr = date, Display = display };
        }
    }
}
