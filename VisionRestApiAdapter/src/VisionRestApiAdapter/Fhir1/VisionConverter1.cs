/*
 * Converts clinical-system patient data into FHIR JSON bundles, and turns incoming FHIR JSON back
 * into a write object. Search results become a bundle of Patient entries tied to the session's
 * organisation. Demographics, with or without a care record, become a bundle holding the patient,
 * the organisation resource, any care-record entries and then Practitioner entries. Practitioner
 * identifiers are gathered into a collection while the bundle is built, and AddPractitioners runs
 * last so it can resolve all of them through the session.
 */
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Serialization;

namespace VisionRestApiAdapter.Fhir1
{
    /// <summary>
    /// Holds no fields of its own; each conversion depends only on its arguments.
    /// </summary>
    public class VisionConverter1 : global::Fhir1.JsonConverter1, IVisionConverter, IDataConverter
    {
        public static IVisionConverter Create()
        {
            return new VisionConverter1();
        }

        /// <summary>
        /// A null search result still produces a serialized bundle, just with no entries. Only the
        /// patients that the results hold for the session's organisation are kept.
        /// </summary>
        public string ToFhir(PatientSearchResults patientSearchResults, ClinicalSystemSession session)
        {
            var patients = patientSearchResults == null
                ? new PatientSearchResult[0]
                : patientSearchResults.patientsForOrg(session.OrganisationId);

            var thisOrganisation = session.ThisOrganisationAsFhir as Organization;
            return FhirSerializer.SerializeBundleToJson(ToFhirBundle(patients, thisOrganisation), summary: false);
        }

        public string ToFhir(PatientDemographics patient, ClinicalSystemSession session)
        {
            // A null patient yields an empty string rather than an empty bundle.
            if (patient == null)
            {
                return String.Empty;
            }

            // The only identifier collected here is the patient's GP, added by ToBundle.
            var practitioners = new HashSet<string>();
            var bundle = ToBundle(patient, session, practitioners);
            AddPractitioners(bundle, session, practitioners);

            return FhirSerializer.SerializeBundleToJson(bundle, summary: false);
        }

        /// <summary>
        /// Both demographics overloads share this method. It passes the patient's GP to the
        /// caller's collection so that AddPractitioners can later resolve it along with any
        /// practitioners already there.
        /// </summary>
        private static Bundle ToBundle(PatientDemographics patient, ClinicalSystemSession session,
            ICollection<string> practitioners)
        {
            var thisOrganisation = session.ThisOrganisationAsFhir as Organization;
            var bundle = ToFhirBundle(patient, thisOrganisation);
            practitioners.AddItem(patient.Gp());
            return bundle;
        }

        public string ToFhir(PatientDemographics patient, CareRecord careRecord, ClinicalSystemSession session)
        {
            if (patient == null)
            {
                return String.Empty;
            }

            var entries = new Fhir1Entries(careRecord);
            var bundle = ToBundle(patient, session, careRecord.Practitioners);
            // Care-record entries go after the patient and organisation entries and before the
            // practitioner entries.
            entries.AddToList(bundle.Entries);

            // This must run after ToBundle so that the GP it added to careRecord.Practitioners is
            // resolved too.
            AddPractitioners(bundle, session, careRecord.Practitioners);

            return FhirSerializer.SerializeBundleToJson(bundle, summary: false);
        }

        /// <summary>
        /// Returns null when applying the operation leaves no entries. When GetSingleCondition
        /// finds a condition, only that condition is converted; otherwise the whole entry list is.
        /// </summary>
        public VisionWrite FromFhir(string fhir, PatientDemographics patient, string operation)
        {
            var bundle = global::Fhir1.Fhir1Precis.ApplyOperation(fhir, operation);
            if (bundle.Entries.IsNullOrEmpty())
            {
                return null;
            }

            var condition = global::Fhir1.FhirUtils.GetSingleCondition(bundle);
            return condition == null
                ? VisionEvents1.ToVisionData(bundle.Entries, patient)
                : VisionEvents1.ToVisionData(condition, patient);
        }

