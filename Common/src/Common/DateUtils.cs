/*
 * Converts between fixed date string layouts (day-first default forms, FHIR ISO forms and a
 * day-month-name form) and DateTime values, and adds throttling and expiry helpers. Every parse
 * goes through DateTime.TryParseExact with AssumeLocal and ignores the success flag, so bad input
 * yields DateTime.MinValue. That value then acts as the "no date" sentinel: nullable converters
 * turn it into null and formatters into null or an empty string. Output goes through
 * ToFormattedDateOrDateTime, which drops the time for local-midnight values, and expiry is
 * measured against FhirSystemTime.Now so the clock can be pinned.
 */
using System;
using System.Globalization;

namespace Common
{
    public static class DateUtils
    {
        
        /// <summary>
        /// FhirToDateTime tries these layouts in turn: whole seconds, tenths, then milliseconds,
        /// each ending in the K zone specifier.
        /// </summary>
        public static readonly string[] FhirDateTimeAllowedFormats = { FhirDateTimeFormatOut, FhirDateTimeToTenthSecond, FhirDateTimeToMillisecond };

        public const string DefaultDateFormat = "dd/MM/yyyy";
        public const string DefaultDateTimeFormat = "dd/MM/yyyy HH:mm";
        public const string LongDateTimeFormat = "dd/MM/yyyy HH:mm:ss";

        public const string FhirDateFormat = "yyyy-MM-dd";
        public const string FhirDateTimeNoTimeZone = "yyyy-MM-ddTHH:mm:ss";
        public const string FhirDateTimeToTenthSecond = "yyyy-MM-ddTHH:mm:ss.fK";
        public const string FhirDateTimeToMillisecond = "yyyy-MM-ddTHH:mm:ss.fffK";
        public const string FhirDateTimeFormatOut = "yyyy-MM-ddTHH:mm:ssK";

        public const string EmisAltDateFormat = "dd-MMM-yyyy";

        /// <summary>
        /// A failed or empty parse gives MinValue, which becomes null here.
        /// </summary>
        public static DateTime? DefaultDateStringToNullableDate(this string defaultDateString)
        {
            var dateTime = DefaultDateStringToDate(defaultDateString);
            return dateTime != DateTime.MinValue ? dateTime : (DateTime?)null;
        }

        public static DateTime DefaultDateStringToDate(this string defaultDateString)
        {
            return DateStringToDate(defaultDateString, DefaultDateFormat);
        }

        /// <summary>
        /// The caller's format is tried first, then DefaultDateFormat; for example "31/12/2020"
        /// with "dd-MMM-yyyy" matches the fallback and gives "2020-12-31". If neither matches, the
        /// result is null.
        /// </summary>
        public static string DateStringToFhirDate(this string dateString, string format)
        {
            return DateStringToDate(dateString, new[] { format, DefaultDateFormat }).ToFhirDateString();
        }
        public static DateTime FhirDateToDate(this string fhirDate)
        {
            return DateStringToDate(fhirDate, FhirDateFormat);
        }

        /// <summary>
        /// AssumeLocal yields a Local kind, so the implicit conversion takes the local offset;
        /// MinValue is mapped to null before that.
        /// </summary>
        public static DateTimeOffset? FhirDateToDateTimeOffset(this string fhirDate)
        {
            var dateTime = DateStringToDate(fhirDate, FhirDateFormat);
            return dateTime != DateTime.MinValue ? dateTime : (DateTimeOffset?)null;
        }

        private static DateTime DateStringToDate(this string dateString, string[] formats)
        {
            DateTime.TryParseExact(dateString, formats, null, DateTimeStyles.AssumeLocal, out DateTime dateTime);
            return dateTime;
        }

