/*
 * Converts one patient's care record into FHIR bundle entries, with one override for each kind of
 * record item, and each override appends to the inherited Entries collection. Init stores a
 * patient reference that every resource built afterwards uses as its subject, so it has to run
 * before any Add method. Most items start as an Observation from ObservationResource and then get
 * their own values, comments and extensions. Consultations, diagnoses, allergies, immunisations
 * and prescriptions map to their own resource types. Prescriptions add two entries and blood
 * pressure adds three. AddToList then copies the collected entries, in insertion order, into a
 * caller's list.
 */
using Common;
using Fhir1;
using Hl7.Fhir.Model;
using System.Collections.Generic;
using System.Linq;
using static Fhir1.BloodPressureLink;
using static Fhir1.FhirUtils;
using static Common.DateUtils;
using static Common.Utils;
using System;

namespace VisionRestApiAdapter.Fhir1
{
    /// <summary>
    /// Each Add override appends at least one entry to Entries, so the order of the bundle follows
    /// the order in which the overrides are called.
    /// </summary>
    public class Fhir1Entries : FhirEntries<BundleEntry>
    {
        /// <summary>
        /// Set once in Init and shared by the Subject or Patient field of every resource built
        /// here. It stays null until Init runs.
        /// </summary>
        private ResourceReference _patientReference;

        public Fhir1Entries(CareRecord careRecord) : base(careRecord) { }

        protected override void Init(CareRecordPatient patient)
        {
            // A null patient does not stop this line: the reference is still created, with a null
            // id.
            _patientReference = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Patient, patient?.id);
        }

        public void AddToList(IList<BundleEntry> list)
        {
            // A null list is ignored. Otherwise the entries are appended in the order they were
            // added, after whatever the list already holds.
            if (list != null) foreach (var e in Entries) list.Add(e);
        }

        protected override void AddEncounter(CareRecordConsultation consultation)
        {
            Entries.Add(CreateResourceEntry(EntryResource(consultation)));
        }

        protected override void AddEntry(CareRecordCodedEntryWithValue entry)
        {
            // Entries in the "Diagnosis" category become a Condition. Every other coded entry
            // becomes an Observation carrying its value, reference range and interpretation.
            var resource = entry.IsCategory("Diagnosis") ? ConditionResource(entry) : EntryResource(entry);
            Entries.Add(CreateResourceEntry(resource));
        }

        protected override void AddBloodPressure(CareRecordBp bp)
        {
            // The record's own code describes the combined reading and goes on the parent
            // observation. The two child observations get fixed systolic and diastolic codings
            // instead.
            var sdCodeable = ClinicalCodeableConcept(bp.code);

            // Both children are built from the same bp entry, so the ".1" and ".2" suffixes passed
            // to AppendId are what set their ids apart. Values are stored in mm Hg with an "="
            // comparator.
            var systolic = ObservationWithValue(bp, bp.systolic, "mm Hg", VisionCoding.CreateMulti("2469.", "163030003", "Systolic blood pressure"), ".1");
            var diastolic = ObservationWithValue(bp, bp.diastolic, "mm Hg", VisionCoding.CreateMulti("246A.", "163031004", "Diastolic blood pressure"), ".2");
            var combined = CreateBloodPressureParentobservation(systolic, diastolic, sdCodeable);

            // The parent is added first, followed by its two components.
            Entries.Add(combined);
            Entries.Add(systolic);
            Entries.Add(diastolic);
        }

        protected override void AddAllergy(CareRecordAllergy allergy)
        {
            // A missing or empty drug code marks a non-drug allergy. Its substance then comes from
            // the allergy code's text rather than from a drug description.
            var resource = allergy.drug_code == null || allergy.drug_code.IsEmpty ? NonDrugAllergy(allergy) : DrugAllergy(allergy);
            Entries.Add(CreateResourceEntry(resource));
        }

        protected override void AddFreeText(CareRecordFreeText freeText)
        {
            Entries.Add(CreateResourceEntry(EntryResource(freeText)));
        }

        protected override void AddImmunisation(CareRecordImmunisation immunisation)
        {
            Entries.Add(CreateResourceEntry(EntryResource(immunisation)));
        }

        protected override void AddMedicationReview(CareRecordMedicationReview medicationReview)
        {
            Entries.Add(CreateResourceEntry(EntryResource(medicationReview)));
        }

