extern alias stu3;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Fhir3;
using stu3::Hl7.Fhir.Model;
using PatientGateway;

namespace TaldaLix.Fhir3
{
    /// <inheritdoc />
    /// <summary>
    ///     Convert responses for STU3.
    /// </summary>
    public class InpsConverter3 : JsonConverter3, IInpsConverter
    {
        public static IInpsConverter Create()
        {
            return new InpsConverter3();
        }

        /// <inheritdoc />
        /// <summary>
        ///     Convert an array of matched patients to a FHIR Bundle and return as a JSON string.
        /// </summary>
        /// <param name="matchedPatients">->IMatchedPatients</param>
        /// <param name="checkMatchesNhsNumber">
        ///     If the returned patient has a different NhsNumber than the one in the matchedPatient,
        ///     ignore that patient
        /// </param>
        /// <returns>Json FHIR bundle of matched patient resources</returns>
        public string FromMatchedPatients(IPatient[] matchedPatients, string checkMatchesNhsNumber)
        {
            var bundle = FhirUtils3.EmptyBundle(InpsConverter.ProfileName);
            // Patients whose NhsNumber does not match checkMatchesNhsNumber are dropped without
            // notice, so an empty bundle is a valid result when none match.
            foreach (var patient in matchedPatients.Where(p => p.NhsNumber.MatchesNhsNumber(checkMatchesNhsNumber)))
            {
                // Match results carry no managing organisation, so each patient is converted with
                // a null organisation.
                bundle.AddResourceEntry(PatientToFhir3(patient, null));
            }
            return FhirUtils3.ToJson(bundle);
        }

        /// <inheritdoc />
        /// <summary>
        ///     Convert IPatientDetail to a FHIR Bundle and return as a JSON string.
        /// </summary>
        /// <param name="patient"></param>
        /// <param name="organisation">Fhir.Model.Organization</param>
        /// <returns>Json FHIR bundle of patient resource</returns>
        public string FromPatient(IPatient patient, object organisation)
        {
            var bundle = FhirUtils3.EmptyBundle(InpsConverter.ProfileName);
            // A null patient still yields the JSON of an empty bundle rather than null, so callers
            // always get a parseable bundle.
            if (patient == null)
            {
                return FhirUtils3.ToJson(bundle);
            }

            // Anything that is not an STU3 Organization, including null, is treated as no
            // organisation: nothing is added for it.
            var managingOrganisation = organisation as Organization;
            bundle.AddResourceEntry(PatientToFhir3(patient, managingOrganisation));
            if (managingOrganisation != null)
            {
                // The organisation entry is added after the patient, so the patient is always the
                // first entry in the bundle.
                bundle.AddResourceEntry(managingOrganisation);
            }
            return FhirUtils3.ToJson(bundle);
        }

        /// <inheritdoc />
        /// <summary>
        ///     Convert IPatientDetail to a FHIR Bundle and return as a JSON string.
        /// </summary>
        /// <param name="patientDetail"></param>
        /// <param name="organisation">Fhir.Model.Organization</param>
        /// <returns>Json FHIR bundle of patient resource and reasonable set of child detail resources</returns>
        public string FromMedicalRecord(IPatientDetail patientDetail, object organisation)
        {
            var bundle = FhirUtils3.EmptyBundle(InpsConverter.ProfileName);
            if (patientDetail == null)
            {
                return FhirUtils3.ToJson(bundle);
            }

            var managingOrganisation = organisation as Organization;
            bundle.AddResourceEntry(PatientToFhir3(patientDetail.Patient, managingOrganisation));

            // Detail resources go after the patient and before the organisation, so the patient
            // stays the first entry.
            var detailEntries = new Fhir3Entries(patientDetail);
            detailEntries.AddToBundle(bundle);
            if (managingOrganisation != null)
            {
                bundle.AddResourceEntry(managingOrganisation);
            }
            return FhirUtils3.ToJson(bundle);
        }

        /// <inheritdoc />
        /// <summary>
        ///     Convert FHIR resources to an IPatientDetail with a tree of medical records
        /// </summary>
        /// <param name="patient"></param>
        /// <param name="data">Any FHIR resources</param>
        /// <param name="objectFactory"></param>
        /// <param name="operation"></param>
        /// <returns></returns>
        public IPatientDetail ToMedicalRecord(IPatient patient, string data, IObjectFactory objectFactory, string operation)
        {
            // The operation is applied before the emptiness check, so it can reduce a populated
            // bundle to nothing, and the result is then null rather than an empty detail.
            var bundle = data.ToBundle().ApplyOperation(operation);
            if (bundle.Entry.IsNullOrEmpty())
            {
                return null;
            }

            // A bundle that resolves to a single Condition uses the condition path; every other
            // bundle is read as encounter-based entries.
            var singleContent = bundle.GetSingleCondition();
            return singleContent == null
                ? ToPatientDetail(bundle.Entry, patient, objectFactory)
                : ToPatientDetail(singleContent, patient, objectFactory);
        }

