/*
 * Converts patient records and appointments between the program's domain interfaces and FHIR
 * bundles serialized to JSON with the Hl7 FHIR serializer. On the way out, a Bundle is built whose
 * first entry is a Patient resource assembled by PatientResource and its helpers; clinical entries
 * and an optional Organization entry are appended after it. On the way in, ToMedicalRecord turns
 * the data into a Bundle and maps either one Condition or every resource entry, pairing
 * blood-pressure observations and sending the rest through ToEntry's chain of type checks, with
 * domain entries created through the caller's IObjectFactory. The appointment methods sort
 * appointments by start time and emit either one Schedule spanning them all or one Appointment
 * resource per appointment. The helpers are static and share no state between calls.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldaLix.Fhir1
{
    using global::Fhir1;
    using Hl7.Fhir.Model;
    using PatientGateway;

    /// <summary>
    /// Converter for converting Galrifen patient data to and from FHIR "standard" format
    /// </summary>
    public class InpsConverter1 : JsonConverter1, IInpsConverter, IDataConverter
    {
        /// <summary>
        /// Create an IInpsConverter instance
        /// </summary>
        public static IInpsConverter Create()
        {
            // Each call returns a new converter, handed back only through the IInpsConverter
            // interface.
            return new InpsConverter1();
        }

        /// <summary>
        /// Create a string from the supplied matched patients
        /// </summary>
        /// <param name="matchedPatients">Array of IPatient instances</param>
        /// <param name="checkMatchesNhsNumber">NHS Number to check</param>
        public string FromMatchedPatients(IPatient[] matchedPatients, string checkMatchesNhsNumber)
        {
            // The bundle gets a fixed title and identifying URI and is stamped with the current
            // time from FhirSystemTime.
            Bundle bundle = new Bundle("LandeRio patient matches", FhirSystemTime.Now()) { Id = new Uri("http://galrifen.com/patientmatches") };
            // Only patients whose NHS number matches checkMatchesNhsNumber are added. If none
            // match, an empty bundle is still serialized rather than an empty string.
            foreach (IPatient patient in matchedPatients.Where(p => p.NhsNumber.MatchesNhsNumber(checkMatchesNhsNumber)))
            {
                // No organisation is passed, so these Patient resources are built without one and
                // no Organization entry is appended to the bundle.
                bundle.Entries.Add(PatientToFhirResourceEntry(patient, null));
            }
            return Hl7.Fhir.Serialization.FhirSerializer.SerializeBundleToJson(bundle);
        }

        /// <summary>
        /// Create a string from the supplied IPatient
        /// </summary>
        /// <param name="patient">The patient instance</param>
        /// <param name="organisation">The Organisation (this can be null)</param>
        public string FromPatient(IPatient patient, object organisation)
        {
            // A null patient yields an empty string, not an empty bundle.
            if (patient == null)
            {
                return string.Empty;
            }
            // The parameter is typed object, so anything that is not an Organization, including
            // null, is treated as no organisation by the 'as' cast.
            Organization thisOrganisation = organisation as Organization;
            Bundle bundle = PatientToFhirBundle(patient, thisOrganisation);
            // The Organization entry goes after the Patient entry, keeping the patient first. The
            // same object is also what the patient's ManagingOrganization reference was built
            // from.
            if (thisOrganisation != null)
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(thisOrganisation));
            }
            return Hl7.Fhir.Serialization.FhirSerializer.SerializeBundleToJson(bundle);
        }

        /// <summary>
        /// Create a string from the supplied IPatient
        /// </summary>
        /// <param name="patientDetail">The IPatientDetail instance with the patient details</param>
        /// <param name="organisation">The Organisation (this can be null)</param>
        public string FromMedicalRecord(IPatientDetail patientDetail, object organisation)
        {
            // Both a null detail and a detail without a patient return an empty string.
            if (patientDetail?.Patient == null)
            {
                return string.Empty;
            }
            Organization thisOrganisation = organisation as Organization;
            var bundle = PatientToFhirBundle(patientDetail.Patient, thisOrganisation);
            // Fhir1Entries builds the clinical entries from the detail and appends them after the
            // Patient entry, so the order is patient, clinical entries, then the optional
            // organisation.
            var entries = new Fhir1Entries(patientDetail);
            entries.AddToList(bundle.Entries);
            if (thisOrganisation != null)
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(thisOrganisation));
            }
            return Hl7.Fhir.Serialization.FhirSerializer.SerializeBundleToJson(bundle);
        }

        /// <summary>
        /// Return a IPatientDetail instance from the supplied data
        /// </summary>
        /// <param name="patient">Associated patient instance</param>
        /// <param name="data">The data to convert from</param>
        /// <param name="objectFactory">The IObjectFactory instance to be used to create the IPatientDetail instance</param>
        /// <param name="operation">The operation to perform on the data before converting back to a IPatientDetail instance</param>
        /// <returns>A populated IPatientDetail instance</returns>
        public IPatientDetail ToMedicalRecord(IPatient patient, string data, IObjectFactory objectFactory, string operation)
        {
            // The operation is applied to the incoming data to produce the bundle that is then
            // mapped back.
            Bundle bundles = Fhir1Precis.ApplyOperation(data, operation);
            // A bundle with no entries gives null instead of an empty detail.
            if (bundles.Entries == null || bundles.Entries.Count == 0)
            {
                return null;
            }
            // When the bundle resolves to a single Condition, only that Condition is mapped, to an
            // encounter plus a diagnosis. Otherwise every entry is walked.
            Condition condition = bundles.GetSingleCondition();
            if (condition == null)
            {
                return ToPatientDetail(bundles.Entries, patient, objectFactory);
            }
            return ToPatientDetail(condition, patient, objectFactory);
        }

        /// <summary>
        /// Returns a string (consumable by the LandeRio Api) from the supplied data.
        /// <para>Returns an empty string if no appointments are supplied</para>
        /// </summary>
        /// <param name="appointments">The input appointments</param>
        /// <param name="user">The user associated with the appointments</param>
        /// <param name="date">The date field (will be supplied in "yyyy-mm-dd" format)</param>
        public string ToFhirSchedule(IAppointment[] appointments, string user, string date)
        {
            // The guard matters because ScheduleBundle calls First on the sorted appointments,
            // which would throw on an empty sequence.
            if (appointments == null || appointments.Length == 0)
            {
                return string.Empty;
            }
            return Hl7.Fhir.Serialization.FhirSerializer.SerializeBundleToJson(ScheduleBundle(appointments, user, date));
        }

        /// <summary>
        /// Returns a string (consumable by the LandeRio Api) from the supplied data.
        /// <para>Returns an empty string if no appointments are supplied</para>
        /// </summary>
        /// <param name="appointments">The input appointments</param>
        public string ToFhirAppointments(IAppointment[] appointments)
        {
            // Null or empty input returns an empty string rather than a serialized bundle with no
            // entries.
            if (appointments == null || appointments.Length == 0)
            {
                return string.Empty;
            }
            return Hl7.Fhir.Serialization.FhirSerializer.SerializeBundleToJson(AppointmentBundle(appointments));
        }

        private static BundleEntry PatientToFhirResourceEntry(IPatient patient, Organization thisOrganisation)
        {
            return FhirUtils.CreateResourceEntry(PatientResource(patient, thisOrganisation));
        }

        /// <summary>
        /// Builds the FHIR Patient from the domain patient. Contacts and Address are dereferenced
        /// directly, so both must be present.
        /// </summary>
        private static Patient PatientResource(IPatient patient, Organization thisOrganisation)
        {
            Patient fhirPatient = new Patient();
            // The resource id is the NHS number, so the id and the NHS identifier built below
            // carry the same value.
            fhirPatient.Id = patient.NhsNumber;
            fhirPatient.Identifier = FhirIdentifiers(patient);
            fhirPatient.Name = FhirName(patient);
            fhirPatient.Gender = FhirGender(patient);
            fhirPatient.BirthDate = patient.DateOfBirth.ToFhirDateString();
            fhirPatient.Address = FhirAddress(patient.Address);
            fhirPatient.Telecom = FhirUtils.CreateTelecomList(patient.Contacts.HomePhone,
                patient.Contacts.WorkPhone, patient.Contacts.MobilePhone, patient.Contacts.Email);
            // This is null rather than an empty list when there is no care provider reference.
            fhirPatient.CareProvider = CreateCareProviderList(patient);
            fhirPatient.ManagingOrganization = FhirUtils.OrganisationReference(thisOrganisation);
            return fhirPatient;
        }

        private static List<ResourceReference> CreateCareProviderList(IPatient patient)
        {
            // Wraps the care provider from InpsConverter in an Organization reference. If no
            // reference comes back, null is returned instead of a one-item list.
            var provider = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Organization, InpsConverter.CareProvider(patient));
            return provider == null ? null : new List<ResourceReference>() { provider };
        }

        private static List<Identifier> FhirIdentifiers(IPatient patient)
        {
            List<Identifier> ids = new List<Identifier>();
            // Each identifier is added only when CreateIdentifier returns one, so the list holds
            // zero, one or two items, with the NHS identifier before the local patient Id.
            Identifier id = FhirUtils.CreateIdentifier(Utils.OldNhsIdentifierScheme, patient.NhsNumber, "NHS");
            if (id != null)
            {
                ids.Add(id);
            }
            id = FhirUtils.CreateIdentifier("http://www.landerio.co.uk/MIG/ResponsePatient/Identity", patient.Id, "LANDERIO");
            if (id != null)
            {
                ids.Add(id);
            }
            return ids;
        }

        private static List<HumanName> FhirName(IPerson person)
        {
            // The person always gets exactly one HumanName, built from title, forenames and
            // surname.
            return new List<HumanName>() { FhirUtils.CreateHumanName(person.Title, person.Forenames, person.Surname) };
        }

        private static CodeableConcept FhirGender(IPerson person)
        {
            CodeableConcept concept = new CodeableConcept();
            // The gender enum is passed by its ToString name, and the Coding list always has one
            // element.
            concept.Coding = new List<Coding>() { FhirUtils.CreateGender(person.Gender.ToString()) };
            return concept;
        }

        private static List<Address> FhirAddress(IAddress address)
        {
            // The house number and street are joined with a space and trimmed. For example, "12"
            // and "High St" give "12 High St", while an empty number gives " High St", trimmed to
            // "High St".
            string street = string.Format("{0} {1}", address.HouseNo, address.Street).Trim();
            return new List<Address>()
            {
                FhirUtils.CreateAddress(address.HouseName, street, address.Locality, address.Town, address.County,
                    address.Postcode, Address.AddressUse.Home)
            };
        }

        private static Bundle PatientToFhirBundle(IPatient patient, Organization thisOrganisation)
        {
            // The record bundle has its own fixed title and id, and the Patient entry is always
            // its first entry.
            Bundle bundle = new Bundle("LandeRio patient medical record", FhirSystemTime.Now()) { Id = new Uri("http://galrifen.com/medicalrecord") };
            bundle.Entries.Add(PatientToFhirResourceEntry(patient, thisOrganisation));
            return bundle;
        }

        private static IPatientDetail ToPatientDetail(Condition condition, IPatient patient, IObjectFactory factory)
        {
            // The encounter starts at the condition's DateAsserted and has no end. It is placed
            // before the diagnosis in the array handed to the factory.
            IEntry encounter = InpsConverter.CreateEncounter(factory, condition.DateAsserted, null);
            IEntry entry = AsCondition(condition, factory);
            return factory.PatientDetail(patient, new IEntry[] { encounter, entry });
        }

        private static IPatientDetail ToPatientDetail(IEnumerable<BundleEntry> bundleEntries, IPatient patient, IObjectFactory factory)
        {
            // Cast throws InvalidCastException if any entry is not a ResourceEntry.
            List<ResourceEntry> resourceEntries = bundleEntries.Cast<ResourceEntry>().ToList();
            // The encounter's event date is handed to CreateEntries so each mapped entry can be
            // placed in it.
            Encounter encounter = resourceEntries.CheckEntriesAndGetEncounter();
            var entry = CreateEncounter(encounter, factory);
            List<IEntry> entries = CreateEntries(resourceEntries, factory, entry.EventDate);
            // In this path the encounter is appended last, after all mapped entries, unlike the
            // single-Condition path where it comes first.
            entries.Add(entry);
            return factory.PatientDetail(patient, entries);
        }

        private static IEntry CreateEncounter(Encounter fhirEncounter, IObjectFactory factory)
        {
            // A missing Period passes null start and end through to the shared encounter builder.
            return InpsConverter.CreateEncounter(factory, fhirEncounter.Period?.Start, fhirEncounter.Period?.End);
        }

        private static IEntry AsCondition(Resource resource, IObjectFactory factory)
        {
            // Returns null for any other resource type, so ToEntry can fall through to its next
            // mapping.
            if (!(resource is Condition condition))
            {
                return null;
            }
            // The coded item is the READ2 coding if there is one; otherwise it is the comment-note
            // fallback, with the concept's display text carried in additionalText.
            var diagnosis = factory.Diagnosis(ToReadCodedItemOrCommentNote(condition.Code, out string additionalText));
            diagnosis.EventDate = InpsConverter.ToFlexibleDate(condition.DateAsserted);
            // The condition's notes and any fallback display text are joined into the diagnosis
            // text.
            diagnosis.Text = Utils.JoinStrings(condition.Notes, additionalText);
            return diagnosis;
        }

        private static ReadCodedItem ToReadCodedItemOrCommentNote(CodeableConcept codeableConcept, out string additionalText)
        {
            // Returns the READ2 coding without throwing when it exists. Otherwise the concept's
            // display text becomes additionalText, and a fixed comment-note code is returned.
            additionalText = null;
            var code = ToReadCodedItem(codeableConcept, true);
            if (code != null)
            {
                return code;
            }
            additionalText = FhirUtils.DisplayValue(codeableConcept);
            // A display that already reads "Comment note", in any case, is dropped so the text
            // does not repeat the code's own label.
            if (additionalText.Equals("Comment note", StringComparison.OrdinalIgnoreCase))
            {
                additionalText = null;
            }
            return ReadCodedItem.Create("9b04.00", "Comment note");
        }


        private static List<IEntry> CreateEntries(List<ResourceEntry> fhirEntries,  IObjectFactory factory, FlexibleDate encounterDate)
        {
            var entries = new List<IEntry>();
            // The linker gathers blood-pressure observations across the whole loop. A group comes
            // back once it can be linked, and any still unlinked at the end are returned as
            // orphans.
            var linker = new BloodPressureLinkByParent();
            // Only entries accepted by ResourcesToTransform are mapped; the rest are skipped.
            foreach (ResourceEntry entry in fhirEntries.Where(FhirUtils.ResourcesToTransform))
            {
                if (BloodPressureLink.IsBloodPressure(entry))
                {
                    // This is null while the linker is still waiting for the other half of a pair,
                    // so nothing is added yet.
                    var bloodPressureLink = linker.TryToLinkWith(entry);
                    if (bloodPressureLink != null)
                    {
                        entries.AddEntry(BloodPressureFromResources(bloodPressureLink, factory), encounterDate);
                    }
                }
                else
                {
                    // The full entry list is passed so a prescription can find its matching
                    // Medication resource.
                    entries.AddEntry(ToEntry(entry.Resource, fhirEntries, factory), encounterDate);
                }
            }
            // Orphaned blood-pressure observations are mapped individually through ToEntry and end
            // up after all other entries.
            foreach (ResourceEntry orphan in linker.GetOrphans())
            {
                entries.AddEntry(ToEntry(orphan.Resource, fhirEntries, factory), encounterDate);
            }
            return entries;
        }


        private static DrugCodedItem ToDrugCodedItem(CodeableConcept fhircode)
        {
            // The concept is validated first. A SNOMED coding is required and its absence throws
            // ArgumentException.
            fhircode.CheckIsCoded();
            Coding code = fhircode.FindPreferredScheme("SNOMED");
            if (code == null)
            {
                throw new ArgumentException("Entry does not have a drug code");
            }
            // The READ2 coding's code, if any, is passed as the third argument (bnf); when it is
            // absent, null is passed.
            string bnf = fhircode.FindPreferredScheme("READ2")?.Code;
            return DrugCodedItem.Create(code.Code, code.Display, bnf);
        }

        /// <summary>
        /// Only an Observation can supply a code here, taken from its Name; any other resource
        /// gives null.
        /// </summary>
        private static ReadCodedItem ToReadCodedItem(Resource resource)
        {
            if (resource is Observation observation)
            {
                return ToReadCodedItem(observation.Name);
            }
            return null;
        }

        /// <summary>
        /// With doNotThrow true, the coded check is skipped and a missing READ2 coding gives null.
        /// With false, the concept is validated and a missing READ2 coding throws
        /// ArgumentException.
        /// </summary>
        private static ReadCodedItem ToReadCodedItem(CodeableConcept fhircode, bool doNotThrow = false)
        {
            if (!doNotThrow)
            {
                fhircode.CheckIsCoded();
            }
            Coding code = fhircode.FindPreferredScheme("READ2");
            if (code != null)
            {
                return ReadCodedItem.Create(code.Code, code.Display);
            }
            if (doNotThrow)
            {
                return null;
            }
            throw new ArgumentException("Entry does not have a READ2 code");
        }

        private static IEntry BloodPressureFromResources(IReadOnlyCollection<ResourceEntry> resourceEntries, IObjectFactory factory)
        {
            // The two observations are found by fixed codes inside the linked group. If either is
            // missing, no blood-pressure entry is produced.
            var systolicEntry = FhirUtils.FindObservation(resourceEntries, "2469.");
            var diastolicEntry = FhirUtils.FindObservation(resourceEntries, "246A.");
            if (systolicEntry == null || diastolicEntry == null)
            {
                return null;
            }
            // A parent observation is built from the pair only to supply the coded name used for
            // the factory's blood-pressure entry.
            var parentObs = BloodPressureLink.CreateBloodPressureParentobservation(systolicEntry, diastolicEntry, null);
            // Both numeric values must be readable; the unit outputs are discarded, and failure of
            // either read yields null.
            if (!FhirUtils.TryGetValue(systolicEntry, out decimal? systolic, out _)
                || !FhirUtils.TryGetValue(diastolicEntry, out decimal? diastolic, out _))
            {
                return null;
            }
            return factory.BloodPressure(ToReadCodedItem(parentObs.Resource), systolic.ToInt(), diastolic.ToInt());
        }

        /// <summary>
        /// Tries Condition, Observation, allergy and immunisation mappings in that order and
        /// returns the first non-null result. Prescription is the last attempt, and it returns null
        /// for any resource type none of these handle.
        /// </summary>
        public static IEntry ToEntry(Resource resource, List<ResourceEntry> entries, IObjectFactory factory)
        {
            IEntry entry;
            if ((entry = AsCondition(resource, factory)) != null)
            {
                return entry;
            }
            if ((entry = AsObservation(resource, factory)) != null)
            {
                return entry;
            }
            if ((entry = AsAllergy(resource, factory)) != null)
            {
                return entry;
            }
            if ((entry = AsImmunisation(resource, factory)) != null)
            {
                return entry;
            }
            return AsPrescription(resource, entries, factory);
        }

        private static IEntry AsObservation(Resource resource, IObjectFactory factory)
        {
            if (!(resource is Observation observation))
            {
                return null;
            }
            // An observation carrying a value is treated as a journal entry; one without a value
            // becomes a diagnosis.
            if (observation.Value != null)
            {
                return ToJournal(observation, factory);
            }
            return ToDiagnosis(observation, factory);
        }

        private static IEntry AsImmunisation(Resource resource, IObjectFactory factory)
        {
            if (resource is Immunization immunization)
            {
                return ToImmunisation(immunization, factory);
            }
            return null;
        }

        private static IEntry AsAllergy(Resource resource, IObjectFactory factory)
        {
            if (!(resource is AllergyIntolerance allergy))
            {
                return null;
            }
            // The drug-list extension decides the branch: when it is not coded the allergy is
            // non-drug, otherwise it is a drug allergy.
            var cc = allergy.GetCodeableConceptExtension("http://fhir.mireto.com/drugList");
            if (FhirUtils.IsNotCoded(cc))
            {
                return ToNonDrugAllergy(allergy, factory);
            }
            return ToDrugAllergy(allergy, factory);
        }

        private static IEntry AsPrescription(Resource resource, List<ResourceEntry> entries, IObjectFactory factory)
        {
            if (!(resource is MedicationPrescription sc))
            {
                return null;
            }
            // If no Medication matches, the prescription is still created, with a null drug code
            // but with dosage and quantity taken from the prescription.
            Medication medication = FhirUtils.MatchedMedication(sc, entries);
            DrugCodedItem dci = medication == null ? null : ToDrugCodedItem(medication.Code);
            return factory.AcutePrescription(dci, ToDrugArgs(sc));
        }

        private static IEntry ToDiagnosis(Observation observation, IObjectFactory factory)
        {
            var diagnosis = factory.Diagnosis(ToReadCodedItemOrCommentNote(observation.Name, out string additionalText));
            diagnosis.EventDate = InpsConverter.ToFlexibleDate(observation.Issued);
            diagnosis.Text = Utils.JoinStrings(observation.Comments, additionalText);
            return diagnosis;
        }

        private static IEntry ToJournal(Observation observation, IObjectFactory factory)
        {
            // Only a Quantity with a numeric value becomes a journal entry. Any other value type,
            // or a Quantity without a number, falls back to a diagnosis.
            if (!(observation.Value is Quantity quantity) || !quantity.Value.HasValue)
            {
                return ToDiagnosis(observation, factory);
            }
            var journalEntry = factory.JournalEntry(ToReadCodedItemOrCommentNote(observation.Name, out string additionalText),
                decimal.ToDouble(quantity.Value.Value), quantity.Units);
            journalEntry.EventDate = InpsConverter.ToFlexibleDate(observation.Issued);
            journalEntry.Text = Utils.JoinStrings(observation.Comments, additionalText);
            return journalEntry;
        }

        private static IEntry ToNonDrugAllergy(AllergyIntolerance allergy, IObjectFactory factory)
        {
            // The code-list extension supplies a READ2 code when it has one. Otherwise a fixed
            // fallback code is used, and the concept's display is kept as extra text for
            // PopulateBaseAllergy to append.
            var cc = allergy.GetCodeableConceptExtension("http://fhir.mireto.com/codeList");
            var code = ToReadCodedItem(cc, true);
            string text = null;
            if (code == null)
            {
                text = FhirUtils.DisplayValue(cc);
                code = ReadCodedItem.Create("SN530", "Allergic reaction");
            }
            // Certainty, reaction and severity are derived from the AllergyIntolerance's own
            // fields by ToAllergyArgs.
            var nonDrugAllergy = factory.NonDrugAllergy(code, ToAllergyArgs(allergy));
            PopulateBaseAllergy(nonDrugAllergy, allergy, text);
            return nonDrugAllergy;
        }

        private static IEntry ToImmunisation(Immunization immunization, IObjectFactory factory)
        {
            // The vaccine code is read without throwing, so it can be null. The second argument is
            // always null, and the lot number is passed through.
            var immunisation = factory.Immunisation(ToReadCodedItem(immunization.VaccineType, true),
                null, immunization.LotNumber);
            immunisation.EventDate = InpsConverter.ToFlexibleDate(immunization.Date);
            // The immunisation text comes only from the notes string extension.
            immunisation.Text = immunization.GetStringExtension("http://fhir.mireto.com/notes");
            return immunisation;
        }

        private static IEntry ToDrugAllergy(AllergyIntolerance allergy, IObjectFactory factory)
        {
            // A missing READ2 code in the code list falls back to a fixed drug-reaction code.
            // Unlike the non-drug path, no display text is kept.
            var code = ToReadCodedItem(allergy.GetCodeableConceptExtension("http://fhir.mireto.com/codeList"), true) ??
                ReadCodedItem.Create("TJ...", "Drug adverse reaction");
            var cc = allergy.GetCodeableConceptExtension("http://fhir.mireto.com/drugList");
            // ToDrugCodedItem throws if the drug list has no SNOMED coding. AsAllergy only routes
            // here when that list is coded.
            var drugAllergy = factory.DrugAllergy(code, ToAllergyArgs(allergy), ToDrugCodedItem(cc));
            PopulateBaseAllergy(drugAllergy, allergy);
            return drugAllergy;
        }

        private static AllergyArgs ToAllergyArgs(AllergyIntolerance allergyIntolerance)
        {
            return new AllergyArgs
            {
                Certainty = ToCertainty(allergyIntolerance),
                Reaction = ToReaction(allergyIntolerance),
                Severity = ToSeverity(allergyIntolerance)
            };
        }

        /// <summary>
        /// A null prescription gives default DrugArgs.
        /// </summary>
        private static DrugArgs ToDrugArgs(MedicationPrescription prescription)
        {
            if (prescription == null)
            {
                return new DrugArgs();
            }
            // The result of TryGetValue is not checked. A missing quantity becomes 0 below, and
            // the units fill Form.
            prescription.Dispense.TryGetValue(out decimal? quantity, out string units);
            return new DrugArgs
            {
                Dosage = FhirUtils.Dosage(prescription),
                Form = units,
                Quantity = quantity.HasValue ? decimal.ToDouble(quantity.Value) : 0
            };
        }

        /// <summary>
        /// Sets the event date from the recorded date, then the base text, then appends any extra
        /// text after ". ". For example, notes "Rash" with extra "Itching" give "Rash. Itching".
        /// </summary>
        private static void PopulateBaseAllergy(IAllergy allergy, AllergyIntolerance allergyIntolerance, string additionalText = null)
        {
            allergy.EventDate = InpsConverter.ToFlexibleDate(allergyIntolerance.RecordedDate);
            allergy.Text = ToText(allergyIntolerance);
            if (!string.IsNullOrEmpty(additionalText))
            {
                allergy.Text = allergy.Text + ". " + additionalText;
            }
        }

        private static string ToText(AllergyIntolerance allergyIntolerance)
        {
            // The notes extension is preferred. When it is empty, the substance display is used,
            // and that can itself be null.
            var text = allergyIntolerance.GetStringExtension("http://fhir.mireto.com/notes");
            if (string.IsNullOrEmpty(text))
            {
                return allergyIntolerance.Substance?.Display;
            }
            return text;
        }

        private static AllergySeverity ToSeverity(AllergyIntolerance allergy)
        {
            /* N2 Code           Severity	      FHIR Code
             * Severe            Life threatening FHIR_AllergyIntolerance_Criticality_Codes-high
             * Moderate          Serious	         FHIR_AllergyIntolerance_Criticality_Codes-low
             * Mild              Non-Serious	     FHIR_AllergyIntolerance_Criticality_Codes-unable-to-assess
             * N/A               Death	         N/A
             * Not Specified     Not Specified	 FHIR_AllergyIntolerance_Criticality_Codes-default
             */
            switch (allergy?.Criticality_ ?? AllergyIntolerance.Criticality.Unableassess)
            {
                // A null allergy or a missing criticality is treated as unable-to-assess, which
                // maps to mild/non-serious. Any criticality not listed here maps to Unknown.
                case AllergyIntolerance.Criticality.Unableassess:
                    return AllergySeverity.MildNonSerious;
                case AllergyIntolerance.Criticality.Low:
                    return AllergySeverity.ModerateSerious;
                case AllergyIntolerance.Criticality.High:
                    return AllergySeverity.SevereLifeThreatening;
                default:
                    return AllergySeverity.Unknown;
            }
        }

        private static AllergyReaction ToReaction(AllergyIntolerance allergy)
        {
            /* N2 Code           Reaction	   FHIR Code
             * Allergy	      Allergy	   AllergyIntoleranceSensitivityType-allergy
             * Intolerance	  Intolerance or AllergyIntoleranceSensitivityType-intolerance
             * Not Known         Not Known    FHIR_AllergyIntolerance_Substance_Codes-default
             */
            if (allergy?.SensitivityType_ == AllergyIntolerance.SensitivityType.Intolerance)
            {
                return AllergyReaction.Intolerance;
            }
            if (allergy?.SensitivityType_ == AllergyIntolerance.SensitivityType.Allergy)
            {
                return AllergyReaction.Allergy;
            }
            // A null allergy, a missing sensitivity type, or any type other than allergy or
            // intolerance gives NotKnown.
            return AllergyReaction.NotKnown;
        }

        private static AllergyCertainty ToCertainty(AllergyIntolerance allergy)
        {
            /* N2 Code           Certainty	FHIR Code
             * Unconfirmed	     Suspected      AllergyIntolerance-clinicalstatus-unconfirmed
             * Confirmed	     Confirmed      Blank = Confirmed
             * Refuted	         Unconfirmed    Confirmed false
             * Entered In Error  Entered In Error  AllergyIntolerance-clinicalstatus-entered-in-error
             */
            switch (allergy?.Status ?? AllergyIntolerance.SensitivityStatus.Confirmed)
            {
                // A null allergy or a missing status counts as Confirmed. Any status other than
                // the three matched here falls to Suspected.
                case AllergyIntolerance.SensitivityStatus.EnteredInError:
                    return AllergyCertainty.EnteredInError;
                case AllergyIntolerance.SensitivityStatus.Unconfirmed:
                    return AllergyCertainty.Suspected;
                case AllergyIntolerance.SensitivityStatus.Confirmed:
                    return AllergyCertainty.Confirmed;
                default:
                    return AllergyCertainty.Suspected;
            }
        }
        private static Bundle ScheduleBundle(IEnumerable<IAppointment> appointments, string user, string date)
        {
            // AppointmentTime.Value is read for every appointment, so each must have a start time.
            // The earliest start becomes the schedule's start.
            var orderedAppointments = appointments.OrderBy(a => a.AppointmentTime.Value);
            FlexibleDate startTime = orderedAppointments.First().AppointmentTime;
            // The end is the latest EndTime across all appointments, not the end of the
            // last-starting one. For example, 09:00–09:10 and 08:30–09:30 give a horizon of 08:30
            // to 09:30.
            FlexibleDate endTime = orderedAppointments.MaxBy(a => a.EndTime().Value).EndTime();
            // The schedule id is the date, a "|" and the user, so one schedule is identified per
            // user per day.
            AdditionalFhirResources.Schedule schedule = new AdditionalFhirResources.Schedule() {
                Id = string.Format("{0}|{1}", date, user),
                Actor = FhirUtils.SimpleResourceReference(user),
                PlanningHorizon = CreatePeriod(startTime, endTime)
            };
            // Unlike the patient bundles, the schedule and appointment bundles are given no Id.
            Bundle bundle = new Bundle("Schedule search result on LandeRio api", FhirSystemTime.Now());
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(schedule));
            return bundle;
        }

        private static Period CreatePeriod(FlexibleDate start, FlexibleDate end)
        {
            // A period is created when at least one endpoint exists; each missing endpoint stays
            // null. With both missing, no Period is returned.
            if (start != null || end != null)
            {
                return new Period
                {
                    Start = start == null ? null : start.FhirDateOrDateTimeString(),
                    End = end == null ? null : end.FhirDateOrDateTimeString()
                };
            }
            return null;
        }

        private static Bundle AppointmentBundle(IEnumerable<IAppointment> appointments)
        {
            // Appointments are emitted in ascending start-time order, and each must have a start
            // time.
            var orderedAppointments = appointments.OrderBy(a => a.AppointmentTime.Value);
            Bundle bundle = new Bundle("Appointment search result on LandeRio api", FhirSystemTime.Now());
            foreach (var appointment in orderedAppointments)
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(ToFhir(appointment)));
            }
            return bundle;
        }

        private static AdditionalFhirResources.Appointment ToFhir(IAppointment appointment)
        {
            // Colons are stripped from the id, so "a:b:c" becomes "abc". The stripped form is used
            // for the resource id, the identifier value and the slot reference, while the original
            // id is passed as the identifier's third argument.
            string id = appointment.Id.Replace(":", string.Empty);
            var fhirAppointment = new AdditionalFhirResources.Appointment { Id = id };
            fhirAppointment.Identifier = new List<Identifier>() {
                FhirUtils.CreateIdentifier("https://dev.inpses.co.uk/vmas/MIG/Appointment/id", id, appointment.Id)
            };
            // Every appointment is emitted as Booked, whatever its source state.
            fhirAppointment.Status = AdditionalFhirResources.Appointment.AppointmentStatus.Booked;
            fhirAppointment.Start = FhirInstant(appointment.AppointmentTime);
            // The end comes from the EndTime extension and becomes null if that returns null.
            fhirAppointment.End = FhirInstant(appointment.EndTime());
            fhirAppointment.Slot = new List<ResourceReference>() {
                FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Slot, id)
            };
            fhirAppointment.Comment = appointment.Text;
            // Without a patient, the participant list is null.
            fhirAppointment.Participant = CreateParticipantList(appointment.Patient);
            return fhirAppointment;
        }


        private static List<AdditionalFhirResources.AppointmentParticipantComponent> CreateParticipantList(IPatient patient)
        {
            if (patient != null)
            {
                return new List<AdditionalFhirResources.AppointmentParticipantComponent>()
                {
                    new AdditionalFhirResources.AppointmentParticipantComponent()
                    {
                        // The single participant is typed with the attender code from the
                        // participation scheme. It references the patient by NHS number, with the
                        // full name as its display.
                        Type = new List<CodeableConcept>() {
                            FhirUtils.CreateCodeableConcept(Utils.ParticipationTypeScheme, "ATND", "attender", UriKind.Absolute)
                        },
                        Actor = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patient.NhsNumber, patient.FullName)
                    }
                };
            }
            return null;
        }

        private static Instant FhirInstant(FlexibleDate flexibleDate)
        {
            // A null date gives a null Instant; otherwise the Instant is built from the date's
            // FHIR date-time offset.
            if (flexibleDate != null)
            {
                return new Instant(flexibleDate.FhirDateTimeOffset());
            }
            return null;
        }
    }
}