        protected override void AddReferral(CareRecordReferral referral)
        {
            Entries.Add(CreateResourceEntry(EntryResource(referral)));
        }

        protected override void AddRequest(CareRecordRequest request)
        {
            // The cast selects the referral overload. Inside it, the runtime type check still sees
            // a request, so the observation is labelled "Request" rather than "Referral".
            Entries.Add(CreateResourceEntry(EntryResource((CareRecordReferral)request)));
        }

        protected override void AddRecall(CareRecordRecall recall)
        {
            Entries.Add(CreateResourceEntry(EntryResource(recall)));
        }

        protected override void AddRepeatMaster(CareRecordRepeat repeat)
        {
            // The Medication is built first because the prescription refers to it. Both are added,
            // with the prescription before the medication.
            var med = MedicationResource(repeat);
            var medPrescrion = EntryResource(repeat, med);
            Entries.Add(CreateResourceEntry(medPrescrion));
            Entries.Add(CreateResourceEntry(med));
        }

        protected override void AddTherapy(CareRecordTherapy therapy)
        {
            // As with repeat masters, the prescription entry comes before the Medication entry it
            // references.
            var med = MedicationResource(therapy);
            var medPrescrion = EntryResource(therapy, med);
            Entries.Add(CreateResourceEntry(medPrescrion));
            Entries.Add(CreateResourceEntry(med));
        }

        private Resource EntryResource(CareRecordConsultation consultation)
        {
            // Consultations are always exported as finished ambulatory encounters. The period is
            // built from the consultation's date combined with its start and end times.
            return new Encounter()
            {
                Id = consultation.id,
                Type = VisionCodeableConceptList(consultation.category),
                Status = Encounter.EncounterState.Finished,
                Class = Encounter.EncounterClass.Ambulatory,
                Subject = _patientReference,
                Period = EncounterPeriod(consultation),
                Participant = EncounterParticipant(consultation.ClinicianAsString),
                Reason = CreateCodeableConcept(consultation.descript),
            };
        }

        private Resource ConditionResource(CareRecordCodedEntry entry)
        {
            // The encounter reference is built from the consultation id, which ties the diagnosis
            // to the consultation it was recorded in.
            Condition condition = new Condition()
            {
                Id = entry.id,
                Asserter = ClinicianAsResourceReference(entry.ClinicianAsString),
                Code = ClinicalCodeableConcept(entry.code),
                DateAsserted = entry.eventdate,
                Subject = _patientReference,
                Notes = entry.notes,
                Category = CreateCodeableConcept(entry.category?.FirstDisplayValue),
                Encounter = CreateNameValueResourceReference(FhirResourceReference.Encounter, entry.ConsultIdAsString),
            };
            // Only active problems get this extension, set to true. Inactive problems carry no
            // flag at all.
            if (entry.IsActive) FhirUtils.AddExtension(condition, "http://fhir.mireto.com/activeProblem", new FhirBoolean(true));
            return condition;
        }

        private Observation ObservationResource(CareRecordCodedEntry entry)
        {
            // Shared base for every observation-style item: status is always Final and reliability
            // always Unknown. Issued is produced by converting the record's date string through
            // FhirDateToDate.
            Observation observation = new Observation()
            {
                Id = entry.id,
                Name = ClinicalCodeableConcept(entry.code),
                Performer = ClinicianAsResourceReferenceList(entry.ClinicianAsString),
                Issued = new DateTimeOffset(DateUtils.FhirDateToDate(entry.eventdate)),
                Subject = _patientReference,
                Comments = entry.notes,
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown
            };
            // The consultation link and the episodicity, taken from the first display value of the
            // episode coding, are attached after construction.
            FhirUtils.AddAssociatedEncounter(observation, entry.ConsultIdAsString);
            FhirUtils.AddExtension(observation, new KeyValuePair<string, string>("http://galrifen.com/vision#episodicity", entry.episode?.FirstDisplayValue), false);
            return observation;
        }

        private ResourceEntry ObservationWithValue(CareRecordCodedEntry entry, decimal? value, string units, VisionCoding code, string appendToId)
        {
            var observation = ObservationResource(entry);
            // A supplied coding replaces the code taken from the entry. With null, the entry's own
            // code stays.
            if (code != null) observation.Name = ClinicalCodeableConcept(code);
            FhirUtils.AppendId(observation, appendToId);
            observation.Value = FhirUtils.CreateQuantity(value, units, "=");
            return CreateResourceEntry(observation);
        }