        /// <inheritdoc />
        /// <summary>
        ///     Convert Inps appointments to Fhir (auto double-convert) json [Schedule]
        /// </summary>
        /// <param name="appointments"></param>
        /// <param name="user">session user id</param>
        /// <param name="date">session date yyyy-mm-dd</param>
        /// <returns>Fhir ConnectDateTime Bundle of [Schedule]</returns>
        public string ToFhirSchedule(IAppointment[] appointments, string user, string date)
        {
            var bundle = FhirUtils3.EmptyBundle(InpsConverter.ProfileName);
            if (appointments == null || appointments.Length == 0)
            {
                return FhirUtils3.ToJson(bundle);
            }

            // Start is the earliest appointment start, whatever order the array arrives in.
            var ordered = appointments.OrderBy(a => a.AppointmentTime.Value);
            FlexibleDate start = ordered.First().AppointmentTime;
            // End is the latest end time, not the end of the last-starting appointment. For 09:00
            // lasting 60 minutes and 09:30 lasting 10 minutes, the end is 10:00, not 09:40.
            FlexibleDate end = ordered.MaxBy(a => a.EndTime().Value).EndTime();
            // The session id depends only on date and user, so the same user and date always give
            // the same Schedule id and identifier.
            var sessionId = $"{date}|{user}";

            var schedule = new Schedule
            {
                Id = sessionId,
                Identifier = FhirUtils3.CreateBasicIdentifierList(InpsConverter.SessionIdentifierScheme, sessionId),
                Actor = FhirUtils3.SimpleResourceReferenceAsList(user),
                PlanningHorizon = CreatePeriod(start, end)
            };

            bundle.AddResourceEntry(schedule);
            return FhirUtils3.ToJson(bundle);
        }

        /// <inheritdoc />
        /// <summary>
        ///     Convert Inps appointments to Fhir (auto double-convert) json [Appointment]
        /// </summary>
        /// <param name="appointments"></param>
        /// <returns>Fhir ConnectDateTime Bundle of [Appointment]</returns>
        public string ToFhirAppointments(IAppointment[] appointments)
        {
            var bundle = FhirUtils3.EmptyBundle(InpsConverter.ProfileName);
            if (appointments == null || appointments.Length == 0)
            {
                return FhirUtils3.ToJson(bundle);
            }

            // Entries are added in start-time order; OrderBy is stable, so appointments starting
            // at the same time keep their input order.
            var sorted = appointments.OrderBy(a => a.AppointmentTime.Value);
            foreach (var appointment in sorted)
            {
                bundle.AddResourceEntry(AppointmentToFhir(appointment));
            }
            return FhirUtils3.ToJson(bundle);
        }

        /// <summary>
        /// From Inps patient to FHIR Patient resource
        /// </summary>
        /// <param name="patient"></param>
        /// <param name="thisOrganisation"></param>
        /// <returns></returns>
        private static DomainResource PatientToFhir3(IPatient patient, Organization thisOrganisation)
        {
            // The resource id is the NHS number, which is also what appointment participants
            // reference.
            var fhirPatient = new Patient
            {
                Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcPatient),
                Id = patient.NhsNumber,
                Identifier = Fhir3Identifiers(patient),
                Name = FhirUtils3.CreateHumanNameList(patient.Title, patient.Forenames, patient.Surname),
                Gender = FhirUtils3.CreateGender(patient.Gender.ToString()),
                BirthDate = patient.DateOfBirth.ToFhirDateString(),
                Address = FhirAddress(patient.Address),
                Telecom = FhirUtils3.CreateTelecomList(patient.Contacts.HomePhone, patient.Contacts.WorkPhone,
                    patient.Contacts.MobilePhone, patient.Contacts.Email),
                GeneralPractitioner = FhirCareProviderList(patient),
                ManagingOrganization = FhirUtils3.OrganisationReference(thisOrganisation)
            };
            AddRegStatusExtensions(fhirPatient, patient);
            return fhirPatient;
        }

        /// <summary>
        /// Add Inps registration status as a fhir code and range of care-cxn extensions
        /// </summary>
        /// <param name="extendable"></param>
        /// <param name="patient"></param>
        private static void AddRegStatusExtensions(IExtendable extendable, IPatient patient)
        {
            // A null patient or an empty status adds no registration extension at all.
            var status = patient?.RegistrationStatus;
            if (string.IsNullOrEmpty(status))
            {
                return;
            }
            // STU3.Core does not directly support patient-contractStatus extension, so add this CareConnect coding:
            // https://github.com/FirelyTeam/fhir-net-api/blob/v0.94-alpha/src/Hl7.Fhir.Core/Model/STU3/CareConnect-RegularPatientContractDetail-2.cs
            var fhirStatus = FhirUtils3.CreateCodeableConcept(
                InpsConverter.PatientRegistrationScheme, status, status);
            FhirUtils3.AddCareConnectRegistrationExtension(extendable, patient.RegistrationDate.ToFhirDateString(),
                CareConnectRegistrationType(status), fhirStatus, null);
        }

