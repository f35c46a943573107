/*
 * Supplies the application clock as a replaceable delegate. SetFixedDateTime pins it to one
 * instant and ResetToDefault restores the live clock. A helper also turns a date's local UTC
 * offset into a FHIR zone suffix.
 */
using System;

namespace Common
{
    public static class FhirSystemTime
    {
        public static Func<DateTimeOffset> Now = () => DateTimeOffset.Now;

        public static void SetFixedDateTime(DateTimeOffset fixedDate)
        {
            Now = () => fixedDate;
        }
        public static void ResetToDefault()
        {
            Now = () => DateTimeOffset.Now;
        }

        /// <summary>
        /// Only zero and one-hour offsets are recognised; MinValue gives an empty string and any
        /// other offset throws.
        /// </summary>
        public static string GetTimeZoneOffset(this DateTime dateTime)
        {
            if (dateTime == DateTime.MinValue)
                return "";
            var timeZone = TimeZone.CurrentTimeZone;
            // Arbitrary time during the day
            var arbitraryTime = dateTime.AddHours(12);
            var timeZoneOffset = timeZone.GetUtcOffset(arbitraryTime).ToString();
            if (timeZoneOffset == "01:00:00") return "+01:00";
            if (timeZoneOffset == "00:00:00") return "Z";  // "Z" is the FHIR code for GMT
            throw new InvalidOperationException("Unexpected UTC offset");
        }

    }
}