        private Resource EntryResource(CareRecordCodedEntryWithValue entry)
        {
            var observation = ObservationResource(entry);
            // The units and operator codings are reduced to their first display values by the
            // private CreateQuantity overload below.
            observation.Value = CreateQuantity(entry.valueAsDecimal, entry.unit, entry.opratrval);
            observation.ReferenceRange = CreateRange(entry.start_rnge, entry.end_rnge);
            observation.Interpretation = ConvertQualifier(entry.qualifier?.FirstDisplayValue);
            // The description of a coded value is appended after any notes, so a coded result
            // still shows as readable text.
            observation.Comments = Utils.CommaStrings(observation.Comments, entry.valueAsVisionCoding?.Description);
            return observation;
        }

        private Resource EntryResource(CareRecordFreeText freeText)
        {
            var observation = ObservationResource(freeText);
            // A free-text entry may yield no code from ClinicalCodeableConcept, so a fixed name is
            // supplied in that case.
            if (observation.Name == null) observation.Name = CreateCodeableConcept("Free text observation");
            // Comments become the text type, then the subject, then the original notes, joined by
            // CommaStrings.
            observation.Comments = Utils.CommaStrings(freeText.texttype?.FirstDisplayValue, freeText.subject, observation.Comments);
            return observation;
        }

        private Resource EntryResource(CareRecordMedicationReview medicationReview)
        {
            var observation = ObservationResource(medicationReview);
            // The next review value is added as an extension on top of the common observation
            // fields.
            FhirUtils.AddExtension(observation, new KeyValuePair<string, string>("http://fhir.mireto.com/review", medicationReview.next_revie), false);
            return observation;
        }

        private Resource NonDrugAllergy(CareRecordAllergy allergy)
        {
            var allergyIntolerance = EntryResource(allergy);
            // Falls back to "Unknown" when the code text is empty, so the substance always has a
            // display.
            allergyIntolerance.Substance = SimpleResourceReference(allergy.code.text, "Unknown");
            return allergyIntolerance;
        }

        private Resource DrugAllergy(CareRecordAllergy allergy)
        {
            var allergyIntolerance = EntryResource(allergy);
            // The description is read null-safely, and a missing description gives "Unknown". The
            // full drug coding is kept separately in an extension.
            allergyIntolerance.Substance = SimpleResourceReference(allergy.drug_code?.Description, "Unknown");
            FhirUtils.AddExtension(allergyIntolerance, "http://fhir.mireto.com/drugList", VisionCodeableConcept(allergy.drug_code));
            return allergyIntolerance;
        }

        private AllergyIntolerance EntryResource(CareRecordAllergy allergy)
        {
            // Status, sensitivity type and criticality come from display strings through the
            // switch helpers further down. Any unmatched string gets that helper's default.
            AllergyIntolerance allergyIntolerance = new AllergyIntolerance()
            {
                Id = allergy.id,
                Status = AllergyIntoleranceStatus(allergy.certainty),
                RecordedDate = allergy.eventdate,
                Recorder = ClinicianAsResourceReference(allergy.ClinicianAsString),
                Subject = _patientReference,
                SensitivityType_ = AllergyIntoleranceSensitivityType(allergy.reaction_type),
                Reaction = SimpleResourceReferenceList(allergy.reaction?.text),
                Criticality_ = AllergyIntoleranceCriticality(allergy.severity),
            };
            // The allergy code is kept as an extension, because Substance holds only a display
            // reference.
            FhirUtils.AddExtension(allergyIntolerance, "http://fhir.mireto.com/codeList", ClinicalCodeableConcept(allergy.code));
            FhirUtils.AddExtension(allergyIntolerance, new KeyValuePair<string, string>("http://fhir.mireto.com/notes", allergy.notes), false);
            FhirUtils.AddAssociatedEncounter(allergyIntolerance, allergy.ConsultIdAsString);
            return allergyIntolerance;
        }