        /// <summary>
        /// Before parsing, the input is passed through ToMaxLength using the format's length.
        /// </summary>
        private static DateTime DateStringToDate(this string dateString, string format)
        {
            DateTime.TryParseExact(dateString.ToMaxLength(format.Length), format, null, DateTimeStyles.AssumeLocal, out DateTime dateTime);
            return dateTime;
        }
        /// <summary>
        /// The input's shape picks the parser. Null gives MinValue, and a string of exactly ten
        /// characters such as "2021-05-04" is parsed as a date-only FHIR value. Anything else must
        /// match one of FhirDateTimeAllowedFormats, or it also yields MinValue.
        /// </summary>
        public static DateTime FhirToDateTime(this string fhirDateTime)
        {
            if (fhirDateTime == null)
                return DateTime.MinValue;

            if (fhirDateTime.Length == 10)
                return fhirDateTime.FhirDateToDate();

            DateTime.TryParseExact(fhirDateTime, FhirDateTimeAllowedFormats, null, DateTimeStyles.AssumeLocal, out DateTime dateTime);
            return dateTime;
        }
        /// <summary>
        /// An empty date gives null, and an empty time returns the date string unparsed. Otherwise
        /// date and time are joined with "T", parsed and re-rendered. A local-midnight result
        /// therefore comes back as a date only, and an unparseable pair comes back as null.
        /// </summary>
        public static string FhirConcatDateAndTime(this string dateString, string timeString)
        {
            if (string.IsNullOrEmpty(dateString)) dateString = null;
            return dateString == null || string.IsNullOrEmpty(timeString) ? dateString : string.Format("{0}T{1}", dateString, timeString).FhirToDateTime().ToFhirDateOrDateTime();
        }


        public static DateTime DefaultDateTimeStringToDateTime(this string dateString, string timeString)
        {
            if (string.IsNullOrEmpty(dateString))
                return DateTime.MinValue;

            return string.IsNullOrEmpty(timeString) ? dateString.DefaultDateStringToDate() : string.Format("{0} {1}", dateString, timeString).DefaultDateTimeStringToDateTime();
        }

        private static DateTime DefaultDateTimeStringToDateTime(this string defaultDateTimeString)
        {
            return defaultDateTimeString.ToMaxLength(DefaultDateTimeFormat.Length).DateTimeStringToDateTime(DefaultDateTimeFormat);
        }

        private static DateTime DateTimeStringToDateTime(this string dateString, string format)
        {
            DateTime.TryParseExact(dateString, format, null, DateTimeStyles.AssumeLocal, out DateTime dateTime);
            return dateTime;
        }

        /// <summary>
        /// End is preferred, and start is used only when end is null or unparseable. If neither
        /// parses, the result is an empty string rather than null.
        /// </summary>
        public static string FhirEndOrStartToFormattedDateOrDateTime(string start, string end, string format)
        {
            var dateTime = FhirToDateTime(end);
            if (dateTime == DateTime.MinValue) dateTime = FhirToDateTime(start);
            return dateTime != DateTime.MinValue ? dateTime.ToFormattedDateOrDateTime(format) : string.Empty;
        }


        public static string ConvertDefaultDateToFhirDate(this string defaultDateString)
        {
            return DefaultDateStringToDate(defaultDateString).ToFhirDateString();
        }

        /// <summary>
        /// The full "dd/MM/yyyy HH:mm:ss" layout is tried first, then the date alone. A value at
        /// local midnight, such as "04/05/2021 00:00:00", is emitted as a FHIR date only.
        /// </summary>
        public static string ConvertLongDateTimeToFhirDate(this string longDateTimeString)
        {
            var dateTime = LongDateTimeStringToDateTime(longDateTimeString);
            return (dateTime == DateTime.MinValue ? longDateTimeString.DefaultDateStringToDate() : dateTime).ToFhirDateOrDateTime();
        }

        private static DateTime LongDateTimeStringToDateTime(this string longDateTimeString)
        {
            return longDateTimeString.ToMaxLength(LongDateTimeFormat.Length).DateTimeStringToDateTime(LongDateTimeFormat);
        }

        public static string FhirDateToAltDateString(this string fhirDate, string format)
        {
            return fhirDate.FhirDateToDate().ToFormattedDateString(format);
        }

        public static string ConvertFhirDateToDefaultDate(this string fhirDate)
        {
            return fhirDate.FhirDateToDate().ToDefaultDateString();
        }

        public static string ToFhirDateOrDateTime(this DateTime dateTime)
        {
            return dateTime.ToFormattedDateOrDateTime(FhirDateTimeFormatOut);
        }

