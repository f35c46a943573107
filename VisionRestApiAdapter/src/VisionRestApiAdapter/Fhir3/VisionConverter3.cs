/*
 * Converts between the Vision clinical system's data objects and FHIR STU3 JSON in both
 * directions. Outbound, patient search results or one patient's demographics, optionally with a
 * care record, are built into a bundle. That bundle holds Patient entries, the session's
 * organisation when known, any clinical entries, and finally Practitioner resources for the GP
 * identifiers gathered along the way. Inbound, FHIR JSON has an operation applied and becomes a
 * VisionWrite, built either from a single Condition or from the whole resource list. The
 * practitioner identifier collection is filled while the bundle is built, so it must be populated
 * before AddPractitioners reads it.
 */
extern alias stu3;
using System.Collections.Generic;
using System.Linq;
using Common;
using Fhir3;
using stu3::Hl7.Fhir.Model;
using VisionRestApiAdapter;

namespace VisionRestApiAdapter.Fhir3
{
    public class VisionConverter3 : JsonConverter3, IVisionConverter
    {
        /// <summary>
        /// Factory that hands callers a new converter typed as the shared interface.
        /// </summary>
        public static IVisionConverter Create()
        {
            return new VisionConverter3();
        }

        public string ToFhir(PatientSearchResults patientSearchResults, ClinicalSystemSession session)
        {
            // A null search result becomes an empty array, giving an empty bundle rather than an
            // error; otherwise only patients for the session's organisation are converted.
            var patients = patientSearchResults == null ? new PatientSearchResult[0] : patientSearchResults.patientsForOrg(session.OrganisationId);
            var thisOrganisation = session.ThisOrganisationAsFhir as Organization;
            var summaryRecordBundle = ToFhirBundle(patients, thisOrganisation);
            return summaryRecordBundle.ToJson();
        }

        public string ToFhir(PatientDemographics patient, ClinicalSystemSession session)
        {
            // A missing patient yields an empty string, not an empty bundle.
            if (patient == null)
                return string.Empty;
            // ToBundle puts the patient's GP identifier into this set, and AddPractitioners then
            // turns the identifiers into Practitioner entries.
            var practitioners = new HashSet<string>();
            var summaryRecordBundle = ToBundle(patient, session, practitioners);
            AddPractitioners(summaryRecordBundle, session, practitioners);
            return summaryRecordBundle.ToJson();
        }

        public string ToFhir(PatientDemographics patient, CareRecord careRecord, ClinicalSystemSession session)
        {
            if (patient == null)
                return string.Empty;
            var clinicalRecord = new Fhir3Entries(careRecord);
            // The care record's own practitioner collection is passed, so the patient's GP joins
            // the practitioners it references. Entries come out in this order: Patient,
            // organisation, clinical entries, practitioners.
            var summaryRecordBundle = ToBundle(patient, session, careRecord.Practitioners);
            clinicalRecord.AddToBundle(summaryRecordBundle);
            AddPractitioners(summaryRecordBundle, session, careRecord.Practitioners);
            return summaryRecordBundle.ToJson();
        }

        public VisionWrite FromFhir(string fhir, PatientDemographics patient, string operation)
        {
            // The JSON is parsed and the named operation applied before anything is inspected; an
            // empty result means nothing to write, so null is returned.
            var bundle = Fhir3Precis.ApplyOperation(fhir.ToBundle(), operation);

            if (bundle.Entry.IsNullOrEmpty())
                return null;

            // A bundle that resolves to one Condition is converted on its own; otherwise every
            // resource is converted together.
            var condition = bundle.GetSingleCondition();

            return condition==null
                ? VisionEvents3.ToVisionData(bundle.ToResourceList(), patient)
                : VisionEvents3.ToVisionData(condition, patient);
        }

        private static Bundle ToFhirBundle(IEnumerable<PatientSearchResult> patients, Organization organisation)
        {
            var bundle = FhirUtils3.EmptyBundle(VisionConverter.ProfileName);

            // Null search results are skipped and each remaining one becomes one Patient entry;
            // unlike the demographics bundle, no organisation entry is added here.
            foreach (var patient in patients.Where(patient => patient != null))
            {
                bundle.AddResourceEntry(ToFhir(patient, organisation), null);
            }

            return bundle;
        }

        private static Bundle ToBundle(PatientDemographics patient, ClinicalSystemSession session, ICollection<string> practitioners)
        {
            var thisOrganisation = session.ThisOrganisationAsFhir as Organization;
            var bundle = ToFhirBundle(patient, thisOrganisation);
            // Recording the GP here is what lets AddPractitioners include that practitioner later.
            practitioners.AddItem(patient.Gp());
            return bundle;
        }

        private static Bundle ToFhirBundle(PatientDemographics patient, Organization thisOrganisation)
        {
            var bundle = FhirUtils3.EmptyBundle(VisionConverter.ProfileName);
            bundle.AddResourceEntry(ToFhir(patient, thisOrganisation), null);

            // The organisation is added only when the session's organisation is an Organization.
            if (thisOrganisation != null)
            {
                bundle.AddResourceEntry(thisOrganisation, null);
            }

            return bundle;
        }