        private Resource EntryResource(CareRecordImmunisation immunisation)
        {
            // Immunisations are always recorded as given and not self-reported. The explanation
            // prefers the coded reason's display over the free reason text.
            Immunization immunization = new Immunization()
            {
                Id = immunisation.id,
                Date = immunisation.eventdate,
                Performer = ClinicianAsResourceReference(immunisation.ClinicianAsString),
                VaccineType = ClinicalCodeableConcept(immunisation.code),
                Subject = _patientReference,
                RefusedIndicator = false,
                Reported = false,
                LotNumber = string.IsNullOrEmpty(immunisation.batch) ? null : immunisation.batch,
                Site = VisionCodeableConcept(immunisation.site),
                Route = VisionCodeableConcept(immunisation.method),
                Explanation = ReasonAsExplanation(immunisation.reason?.FirstDisplayValue ?? immunisation.reasonText),
            };
            FhirUtils.AddExtension(immunization, new KeyValuePair<string, string>("http://fhir.mireto.com/notes", immunisation.notes), false);
            FhirUtils.AddAssociatedEncounter(immunization, immunisation.ConsultIdAsString);
            return immunization;
        }

        private Resource EntryResource(CareRecordReferral referral)
        {
            var observation = ObservationResource(referral);
            // Requests reach this method cast to a referral, so only the runtime type decides the
            // label.
            var category = referral is CareRecordRequest ? "Request" : "Referral";
            // A missing coding contributes a null part, and each coding that is present is tagged
            // with its label. The joined text goes into the notes extension.
            var describe = SeparatedStrings(", ", category, referral.base_type == null ? null : Utils.AddLabel(referral.base_type.FirstDisplayValue, "Type"),
                referral.inpatient == null ? null : Utils.AddLabel(referral.inpatient.FirstDisplayValue, "In/Out"),
                referral.source == null ? null : Utils.AddLabel(referral.source.FirstDisplayValue, "Source"),
                referral.urgency == null ? null : Utils.AddLabel(referral.urgency.FirstDisplayValue, "Urgency"),
                referral.status == null ? null : Utils.AddLabel(referral.status.FirstDisplayValue, "Status"));
            FhirUtils.AddExtension(observation, new KeyValuePair<string, string>("http://fhir.mireto.com/notes", describe), false);
            return observation;
        }

        private Resource EntryResource(CareRecordRecall recall)
        {
            var observation = ObservationResource(recall);
            // The recall date and advice are always passed to AddLabel. Only the status is skipped
            // when its coding is null.
            var describe = SeparatedStrings(", ", "Recall", recall.status == null ? null : Utils.AddLabel(recall.status.FirstDisplayValue, "Status"),
                Utils.AddLabel(recall.recalldate, "Recall date"),
                Utils.AddLabel(recall.recalladv, "Advice"));
            FhirUtils.AddExtension(observation, new KeyValuePair<string, string>("http://fhir.mireto.com/notes", describe), false);
            // The second code is attached as an extension alongside the observation's main code.
            FhirUtils.AddExtension(observation, "http://fhir.mireto.com/codeList", ClinicalCodeableConcept(recall.code2));
            return observation;
        }

        private Resource EntryResource(CareRecordRepeat repeat, Medication medicationResource)
        {
            var medicationPrescription = PrescriptionResource(repeat, medicationResource);
            // Calls the repeat overload, which adds the repeat count and validity period to the
            // base dispense details.
            medicationPrescription.Dispense = DispenseInformation(repeat);
            medicationPrescription.Status = PrescriptionStatus(repeat);
            // The prescriber is the first populated value, trying the prescriber number before the
            // clinician.
            medicationPrescription.Prescriber = ClinicianAsResourceReference(repeat.PrecribnoAsString, repeat.ClinicianAsString);
            FhirUtils.AddExtension(medicationPrescription, new KeyValuePair<string, string>("http://fhir.mireto.com/prescriptionType", Utils.PrescriptionType.RepeatMaster.ToString()), false);
            // The last issue date is recorded only when it is present.
            if (!string.IsNullOrEmpty(repeat.last_issue)) FhirUtils.AddExtension(medicationPrescription, new KeyValuePair<string, string>("http://fhir.mireto.com/lastIssueDate", repeat.last_issue), false);
            return medicationPrescription;
        }