        /// <summary>
        /// The full date-time is written only when the value is not local midnight and the format
        /// length differs from ten. Otherwise a date-only string is produced, using the format
        /// passed through ToMaxLength with DefaultDateFormat's length. MinValue takes the date
        /// branch and so returns null.
        /// </summary>
        private static string ToFormattedDateOrDateTime(this DateTime dateTime, string format)
        {
            return !dateTime.IsLocalMidnight() && format.Length != DefaultDateFormat.Length ? dateTime.ToFormattedDateTimeString(format) : dateTime.ToFormattedDateString(format.ToMaxLength(DefaultDateFormat.Length));
        }

        /// <summary>
        /// UTC values never count as midnight, so a UTC 00:00 keeps its time and zone.
        /// </summary>
        private static bool IsLocalMidnight(this DateTime dateTime)
        {
            return dateTime.Kind != DateTimeKind.Utc && dateTime.TimeOfDay == TimeSpan.Zero;
        }

        public static string ToFhirDateString(this DateTime date)
        {
            return date.ToFormattedDateString(FhirDateFormat);
        }

        /// <summary>
        /// A null offset becomes default(DateTimeOffset), whose DateTime is MinValue, so the result
        /// is null.
        /// </summary>
        public static string ToFhirDateString(this DateTimeOffset? dateTimeOffset)
        {
            return dateTimeOffset.GetValueOrDefault().DateTime.ToFhirDateString();
        }

        public static string ToDefaultDateString(this DateTimeOffset? dateTimeOffset)
        {
            return dateTimeOffset.GetValueOrDefault().DateTime.ToDefaultDateString();
        }

        public static string ToDefaultDateString(this DateTime date)
        {
            return date.ToFormattedDateString(DefaultDateFormat);
        }

        private static string ToFormattedDateString(this DateTime dateTime, string format)
        {
            return dateTime != DateTime.MinValue ? dateTime.ToString(format) : null;
        }

        public static string ToLongDateTimeString(this DateTime dateTime)
        {
            return dateTime.ToFormattedDateTimeString(LongDateTimeFormat);
        }

        /// <summary>
        /// Unspecified kinds are relabelled Local first, so a K specifier emits the local offset
        /// instead of nothing.
        /// </summary>
        private static string ToFormattedDateTimeString(this DateTime dateTime, string format)
        {
            var localTime = dateTime.AssumeUnspecifiedDateTimeKindIsLocal();
            return localTime != DateTime.MinValue ? localTime.ToString(format) : null;
        }

        private static DateTime AssumeUnspecifiedDateTimeKindIsLocal(this DateTime dateTime)
        {
            return dateTime.Kind != DateTimeKind.Unspecified ? dateTime : DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
        }

        public static DateTimeOffset? ToNullableDateTimeOffset(this DateTime date)
        {
            return date == DateTime.MinValue ? null : (DateTimeOffset?)new DateTimeOffset(date);
        }


        /// <summary>
        /// Elapsed time is truncated to whole seconds. For example, a period of 5 with 3.7 s
        /// elapsed gives (5 - 3) * 1000 = 2000 ms, and 5 or more whole seconds gives 0.
        /// </summary>
        public static int ThrottleWait(DateTime lastThrottle, DateTime now, int periodSeconds)
        {
            long seconds = (long)(now - lastThrottle).TotalSeconds;
            return seconds <= periodSeconds ? (int)(periodSeconds - seconds) * 1000 : 0;
        }

        public static DateTime Throttle(DateTime lastThrottle, DateTime now, int periodSeconds)
        {
            var waitTime = ThrottleWait(lastThrottle, now, periodSeconds);
            if (waitTime > 0)
                System.Threading.Thread.Sleep(waitTime);

            return DateTime.Now;
        }

        /// <summary>
        /// Null counts as expired. Otherwise the whole days between now and the date, both in UTC,
        /// must exceed activeDays. With the default 61, a date 61 days and 23 hours old is still
        /// active.
        /// </summary>
        public static bool IsExpired(this DateTimeOffset? date, int activeDays = 61)
        {
            return !date.HasValue || (FhirSystemTime.Now().UtcDateTime - date.GetValueOrDefault().UtcDateTime).Days > activeDays;
        }

        /// <summary>
        /// An empty or unparseable FHIR date becomes null and so counts as expired.
        /// </summary>
        public static bool IsExpired(this string fhirdate, int activeDays = 61)
        {
            return fhirdate.FhirDateToDateTimeOffset().IsExpired(activeDays);
        }
    }
}