        private static void AddPractitioners(Bundle bundle, ClinicalSystemSession session,
            IEnumerable<string> practitioners)
        {
            // Any null argument makes this a no-op rather than an error.
            if (bundle == null || session == null || practitioners == null)
            {
                return;
            }

            // Only practitioners that the session can resolve are appended, each as a resource
            // entry with a null second argument.
            var practitionerResources = session.GetKnownPractitioners(practitioners);
            foreach (var practitioner in practitionerResources)
            {
                bundle.Entries.Add(
                    global::Fhir1.FhirUtils.CreateResourceEntry(global::Fhir1.FhirUtils.ToPractitioner(practitioner), null));
            }
        }

        private static Bundle ToFhirBundle(IEnumerable<PatientSearchResult> patients, Organization thisOrganisation)
        {
            var bundle = new Bundle("Vision patient matches", FhirSystemTime.Now())
            {
                Id = new Uri("http://vendor.example/patientmatches")
            };

            // Null results are skipped so that every appended entry comes from an actual match.
            var nonNullPatients = patients.Where(patient => patient != null);
            foreach (var patient in nonNullPatients)
            {
                bundle.Entries.Add(
                    global::Fhir1.FhirUtils.CreateResourceEntry(ToFhir(patient, thisOrganisation), null));
            }

            return bundle;
        }

        private static Patient ToFhir(PatientSearchResult patient, Organization thisOrganisation)
        {
            var fhirPatient = new Patient();
            // The local id is derived using the organisation's id, unlike the demographics path,
            // which uses the raw entity id.
            fhirPatient.Id = patient.LocalId(thisOrganisation.Id);
            fhirPatient.Identifier = ToFhirIdentifiers(patient.identifiers);
            fhirPatient.Name = ToFhirName(patient);
            fhirPatient.Gender = ToFhirGender(patient.sex?.display);
            fhirPatient.BirthDate = patient.dob;
            fhirPatient.Address = ToFhirAddress(patient.postcode);
            fhirPatient.ManagingOrganization = global::Fhir1.FhirUtils.OrganisationReference(thisOrganisation);
            return fhirPatient;
        }

        private static List<Identifier> ToFhirIdentifiers(VisionIdentifier[] identifiers)
        {
            // A null or empty identifier array leaves Identifier null instead of setting an empty
            // list.
            return identifiers.IsNullOrEmpty()
                ? null
                : identifiers.Select(ConvertIdentifer).ToList();
        }

        private static Identifier ConvertIdentifer(VisionIdentifier visionIdentifier)
        {
            return global::Fhir1.FhirUtils.CreateIdentifier(visionIdentifier.system, visionIdentifier.value, null);
        }

        private static List<HumanName> ToFhirName(PatientSearchResult patient)
        {
            // A name is built if either surname or forename is present. For example, forename
            // "Ann" with an empty surname still yields one HumanName.
            return string.IsNullOrEmpty(patient?.surname) && string.IsNullOrEmpty(patient?.forename)
                ? null
                : new List<HumanName>
                {
                    global::Fhir1.FhirUtils.CreateHumanName(patient.title, patient.forename, patient.surname)
                };
        }

        private static CodeableConcept ToFhirGender(string sex)
        {
            // A missing sex leaves Gender null; otherwise the single coding is wrapped in a
            // CodeableConcept.
            return string.IsNullOrEmpty(sex)
                ? null
                : new CodeableConcept
                {
                    Coding = new List<Coding>
                    {
                        global::Fhir1.FhirUtils.CreateGender(sex)
                    }
                };
        }

        private static List<Address> ToFhirAddress(string postcode)
        {
            // The postcode is the only address data available, so it fills both Text and Zip of
            // one home address.
            if (string.IsNullOrEmpty(postcode))
            {
                return null;
            }

            var fhirAddresses = new List<Address>();

            fhirAddresses.Add(new Address
            {
                Use = Address.AddressUse.Home, Text = postcode, Zip = postcode
            });

            return fhirAddresses;
        }