        private Resource EntryResource(CareRecordTherapy therapy, Medication medicationResource)
        {
            var medicationPrescription = PrescriptionResource(therapy, medicationResource);
            // The cast picks the base dispense overload, so therapies get only quantity and supply
            // duration.
            medicationPrescription.Dispense = DispenseInformation((CareRecordBaseTherapy)therapy);
            medicationPrescription.Status = PrescriptionStatus(therapy);
            // The signing GP is tried first, then the prescriber number, then the clinician.
            medicationPrescription.Prescriber = ClinicianAsResourceReference(therapy.sign_gpAsString, therapy.PrecribnoAsString, therapy.ClinicianAsString);
            // A therapy keeps its own prescription type, whereas repeat masters always use
            // RepeatMaster.
            FhirUtils.AddExtension(medicationPrescription, new KeyValuePair<string, string>("http://fhir.mireto.com/prescriptionType", therapy.prescriptionType.ToString()), false);
            return medicationPrescription;
        }

        private MedicationPrescription PrescriptionResource(CareRecordBaseTherapy therapy, Medication medicationResource)
        {
            // Holds the fields common to both prescription kinds. The callers fill in Dispense,
            // Status and Prescriber for each kind.
            return new MedicationPrescription()
            {
                Id = therapy.id,
                DateWritten = therapy.eventdate,
                Patient = _patientReference,
                Medication = FhirUtils.MedicationReference(medicationResource),
                DosageInstruction = DosageInstruction(therapy.dosage),
                Encounter = CreateNameValueResourceReference(FhirResourceReference.Encounter, therapy.ConsultIdAsString),
            };
        }

        private static Medication MedicationResource(CareRecordBaseTherapy therapy)
        {
            // The "med." prefix keeps the Medication id apart from the prescription, which uses
            // the bare therapy id. For example, id "42" gives "med.42".
            return new Medication()
            {
                Id = $"med.{therapy.id}",
                Code = VisionCodeableConcept(therapy.drug_code)
            };
        }

        /// <summary>
        /// Keeps every coding the input carries, rather than choosing a preferred one as
        /// ClinicalCodeableConcept does.
        /// </summary>
        private static CodeableConcept VisionCodeableConcept(VisionCoding visionCoding)
        {
            if (visionCoding == null) return null;

            // A coding with no entries becomes a text-only concept.
            if (Utils.IsNullOrEmpty(visionCoding.coding)) return CreateCodeableConcept(visionCoding.text);

            var result = new CodeableConcept { Coding = new List<Coding>() };
            foreach (var c in visionCoding.coding)
            {
                result.Coding.Add(CreateCoding(c.system, c.code, c.display, UriKind.Absolute));
                // Each coding is added as given and also passed to AddGenericFhirCoding with the
                // same system, code and display.
                FhirUtils.AddGenericFhirCoding(result, c.system, c.code, c.display);
            }
            // Empty text falls back to the first coding's display. The list is known to be
            // non-empty here, so index 0 exists.
            result.Text = string.IsNullOrEmpty(visionCoding.text) ? visionCoding.coding[0].display : visionCoding.text;
            return result;
        }

        /// <summary>
        /// Returns null rather than an empty list when no concept can be built.
        /// </summary>
        private static List<CodeableConcept> ClinicalCodeableConceptList(VisionCoding visionCoding)
        {
            CodeableConcept code = ClinicalCodeableConcept(visionCoding);
            return code != null ? 
                new List<CodeableConcept>
                {
                    code,
                } : null;
        }

        private static List<CodeableConcept> VisionCodeableConceptList(VisionCoding code)
        {
            CodeableConcept concept = VisionCodeableConcept(code);
            return concept != null ?
                new List<CodeableConcept>
                {
                    concept,
                } : null;
        }

        /// <summary>
        /// Null or empty codings yield no concept. Otherwise the native and translated system and
        /// code pairs are both handed to CreateCodeableConceptWithPreferredScheme.
        /// </summary>
        private static CodeableConcept ClinicalCodeableConcept(VisionCoding code)
        {
            if (code == null || code.IsEmpty) return null;
            return CreateCodeableConceptWithPreferredScheme(code.NativeCode?.system, code.NativeCode?.code, code.text, code.TranslatedCode?.system, code.TranslatedCode?.code, UriKind.Absolute);
        }

        private static Period EncounterPeriod(CareRecordConsultation consultation)
        {
            // Both times are combined with the same event date, so the encounter's start and end
            // always fall on that one date.
            var start = DateUtils.FhirConcatDateAndTime(consultation.eventdate, consultation.start_time);
            var end = DateUtils.FhirConcatDateAndTime(consultation.eventdate, consultation.end_time);
            return CreatePeriod(start, end);
        }