        private static Patient ToFhir(PatientSearchResult patient, Organization thisOrganisation)
        {
            return new Patient
            {
                Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcPatient),
                Id = patient.LocalId(thisOrganisation.Id),
                Identifier = ToFhirIdentifiers(patient.identifiers),
                Name = ToFhirName(patient),
                Gender = FhirUtils3.CreateGender(patient.sex?.display),
                BirthDate = patient.dob,
                Address = ToFhirAddress(patient.postcode),
                ManagingOrganization = FhirUtils3.OrganisationReference(thisOrganisation)
            };
        }

        private static Patient ToFhir(PatientDemographics patient, Organization thisOrganisation)
        {
            return new Patient
            {
                Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcPatient),
                Id = patient.entity_id.ToString(),
                Identifier = ToFhirIdentifiers(patient.nhs_no, patient.chi_no),
                Name = ToFhirName(patient),
                Gender = FhirUtils3.CreateGender(patient.sex),
                BirthDate = patient.dob,
                Telecom = ToFhirTelecom(patient.phone_numbers),
                GeneralPractitioner = ToFhirCareProvider(patient.Gp()),
                ManagingOrganization = FhirUtils3.OrganisationReference(thisOrganisation)
            };
        }

        private static List<Identifier> ToFhirIdentifiers(VisionIdentifier[] identifiers)
        {
            // A null or empty array gives null, so Identifier is left unset rather than an empty
            // list.
            return identifiers.IsNullOrEmpty() ? null : identifiers.Select(ConvertIdentifer).ToList();
        }

        private static Identifier ConvertIdentifer(VisionIdentifier visionIdentifier)
        {
            return FhirUtils3.CreateIdentifier(visionIdentifier.system, visionIdentifier.value);
        }

        private static List<HumanName> ToFhirName(PatientSearchResult patient)
        {
            // A name is produced when either surname or forename is present; it is omitted only
            // when both are empty.
            return string.IsNullOrEmpty(patient?.surname) && string.IsNullOrEmpty(patient?.forename)
                ? null
                : new List<HumanName> { FhirUtils3.CreateHumanName(patient.title, patient.forename, patient.surname) };
        }

        private static List<Address> ToFhirAddress(string postcode)
        {
            if (string.IsNullOrEmpty(postcode))
                return null;
            // Only a postcode is known, so it fills both Text and PostalCode of a home address.
            return new List<Address> { new Address { Use = Address.AddressUse.Home, Text = postcode, PostalCode = postcode } };
        }

        private static void AddPractitioners(Bundle bundle, ClinicalSystemSession session, IEnumerable<string> practitioners)
        {
            // Any null input makes this a no-op.
            if (bundle == null || session == null || practitioners == null)
                return;
            // Each practitioner the session returns for the collected identifiers is added as a
            // Practitioner entry.
            foreach (var practitioner in session.GetKnownPractitioners(practitioners))
            {
                bundle.AddResourceEntry(practitioner.ToPractitioner(), null);
            }
        }

        private static List<Identifier> ToFhirIdentifiers(string nhs, string chi)
        {
            var fhir = new List<Identifier>();
            var nhsNumber = FhirUtils3.CreateIdentifier(Utils.PatientIdentifierScheme, nhs, "NHS");
            if (nhsNumber != null)
            {
                // A present NHS number is tagged with the verification extension, code "01".
                nhsNumber.TryAddExtensionAsCodeableConcept(Utils.CareConnectGpcNhsNumberVerificationExtension, Utils.CareConnectGpcNhsNumberVerificationScheme, "01", "Number present and verified");
                fhir.Add(nhsNumber);
            }
            var chiNumber = FhirUtils3.CreateIdentifier(Utils.OldChiIdentifierScheme, chi, "CHI");
            // As with the NHS number, a null identifier from CreateIdentifier is skipped.
            if (chiNumber != null)
            {
                fhir.Add(chiNumber);
            }
            // An empty list becomes null so no identifiers are emitted.
            return fhir.Count == 0 ? null : fhir;
        }

        private static List<HumanName> ToFhirName(PatientDemographics patient)
        {
            // Unlike the search-result version, this requires a surname, and all forenames are
            // combined into one.
            return string.IsNullOrEmpty(patient.surname)
            ? null
            : new List<HumanName> { FhirUtils3.CreateHumanName(patient.title, patient.CombinedForenames(), patient.surname) };
        }

        private static List<ContactPoint> ToFhirTelecom(PhoneNumber[] phones)
        {
            if (phones == null || phones.Length == 0)
                return null;

            string homePhone = null, workPhone = null, mobilePhone = null, emailAddress = null;

            foreach (var phone in phones)
            {
                // Only the codes W, H, M and E are kept, and other codes are ignored. A later
                // entry of the same type overwrites an earlier one, so two "H" numbers leave the
                // second. Both continue and break simply move on to the next phone.
                switch (phone._type)
                {
                    case "W":
                        workPhone = phone.number;
                        continue;
                    case "H":
                        homePhone = phone.number;
                        continue;
                    case "M":
                        mobilePhone = phone.number;
                        continue;
                    case "E":
                        emailAddress = phone.number;
                        break;
                }
            }

            return FhirUtils3.CreateTelecomList(homePhone, workPhone, mobilePhone, emailAddress);
        }

        private static List<ResourceReference> ToFhirCareProvider(string gp)
        {
            // An empty GP identifier gives no reference; otherwise a single Practitioner reference
            // is built.
            return string.IsNullOrEmpty(gp) ? null : new List<ResourceReference> { FhirUtils3.ResourceReference(FhirResourceReference.Practitioner, gp) };
        }
    }
}
