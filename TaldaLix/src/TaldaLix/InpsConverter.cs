/*
 * Helpers shared by the converters. Create picks the FHIR version, and the extension methods
 * normalise dates, build encounters, attach entries with a fallback date and choose a care
 * provider. They also decide whether a prescription has expired. That check combines an inactive
 * flag, a repeat-until or event date, and issue counts tested against a 61-day and a 366-day
 * window.
 */
using System;
using System.Collections.Generic;
using Common;
using TaldaLix.Fhir1;
using TaldaLix.Fhir3;
using PatientGateway;

namespace TaldaLix
{
    public static class InpsConverter
    {
        public const string ProfileName = "Inps";
        public const string DefaultEncounterType = "Other";

        public const string PatientIdScheme = "http://www.inps.co.uk/MIG/ResponsePatient/Identity";
        public const string PatientRegistrationScheme = "http://www.inps.co.uk/MIG/ResponsePatient/RegistrationStatus";
        public const string SessionIdentifierScheme = "http://www.inps.co.uk/MIG/AppointmentSession/Id";
        public const string PriorityExtension = "http://www.inps.co.uk/MIG/Record/Priority";
        public const string ProblemNameExtension = "http://www.inps.co.uk/MIG/Record/ProblemName";


        public static IInpsConverter Create(string fhir)
        {
            // The match ignores case; null or any other string falls back to InpsConverter1.
            if (fhir?.ToLowerInvariant() == "stu3") //STU3
            {
                return InpsConverter3.Create();
            }
            return InpsConverter1.Create();
        }


        public static DateTimeOffset? FhirDateTimeOffset(this FlexibleDate flexibleDate) =>
            flexibleDate?.Value.ToNullableDateTimeOffset();

        public static string FhirDateString(this FlexibleDate flexibleDate) =>
            flexibleDate?.Value.ToFhirDateString();

        public static string FhirDateOrDateTimeString(this FlexibleDate flexibleDate) =>
            flexibleDate?.Value.ToFhirDateOrDateTime();

        /// <summary>
        /// When start gives DateTime.MinValue, the end value moves into start and end becomes
        /// MinValue, so an encounter with only an end date starts at that date. When both give
        /// MinValue, the start is today.
        /// </summary>
        public static IEntry CreateEncounter(this IObjectFactory factory, string start, string end)
        {
            var s = start.FhirToDateTime();
            var e = end.FhirToDateTime();

            if (s == DateTime.MinValue)
            {
                s = e;
                e = DateTime.MinValue;
            }

            if (s == DateTime.MinValue)
            {
                s = DateTime.Today;
            }

            return factory.Encounter(DefaultEncounterType, s, e);
        }

        public static FlexibleDate ToFlexibleDate(this string fhirDate) =>
            FlexibleDate.Create(fhirDate.FhirDateToDate(), DatePrecision.Day);

        /// <summary>
        /// Takes the offset's own clock time through DateTime, dropping the offset, always at day
        /// precision; a null input gives null.
        /// </summary>
        public static FlexibleDate ToFlexibleDate(this DateTimeOffset? dateTimeOffset) =>
            dateTimeOffset.HasValue ? FlexibleDate.Create(dateTimeOffset.Value.DateTime, DatePrecision.Day) : null;


        /// <summary>
        /// A null entry is skipped. Otherwise an entry with no EventDate is itself changed to take
        /// encounterDate, which may also be null.
        /// </summary>
        public static void AddEntry(this ICollection<IEntry> list, IEntry entry, FlexibleDate encounterDate = null)
        {
            if (entry == null)
            {
                return;
            }

            if (entry.EventDate == null)
            {
                entry.EventDate = encounterDate;
            }
            list.Add(entry);
        }


        public static FlexibleDate EndTime(this IAppointment appointment) =>
            appointment.AppointmentTime != null
                ? FlexibleDate.Create(appointment.AppointmentTime.Value.AddMinutes(appointment.DurationMinutes))
                : null;

        /// <summary>
        /// Prefers UsualGp, then RegisteredGp; when both are null or empty the result is null
        /// rather than an empty string.
        /// </summary>
        public static string CareProvider(this IPatient patient)
        {
            var careProvider = patient.UsualGp;
            if (string.IsNullOrEmpty(careProvider))
            {
                careProvider = patient.RegisteredGp;
            }

            if (!string.IsNullOrEmpty(careProvider))
            {
                return careProvider;
            }

            return null;
        }

        /// <summary>
        /// Returns true when the entry counts as expired. An inactive repeat returns false with
        /// isInactiveMaster set. A repeat is judged by RepeatUntilDate and anything else by
        /// EventDate. With no date, a non-repeat counts as expired and a repeat falls back to
        /// CourseCompleted.
        /// </summary>
        public static bool PrescriptionExpiryInfo(this IEntry entry, out bool isInactiveMaster)
        {
            isInactiveMaster = false;
            var prescription = entry as IRepeatPrescription;
            if (prescription != null && prescription.Inactive)
            {
                isInactiveMaster = true;
                return false;
            }

            var lastIssue = prescription != null
                ? prescription.RepeatUntilDate.FhirDateTimeOffset()
                : entry?.EventDate.FhirDateTimeOffset();

            if (!lastIssue.HasValue)
            {
                return prescription == null || prescription.CourseCompleted();
            }

            return lastIssue.IsExpired();
        }

        /// <summary>
        /// Counts whole days between FhirSystemTime.Now() and the date, both in UTC, and expires
        /// only when the count is above activeDays. With the default of 61, a date 61 days back is
        /// still active and 62 days back is expired; no date counts as expired.
        /// </summary>
        private static bool IsExpired(this DateTimeOffset? date, int activeDays = 61)
        {
            if (!date.HasValue)
            {
                return true;
            }

            var days = (FhirSystemTime.Now().UtcDateTime - date.Value.UtcDateTime).Days;
            return days > activeDays;
        }

        /// <summary>
        /// Starts from issues reaching MaxIssues, so 3 of 3 counts as complete. A complete course
        /// whose last issue is within 61 days is reopened, and an incomplete one whose last issue
        /// is over 366 days old is closed. Without a last issue date, the count alone decides.
        /// </summary>
        private static bool CourseCompleted(this IRepeatPrescription prescription)
        {
            var isCompleted = ((prescription?.Issues ?? 0) >= (prescription?.MaxIssues ?? 0));
            var lastDate = prescription?.LastIssueDate?.FhirDateTimeOffset();
            if (lastDate == null)
            {
                return isCompleted;
            }

            if (isCompleted && !lastDate.IsExpired())
            {
                isCompleted = false;
            }

            if (!isCompleted && lastDate.IsExpired(366))
            {
                isCompleted = true;
            }
            return isCompleted;
        }

        public static bool IsEmpty(this ReadCodedItem readCodedItem) =>
            readCodedItem == null ||
            (string.IsNullOrEmpty(readCodedItem.Code) && string.IsNullOrEmpty(readCodedItem.Description));
    }
}