        private static List<Encounter.EncounterParticipantComponent> EncounterParticipant(string clinician)
        {
            // An empty clinician gives no participant list, instead of a participant with an empty
            // reference.
            return string.IsNullOrEmpty(clinician) ? null : new List<Encounter.EncounterParticipantComponent>()
            {
                new Encounter.EncounterParticipantComponent()
                {
                    Individual = ClinicianAsResourceReference(clinician),
                },
            };
        }

        private static List<ResourceReference> ClinicianAsResourceReferenceList(string clinician)
        {
            var resourceReference = ClinicianAsResourceReference(clinician);
            return resourceReference != null ? 
                new List<ResourceReference>
                {
                    resourceReference,
                } : null;
        }

        private static ResourceReference ClinicianAsResourceReference(params string[] clinicians)
        {
            // Takes the first argument that IsPopulatedString accepts; for example ("", "123")
            // uses "123". If none qualifies, FirstOrDefault yields null and no reference is built.
            var clinician = clinicians.FirstOrDefault(IsPopulatedString);
            return string.IsNullOrEmpty(clinician) ? null : CreateNameValueResourceReference(FhirResourceReference.Practitioner, clinician);
        }

        private static Quantity CreateQuantity(decimal? value, VisionCoding units, VisionCoding op)
        {
            // Only the first display values of the units and operator codings are used.
            return FhirUtils.CreateQuantity(value, units?.FirstDisplayValue, op?.FirstDisplayValue);
        }

        private static List<Observation.ObservationReferenceRangeComponent> CreateRange(decimal? start, decimal? end)
        {
            // No range is built when both bounds are missing.
            if (start == null && end == null) return null;
            // Both bounds being zero also gives no range. A single zero still counts: 0 and 10
            // gives Low 0 and High 10, while 3.5 and null gives a range whose High comes from
            // ToQuanity(null).
            if (start == 0 && end == 0) return null;
            return new List<Observation.ObservationReferenceRangeComponent>
            {
                new Observation.ObservationReferenceRangeComponent
                {
                    Low = FhirUtils.ToQuanity(start),
                    High = FhirUtils.ToQuanity(end),
                },
            };
        }

        private static CodeableConcept ConvertQualifier(string qualifier)
        {
            // ToObservationInterpretation returns a nullable key/value pair. An unrecognised
            // qualifier gives null and therefore no interpretation.
            var result = ToObservationInterpretation(qualifier);
            return result == null ? null : FhirUtils.CreateCodeableConcept(
                Utils.ObservationInterpretationCodeSystem,
                result.Value.Key,
                result.Value.Value,
                UriKind.Absolute);
        }

        private static AllergyIntolerance.SensitivityStatus AllergyIntoleranceStatus(VisionCoding certainty)
        {
            // Matching is exact and case-sensitive. A null certainty and any unlisted value become
            // Suspected.
            switch (certainty?.FirstDisplayValue)
            {
                case "Absolute":
                case "Certain": return AllergyIntolerance.SensitivityStatus.Confirmed;
                case "Unlikely": return AllergyIntolerance.SensitivityStatus.Refuted;
                default: return AllergyIntolerance.SensitivityStatus.Suspected;
            }
        }

        private static AllergyIntolerance.SensitivityType AllergyIntoleranceSensitivityType(VisionCoding reactionType)
        {
            // "Adverse Effect" is grouped with Allergy. A null or unlisted reaction type becomes
            // Unknown.
            switch (reactionType?.FirstDisplayValue)
            {
                case "Adverse Effect":
                case "Allergy": return AllergyIntolerance.SensitivityType.Allergy;
                case "Intolerance": return AllergyIntolerance.SensitivityType.Intolerance;
                default: return AllergyIntolerance.SensitivityType.Unknown;
            }
        }

        private static List<ResourceReference> SimpleResourceReferenceList(string display)
        {
            // A missing display gives a null reference, and so a null list rather than an empty
            // one.
            var resourceReference = SimpleResourceReference(display);
            return resourceReference != null ? 
                new List<ResourceReference>
                {
                    resourceReference,
                } : null;
        }

        private static ResourceReference SimpleResourceReference(string description, string altText = null)
        {
            // For example, description "" with altText "Unknown" gives "Unknown". If both are
            // empty, the result is null.
            var display = string.IsNullOrEmpty(description) ? altText : description;
            return string.IsNullOrEmpty(display) ? null : FhirUtils.SimpleResourceReference(display);
        }