        private static Bundle ToFhirBundle(PatientDemographics patient, Organization thisOrganization)
        {
            var bundle = new Bundle("Vision patient medical record", FhirSystemTime.Now())
            {
                Id = new Uri("http://vendor.example/medicalrecord")
            };

            // The patient entry is always first in the bundle.
            bundle.Entries.Add(
                global::Fhir1.FhirUtils.CreateResourceEntry(ToFhir(patient, thisOrganization), null));

            // The organisation entry is added only when the session's organisation was an
            // Organization instance.
            if (thisOrganization != null)
            {
                bundle.Entries.Add(
                    global::Fhir1.FhirUtils.CreateResourceEntry(thisOrganization, null));
            }

            return bundle;
        }

        private static Patient ToFhir(PatientDemographics patient, Organization thisOrganisation)
        {
            var fhirPatient = new Patient();
            // The entity id is used directly as text, with no organisation scoping.
            fhirPatient.Id = patient.entity_id.ToString();
            fhirPatient.Identifier = ToFhirIdentifiers(patient.nhs_no, patient.chi_no);
            fhirPatient.Name = ToFhirName(patient);
            fhirPatient.Gender = ToFhirGender(patient.sex);
            fhirPatient.BirthDate = patient.dob;
            fhirPatient.Telecom = ToFhirTelecom(patient.phone_numbers);
            fhirPatient.CareProvider = ToFhirCareProvider(patient.Gp());
            fhirPatient.ManagingOrganization = global::Fhir1.FhirUtils.OrganisationReference(thisOrganisation);
            return fhirPatient;
        }

        /// <summary>
        /// Unlike the array overload, this always returns a list, which may be empty. Each
        /// identifier is added only when CreateIdentifier returns one.
        /// </summary>
        private static List<Identifier> ToFhirIdentifiers(string nhs, string chi)
        {
            var identifiers = new List<Identifier>();
            var nhsIdentifier = global::Fhir1.FhirUtils.CreateIdentifier(Utils.PatientIdentifierScheme, nhs, "NHS");
            if (nhsIdentifier != null)
            {
                identifiers.Add(nhsIdentifier);
            }

            const string CHI_SYSTEM = "https://www.datadictionary.nhs.uk/data_dictionary/attributes/c/com/"
                + "community_health_index_number_de.asp";
            var chiIdentifier = global::Fhir1.FhirUtils.CreateIdentifier(CHI_SYSTEM, chi, "CHI");
            if (chiIdentifier != null)
            {
                identifiers.Add(chiIdentifier);
            }

            return identifiers;
        }

        private static List<HumanName> ToFhirName(PatientDemographics patient)
        {
            // Here a surname is required, so forenames alone produce no name. Forenames are merged
            // through CombinedForenames.
            return string.IsNullOrEmpty(patient.surname)
                ? null
                : new List<HumanName>
                {
                    global::Fhir1.FhirUtils.CreateHumanName(patient.title, patient.CombinedForenames(), patient.surname)
                };
        }

        private static List<Contact> ToFhirTelecom(PhoneNumber[] phones)
        {
            if (phones == null || phones.Length == 0)
            {
                return null;
            }

            var contacts = new List<Contact>();

            foreach (var phone in phones)
            {
                // W, H and M become work, home and mobile phones. E becomes an email taken from
                // the same number field. Any other type code is skipped.
                switch (phone._type)
                {
                    case "W":
                        global::Fhir1.FhirUtils.AddPhone(contacts, phone.number, Contact.ContactUse.Work);
                        break;
                    case "H":
                        global::Fhir1.FhirUtils.AddPhone(contacts, phone.number, Contact.ContactUse.Home);
                        break;
                    case "M":
                        global::Fhir1.FhirUtils.AddPhone(contacts, phone.number, Contact.ContactUse.Mobile);
                        break;
                    case "E":
                        global::Fhir1.FhirUtils.AddEmail(contacts, phone.number);
                        break;
                    default:
                        continue;
                }
            }

            // When nothing usable was added, Telecom is left null. For example, phones that all
            // have type "X" give null.
            return contacts.Count == 0 ? null : contacts;
        }

        private static List<ResourceReference> ToFhirCareProvider(string gp)
        {
            // The GP is referenced by name and value through CreateNameValueResourceReference, not
            // by a resource id.
            return string.IsNullOrEmpty(gp)
                ? null
                : new List<ResourceReference>
                {
                    global::Fhir1.FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, gp)
                };
        }
    }
}