        /// <summary>
        /// First word of upper case character range 'E','IN','P','R','T' or 'O' for other
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private static string CareConnectRegistrationType(string status)
        {
            // Only the first word counts and case is ignored. For example, "Permanent resident"
            // gives "R" and "Immediately necessary" gives "IN"; anything unrecognised gives "O".
            var type = status.FirstWord().ToLowerInvariant();
            switch (type)
            {
                case "emergency": return "E";
                case "immediately": return "IN";
                case "private": return "P";
                case "permanent": return "R";
                case "temporary": return "T";
                default: return "O";
            }
        }

        /// <summary>
        /// From Inps patient to fhir identifiers
        /// </summary>
        /// <param name="patient"></param>
        /// <returns></returns>
        private static List<Identifier> Fhir3Identifiers(IPatient patient)
        {
            return FhirUtils3.CreatePatientIdentifiers(patient.NhsNumber, patient.Id,
                InpsConverter.PatientIdScheme);
        }

        /// <summary>
        /// From Inps address to fhir address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private static List<Address> FhirAddress(IAddress address)
        {
            // Trim drops the joining space when either part is empty. A missing house number gives
            // just the street, and both missing give an empty string.
            var combined = $"{address.HouseNo} {address.Street}".Trim();
            return new List<Address>
            {
                FhirUtils3.CreateAddress(address.HouseName, combined, address.Locality, address.Town, address.County, address.Postcode)
            };
        }

        /// <summary>
        /// Patient general practitioner responsible for patient care
        /// </summary>
        /// <param name="patient"></param>
        /// <returns></returns>
        private static List<ResourceReference> FhirCareProviderList(IPatient patient)
        {
            var careProvider = FhirUtils3.SimpleResourceReference(InpsConverter.CareProvider(patient));
            // A null reference becomes a null list rather than a list holding null, so no empty
            // practitioner entry is written.
            return careProvider == null ? null : new List<ResourceReference> {careProvider};
        }

        /// <summary>
        /// Convert Inps appointment to FHIR appointment
        /// </summary>
        /// <param name="appointment"></param>
        /// <returns></returns>
        private static Appointment AppointmentToFhir(IAppointment appointment)
        {
            // Colons are stripped because a FHIR resource id may not contain them. For example,
            // "12:34" becomes "1234". The unmodified id is kept as the identifier's second value.
            var identifier = appointment.Id.Replace(":", string.Empty);
            return new Appointment
            {
                Id = identifier,
                Identifier = FhirUtils3.CreateIdentifierList("https://dev.inpses.co.uk/vmas/MIG/Appointment/id", identifier, appointment.Id),
                Status = Appointment.AppointmentStatus.Booked,
                Start = appointment.AppointmentTime.FhirDateTimeOffset(),
                End = appointment.EndTime().FhirDateTimeOffset(),
                MinutesDuration = appointment.DurationMinutes,
                Slot = FhirUtils3.IdentifierAsResourceReferenceList(identifier),
                Comment = appointment.Text,
                Participant = CreateParticipantList(appointment.Patient)
            };
        }

        private static List<Appointment.ParticipantComponent> CreateParticipantList(IPatient patient)
        {
            // An appointment without a patient gets no participant list at all.
            return patient == null ? null : new List<Appointment.ParticipantComponent>
            {
                new Appointment.ParticipantComponent
                {
                    Type = new List<CodeableConcept>
                    {
                        FhirUtils3.CreateCodeableConcept(Utils.ParticipationTypeScheme, "ATND", "attender")
                    },
                    Actor = FhirUtils3.ResourceReference(Common.FhirResourceReference.Patient, patient.NhsNumber, patient.FullName)
                }
            };
        }

        /// <summary>
        /// Start time of soonest appointment and end time of latest appointment
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private static Period CreatePeriod(FlexibleDate start, FlexibleDate end)
        {
            // A Period is produced whenever at least one bound is present, so a period may have a
            // start but no end, or the reverse.
            if (start == null && end == null)
            {
                return null;
            }
            return new Period
            {
                Start = start.FhirDateOrDateTimeString(),
                End = end.FhirDateOrDateTimeString()
            };
        }

        /// <summary>
        /// Convert condition component attribute to a patient with detail
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="patient"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        private static IPatientDetail ToPatientDetail(Condition condition, IPatient patient, IObjectFactory factory)
        {
            var entries = InpsEntries.Create(condition, factory);
            return factory.PatientDetail(patient, entries);
        }

        /// <summary>
        /// Convert Bundle component entries to a patient with detail
        /// </summary>
        /// <param name="bundleEntries"></param>
        /// <param name="patient"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        private static IPatientDetail ToPatientDetail(IEnumerable<Bundle.EntryComponent> bundleEntries, IPatient patient, IObjectFactory factory)
        {
            // Cast throws InvalidCastException if any entry's resource is not a DomainResource, so
            // the bundle must hold only such resources.
            var resources = bundleEntries.Select(e => e.Resource).Cast<DomainResource>().ToList();
            var encounter = resources.CheckEntriesAndGetEncounter();
            var entries = InpsEntries.Create(encounter, resources, factory);
            return factory.PatientDetail(patient, entries);
        }
    }
}