        private static AllergyIntolerance.Criticality AllergyIntoleranceCriticality(VisionCoding severity)
        {
            // A null severity and any unlisted value fall to Low, so a missing severity looks the
            // same as a low one.
            switch (severity?.FirstDisplayValue)
            {
                case "Moderate": return AllergyIntolerance.Criticality.Medium;
                case "Severe":
                case "Very severe": return AllergyIntolerance.Criticality.High;
                case "Potentially Fatal":
                case "Fatal": return AllergyIntolerance.Criticality.Fatal;
                default: return AllergyIntolerance.Criticality.Low;
            }
        }

        private static Immunization.ImmunizationExplanationComponent ReasonAsExplanation(string reason)
        {
            // An empty reason gives no explanation at all.
            return string.IsNullOrEmpty(reason) ? null :
                new Immunization.ImmunizationExplanationComponent()
                {
                    Reason = FhirUtils.CreateCodeableConceptList(reason),
                };
        }

        private static List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent> DosageInstruction(string dosage)
        {
            // The dosage is kept as free text in a single instruction. An empty dosage gives no
            // instructions.
            return string.IsNullOrEmpty(dosage) ? null :
                new List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent>()
                {
                    new MedicationPrescription.MedicationPrescriptionDosageInstructionComponent()
                    {
                        Text = dosage,
                    },
                };
        }

        private static MedicationPrescription.MedicationPrescriptionStatus PrescriptionStatus(CareRecordTherapy therapy)
        {
            // Therapies map only to Completed or Active, never to Stopped.
            return therapy.IsCompleted() ? MedicationPrescription.MedicationPrescriptionStatus.Completed : MedicationPrescription.MedicationPrescriptionStatus.Active;
        }

        private static MedicationPrescription.MedicationPrescriptionStatus PrescriptionStatus(CareRecordRepeat repeat)
        {
            // Inactivity is checked first, so an inactive repeat is Stopped even if completed. An
            // active repeat is Active until completed, then Completed.
            return !repeat.IsActive ? MedicationPrescription.MedicationPrescriptionStatus.Stopped :
                   !repeat.IsCompleted() ? MedicationPrescription.MedicationPrescriptionStatus.Active : MedicationPrescription.MedicationPrescriptionStatus.Completed;
        }

        private static MedicationPrescription.MedicationPrescriptionDispenseComponent DispenseInformation(CareRecordBaseTherapy therapy)
        {
            // A missing or non-positive number of days gives no duration. For example, 28 gives 28
            // "days" with code "d".
            var duration = therapy.numberdays == null || therapy.numberdays <= 0 ? null : new Duration()
            {
                Value = therapy.numberdays,
                Units = "days",
                Code = "d",
            };
            // The lifted comparison is false for null, so a missing quantity is skipped just like
            // zero and negative ones. Units are taken from the form.
            var quantity = !(therapy.quantity > 0) ? null : new Quantity()
            {
                Value = therapy.quantity,
                Units = therapy.form,
            };
            // Always returns a component, even when both parts are null, so callers can set
            // further fields on it.
            return new MedicationPrescription.MedicationPrescriptionDispenseComponent()
            {
                Quantity = quantity,
                ExpectedSupplyDuration = duration,
            };
        }

        private static MedicationPrescription.MedicationPrescriptionDispenseComponent DispenseInformation(CareRecordRepeat repeat)
        {
            // The cast is needed to reach the base overload. Without it, the call would resolve to
            // this method and recurse.
            var dispense = DispenseInformation((CareRecordBaseTherapy)repeat);
            // A max_issues of 0 leaves the repeat count unset. For example, 6 is passed through as
            // 6.
            var repeats = repeat.max_issues == 0 ? default(int?) : repeat.max_issues;
            // A validity period is built only when an until date is present. It runs from the
            // event date to the until date.
            var period = string.IsNullOrEmpty(repeat.until_date) ? null : ValidityPeriod(repeat.eventdate, repeat.until_date);

            dispense.NumberOfRepeatsAllowed = repeats;
            dispense.ValidityPeriod = period;

            return dispense;
        }

        private static Period ValidityPeriod(string eventDate, string untilDate)
        {
            // Both strings go into the Period as given, without parsing.
            return string.IsNullOrEmpty(untilDate) ? null : new Period()
            {
                Start = eventDate,
                End = untilDate,
            };
        }
    }
}
