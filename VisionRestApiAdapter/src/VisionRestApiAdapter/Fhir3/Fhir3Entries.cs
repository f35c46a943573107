/*
 * Turns the coded entries of a care record into FHIR STU3 resources and collects them so they can
 * be added to a Bundle. The base class drives the process: it calls Init with the patient, then
 * one Add override per record item. Each override picks a builder that maps the item to an
 * Encounter, Observation, Condition, AllergyIntolerance, Immunization or MedicationRequest. Every
 * builder points its subject or patient field at the single patient reference set in Init, so Init
 * must run before any Add call. Static helpers at the end turn coded values, clinicians,
 * quantities and status strings into FHIR types.
 */
extern alias stu3;
using Common;
using Fhir3;
using stu3::Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using static Common.Utils;
using static Fhir3.FhirUtils3;
using static VisionRestApiAdapter.FhirEntriesBase;
using Encounter = stu3::Hl7.Fhir.Model.Encounter;
using Immunization = stu3::Hl7.Fhir.Model.Immunization;
using Observation = stu3::Hl7.Fhir.Model.Observation;

namespace VisionRestApiAdapter.Fhir3
{
    public class Fhir3Entries : FhirEntries<DomainResource>
    {
        /// <summary>
        /// Label passed to AsAnnotationList when notes become Condition and AllergyIntolerance
        /// annotations.
        /// </summary>
        private const string TextAnnotation = "Text";
        /// <summary>
        /// Shared by every resource built here as its Subject or Patient, so all entries in the
        /// bundle point at one patient; it stays null until Init runs.
        /// </summary>
        private ResourceReference _patientReference;

        public Fhir3Entries(CareRecord careRecord) : base(careRecord)
        {
        }

        protected override void Init(CareRecordPatient patient)
        {
            // A null patient still produces a reference, just with a null id, so later builders
            // never need to check for a missing patient.
            _patientReference = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patient?.id, null);
        }

        public void AddToBundle(Bundle bundle)
        {
            // A null bundle makes this a no-op instead of throwing; nothing is cleared, so calling
            // this again adds the same entries a second time.
            if (bundle == null) return;

            foreach (var entry in Entries)
            {
                // The second argument is the entry's full URL, which is left empty here.
                bundle.AddResourceEntry(entry, null);
            }
        }

        protected override void AddEncounter(CareRecordConsultation consultation)
        {
            Entries.Add(EntryResource(consultation));
        }

        protected override void AddEntry(CareRecordCodedEntryWithValue entry)
        {
            // Coded entries in the Diagnosis category become Condition resources; every other
            // coded entry becomes an Observation carrying a value.
            var fhirEntry = entry.IsCategory("Diagnosis")
                ? ConditionResource(entry) : EntryResource(entry);
            Entries.Add(fhirEntry);
        }

        protected override void AddBloodPressure(CareRecordBp bp)
        {
            Entries.Add(EntryResource(bp));
        }

        protected override void AddAllergy(CareRecordAllergy allergy)
        {
            var entry = allergy.drug_code != null && !allergy.drug_code.IsEmpty
                ? DrugAllergy(allergy) : NonDrugAllergy(allergy);
            Entries.Add(entry);
        }

        protected override void AddFreeText(CareRecordFreeText freeText)
        {
            Entries.Add(EntryResource(freeText));
        }

        protected override void AddImmunisation(CareRecordImmunisation immunisation)
        {
            Entries.Add(EntryResource(immunisation));
        }

        protected override void AddMedicationReview(CareRecordMedicationReview medicationReview)
        {
            Entries.Add(EntryResource(medicationReview));
        }

        protected override void AddReferral(CareRecordReferral referral)
        {
            Entries.Add(EntryResource(referral));
        }

        protected override void AddRequest(CareRecordRequest request)
        {
            // The cast picks the referral overload, which checks for CareRecordRequest to label
            // the comment "Request" rather than "Referral".
            Entries.Add(EntryResource((CareRecordReferral) request));
        }

        protected override void AddRepeatMaster(CareRecordRepeat repeat)
        {
            Entries.Add(EntryResource(repeat));
        }

        protected override void AddTherapy(CareRecordTherapy therapy)
        {
            Entries.Add(EntryResource(therapy));
        }

        protected override void AddRecall(CareRecordRecall recall)
        {
            Entries.Add(EntryResource(recall));
        }

        //
        // Entries
        //

        private Encounter EntryResource(CareRecordConsultation consultation)
        {
            // Consultations are always reported as finished. Type comes from the category coding
            // and Reason from the free-text description.
            return new Encounter
            {
                Id = consultation.id,
                Type = VisionCodeableConceptList(consultation.category),
                Status = Encounter.EncounterStatus.Finished,
                Subject = _patientReference,
                Period = EncounterPeriod(consultation),
                Participant = ParticipantList(consultation.ClinicianAsString),
                Reason = FhirUtils3.CreateCodeableConceptList(consultation.descript, true)
            };
        }

        /// <summary>
        /// Builds on the shared Observation base, then adds the measured value, the reference
        /// range, an interpretation mapped from the qualifier and the value's coded description.
        /// The description is appended to any notes already in Comment.
        /// </summary>
        private DomainResource EntryResource(CareRecordCodedEntryWithValue entry)
        {
            var observation = ObservationResource(entry);
            observation.Value = CreateQuantity(entry.valueAsDecimal, entry.unit, entry.opratrval);
            observation.ReferenceRange = CreateRange(entry.start_rnge, entry.end_rnge);
            observation.Interpretation = ConvertQualifier(entry.qualifier?.FirstDisplayValue);
            observation.Comment = Utils.CommaStrings(observation.Comment, entry.valueAsVisionCoding?.Description);
            return observation;
        }

        /// <summary>
        /// Systolic and diastolic readings are stored as two components of one Observation rather
        /// than as separate resources.
        /// </summary>
        private DomainResource EntryResource(CareRecordBp bp)
        {
            var bloodPressure = ObservationResource(bp);
            bloodPressure.AddComponent(SystolicComponent(bp.systolic));
            bloodPressure.AddComponent(DiastolicComponent(bp.diastolic));
            return bloodPressure;
        }

        /// <summary>
        /// Observation represents information sourced by measurements, clinician statements or other means.
        /// </summary>
        private Observation ObservationResource(CareRecordCodedEntry entry)
        {
            // Issued is taken from the event date. Performer holds at most one practitioner, the
            // clinician.
            var observation = new Observation
            {
                Meta = MetaProfile(Utils.CareConnectGpcObservation),
                Id = entry.id,
                Status = ObservationStatus.Final,
                Code = ClinicalCodeableConcept(entry.code),  // 1..1
                Subject = _patientReference,  // 0..1 the patient whose heath the observation is describing
                Context = ResourceReference(FhirResourceReference.Encounter, entry.ConsultIdAsString), // ed: 0..1 healthcare event during which this observation is made
                Issued = entry.eventdate.FhirDateToDate(),  // 0..1
                Performer = ClinicianAsResourceReferenceList(entry.ClinicianAsString),  // : 0..* Who and/or what responsible for making the observation
                // ed: Comments about the observation or the results
                Comment = Utils.OrDefaultComment(entry.notes),
                // Maps to care connect extension:
                // https://fhir.hl7.org.uk/STU3/StructureDefinition/Extension-CareConnect-Episodicity-1
                // So only going for an extension if it's present (probably not, as Vision doesn't store it)
            };

            // Episode is optional on the record, so null-propagation hands on nothing when it is
            // absent.
            observation.TryAddExtension("http://galrifen.com/vision#episodicity", entry.episode?.FirstDisplayValue);

            return observation;
        }

        private DomainResource ConditionResource(CareRecordCodedEntry entry)
        {
            // Diagnoses map to Condition with the same code, patient, encounter and clinician
            // fields as Observation. Notes become annotations, not a comment.
            return new Condition
            {
                Meta = MetaProfile(Utils.CareConnectGpcCondition),
                Id = entry.id,
                ClinicalStatus = ConditionStatus(entry.IsActive),  // R: Little point in supporting other options as Vision is not storing it currently
                Code = ClinicalCodeableConcept(entry.code),
                Subject = _patientReference,
                Context = ResourceReference(FhirResourceReference.Encounter, entry.ConsultIdAsString), // ed: 0..1 healthcare event during which this observation is made
                AssertedDate = entry.eventdate,
                Asserter = ClinicianAsResourceReference(entry.ClinicianAsString),  // FHIR: Reference(Patient | Practitioner | RelatedPerson)
                Note = entry.notes.AsAnnotationList(TextAnnotation)  // FHIR: "Free text"
            };
        }

        /// <summary>
        /// Shares the AllergyIntolerance builder with DrugAllergy and differs only in the allergy
        /// type flag.
        /// </summary>
        private DomainResource NonDrugAllergy(CareRecordAllergy allergy)
        {
            var allergyIntolerance = EntryResource(allergy);
            allergyIntolerance.AddAllergyType(isMedication: false);
            return allergyIntolerance;
        }

        /// <summary>
        /// Runs after EntryResource so the drug can be attached to any reaction already built from
        /// the record; without a reaction, AddDrugCoded makes one.
        /// </summary>
        private DomainResource DrugAllergy(CareRecordAllergy allergy)
        {
            var allergyIntolerance = EntryResource(allergy);
            AddDrugCoded(allergyIntolerance, allergy.drug_code);
            allergyIntolerance.AddAllergyType(isMedication: true);
            return allergyIntolerance;
        }

        private AllergyIntolerance EntryResource(CareRecordAllergy allergy)
        {
            // Certainty, reaction type and severity are mapped by the switch helpers below. Type
            // and Criticality stay null when the display value is not recognised. The clinician is
            // used as both asserter and recorder.
            var allergyIntolerance = new AllergyIntolerance
            {
                Id = allergy.id,
                ClinicalStatus = AllergyStatus(allergy.IsActive),  // R
                VerificationStatus = VerificationStatus(allergy.certainty),
                Type = AllergyType(allergy.reaction_type),
                Criticality = Criticality(allergy.severity),
                Code = ClinicalCodeableConcept(allergy.code),
                Patient = _patientReference,
                AssertedDate = allergy.eventdate,  // ed: When recorded
                Asserter = ClinicianAsResourceReference(allergy.ClinicianAsString),
                Recorder = ClinicianAsResourceReference(allergy.ClinicianAsString),
                Note = allergy.notes.AsAnnotationList(TextAnnotation),
                Reaction = ReactionComponentList(allergy.reaction),
            };

            // Links the allergy to its consultation; AllergyIntolerance has no Context field like
            // Observation and Condition do.
            allergyIntolerance.AddAssociatedEncounter(allergy.ConsultIdAsString);

            return allergyIntolerance;
        }

        private DomainResource EntryResource(CareRecordFreeText freeText)
        {
            var observation = ObservationResource(freeText);
            // Needs to have a Code but this may not be present on a free text observation
            observation.Code = observation.Code ?? "Free text observation".CreateCodeableConcept(false);
            // Order gives the text type first, then the subject, then any notes already in
            // Comment, e.g. "Letter, Clinic visit, notes".
            observation.Comment = Utils.CommaStrings(freeText.texttype?.FirstDisplayValue, freeText.subject,
                observation.Comment);
            return observation;
        }

        private DomainResource EntryResource(CareRecordImmunisation immunisation)
        {
            // Every recorded immunisation is reported as completed and given. Explanation uses the
            // coded reason's display value and falls back to the free-text reason.
            return new Immunization
            {
                Meta = MetaProfile(Utils.CareConnectGpcImmunization),
                Id = immunisation.id,
                Status = Immunization.ImmunizationStatusCodes.Completed,  // R, vision doesn't record so assuming completed
                NotGiven = false,  // R, sold to imms if its been recorded as such
                VaccineCode = ClinicalCodeableConcept(immunisation.code),
                Patient = _patientReference,
                Encounter = ResourceReference(FhirResourceReference.Encounter, immunisation.ConsultIdAsString),
                Date = immunisation.eventdate,
                PrimarySource = true, // value of recorded as entry has come direct from source
                Practitioner = ImmsParticipantList(immunisation.ClinicianAsString),  // who is responsible for the administration of the medication
                LotNumber = string.IsNullOrEmpty(immunisation.batch) ? null : immunisation.batch,
                Site = VisionCodeableConcept(immunisation.site),
                Route = VisionCodeableConcept(immunisation.method),
                Note = AnnotationList(immunisation.reasonText, immunisation.notes),
                // ed: Administered but didn't complete due to adverse reaction or other reason
                Explanation = ReasonAsExplanation(immunisation.reason?.FirstDisplayValue ?? immunisation.reasonText)
            };
        }

        private DomainResource EntryResource(CareRecordMedicationReview medicationReview)
        {
            var observation = ObservationResource(medicationReview);
            // The next review date goes in an extension, since Observation has no field for it.
            observation.TryAddExtension("http://fhir.mireto.com/review", medicationReview.next_revie);
            return observation;
        }

        private DomainResource EntryResource(CareRecordReferral referral)
        {
            var observation = ObservationResource(referral);
            // CareRecordRequest reaches this overload through AddRequest, so the type test is the
            // only thing that tells requests and referrals apart.
            var referralDescription = referral is CareRecordRequest ? "Request" : "Referral";
            // Each part gets a label, e.g. "Referral, Type: X, Urgency: Y, notes";
            // observation.Comment goes last so notes come after the referral details.
            observation.Comment = SeparatedStrings(", ", referralDescription,
                referral.base_type?.FirstDisplayValue.AddLabel("Type"),
                referral.inpatient?.FirstDisplayValue.AddLabel("In/Out"),
                referral.source?.FirstDisplayValue.AddLabel("Source"),
                referral.urgency?.FirstDisplayValue.AddLabel("Urgency"),
                referral.status?.FirstDisplayValue.AddLabel("Status"),
                observation.Comment
            );
            return observation;
        }

        private DomainResource EntryResource(CareRecordRecall recall)
        {
            var observation = ObservationResource(recall);
            // Status, recall date and advice come before any notes; the second code goes in an
            // extension rather than replacing the Observation code.
            observation.Comment = SeparatedStrings(", ", "Recall",
                recall.status?.FirstDisplayValue.AddLabel("Status"), recall.recalldate.AddLabel("Recall date"),
                recall.recalladv.AddLabel("Advice"), observation.Comment);
            observation.AddExtension("http://fhir.mireto.com/codeList", ClinicalCodeableConcept(recall.code2));
            return observation;
        }

        private DomainResource EntryResource(CareRecordTherapy therapy)
        {
            // Returns null when Presciption cannot build a medication, i.e. when the drug code is
            // missing or cannot be converted.
            var prescription = Presciption(therapy);
            if (prescription == null) return null;
            prescription.Status = PrescriptionStatus(therapy);
            // Repeat issues are marked as instance orders of a repeat plan; any other therapy is a
            // plain order.
            prescription.Intent = therapy.prescriptionType == PrescriptionType.RepeatIssue
                ? MedicationRequest.MedicationRequestIntent.InstanceOrder : MedicationRequest.MedicationRequestIntent.Order;
            prescription.DispenseRequest = DispenseInformation(therapy);
            prescription.AddPrescriptionTypeExtension();

            return prescription;
        }

        private DomainResource EntryResource(CareRecordRepeat repeat)
        {
            // A repeat master is the plan behind repeat issues, so its intent is Plan rather than
            // Order.
            var prescription = Presciption(repeat);
            if (prescription == null) return null;
            prescription.Status = PrescriptionStatus(repeat);
            prescription.Intent = MedicationRequest.MedicationRequestIntent.Plan;
            prescription.DispenseRequest = DispenseInformation(repeat);
            // Uses the repeat count set by DispenseInformation(CareRecordRepeat), so that call
            // must come first; a max_issues of zero reaches this as null.
            prescription.AddCareConnectRepeatInfoExtension(
                prescription.DispenseRequest?.NumberOfRepeatsAllowed,
                repeat.num_issues,
                repeat.until_date.FhirToDateTime()
            );
            prescription.TryAddExtension("http://fhir.mireto.com/lastIssueDate", repeat.last_issue);

            return prescription;
        }

        /// <summary>
        /// The overlap between MedicationRequest (FHIR) and CarePlanIntent (CareRecordTherapy) means
        /// that a lot of the support code can be shared between them
        /// </summary>
        private MedicationRequest Presciption(CareRecordBaseTherapy therapy)
        {
            // Without a drug code there is nothing to prescribe, so no resource is built.
            if (therapy?.drug_code == null) return null;

            var medication = VisionCodeableConcept(therapy.drug_code).ToMedication("1");
            if (medication == null) return null;

            // Requester is the first populated of signing GP, prescriber and clinician, e.g. ("",
            // "P1", "C2") gives P1.
            var requester = ClinicianAsResourceReference(therapy.sign_gpAsString,
                therapy.PrecribnoAsString, therapy.ClinicianAsString);

            // Medication points at a contained resource, not an external one, and the same
            // requester reference is used for both Requester and Recorder.
            var therapyEntry = new MedicationRequest
            {
                Meta = MetaProfile(Utils.CareConnectGpcMedicationRequest),
                Id = therapy.id,
                AuthoredOn = therapy.eventdate,
                Subject = _patientReference,
                Medication = medication.AsContainedReference(),
                DosageInstruction = DosageInstruction(therapy.dosage),
                Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, therapy.ConsultIdAsString), // Encounter
                Requester = requester.AsRequesterComponent(),
                Recorder = requester
            };

            // The medication must also be added to Contained so the contained reference made above
            // resolves inside this resource.
            therapyEntry.Contained.Add(medication);
            return therapyEntry;
        }

        private static CodeableConcept VisionCodeableConcept(VisionCoding visionCoding)
        {
            // With no codings, the concept holds only the text; otherwise every coding is copied
            // and Text is set to the description.
            if (visionCoding == null) return null;
            if (visionCoding.coding.IsNullOrEmpty()) return visionCoding.text.CreateCodeableConcept(false);
            var visionConcept = new CodeableConcept();
            foreach (var c in visionCoding.coding)
            {
                visionConcept.AddCoding(c.system, c.code, c.display);
            }
            visionConcept.Text = visionCoding.Description;
            return visionConcept;
        }

        private static List<CodeableConcept> VisionCodeableConceptList(VisionCoding visionCoding)
        {
            var concept = VisionCodeableConcept(visionCoding);
            // Wraps a single concept in a list for list-typed FHIR fields; null stays null instead
            // of becoming an empty list.
            return concept != null ? new List<CodeableConcept> { concept } : null;
        }

        private static List<CodeableConcept> ClinicalCodeableConceptList(VisionCoding code)
        {
            var concept = ClinicalCodeableConcept(code);
            return concept != null ? new List<CodeableConcept> { concept } : null;
        }

        private static Period EncounterPeriod(CareRecordConsultation consultation)
        {
            // Both ends share the event date and differ only in time, so a consultation is treated
            // as taking place on one day.
            var startDate = DateUtils.FhirConcatDateAndTime(consultation.eventdate, consultation.start_time);
            var endDate = DateUtils.FhirConcatDateAndTime(consultation.eventdate, consultation.end_time);
            return startDate.CreatePeriod(endDate);
        }

        private static List<Encounter.ParticipantComponent> ParticipantList(string clinician)
        {
            // An empty clinician gives no participant list at all, not a participant with no
            // individual.
            if (!string.IsNullOrEmpty(clinician))
            {
                return new List<Encounter.ParticipantComponent>
                {
                    new Encounter.ParticipantComponent
                    {
                        Individual = ClinicianAsResourceReference(clinician),
                    }
                };
            }

            return null;
        }

        private static List<ResourceReference> ClinicianAsResourceReferenceList(string clinician)
        {
            var clinicianResource = ClinicianAsResourceReference(clinician);
            // As with the concept lists, a missing clinician gives null rather than an empty list.
            return clinicianResource != null ? new List<ResourceReference> { clinicianResource } : null;
        }

        private static List<Immunization.PractitionerComponent> ImmsParticipantList(string clinician)
        {
            if (!string.IsNullOrEmpty(clinician))
            {
                return new List<Immunization.PractitionerComponent>
                {
                    new Immunization.PractitionerComponent
                    {
                        Actor = ClinicianAsResourceReference(clinician),
                    }
                };
            }

            return null;
        }

        private static ResourceReference ClinicianAsResourceReference(params string[] clinicians)
        {
            // Takes the first argument that IsPopulatedString accepts. If there is none, no
            // practitioner reference is made.
            var clinician = clinicians.FirstOrDefault(IsPopulatedString);
            return !string.IsNullOrEmpty(clinician) ? FhirUtils3.ResourceReference(FhirResourceReference.Practitioner, clinician) : null;
        }

        private static Condition.ConditionClinicalStatusCodes ConditionStatus(bool isActive)
        {
            return isActive ? Condition.ConditionClinicalStatusCodes.Active : Condition.ConditionClinicalStatusCodes.Inactive;
        }

        private static CodeableConcept ClinicalCodeableConcept(VisionCoding code)
        {
            // Empty codes give null so optional fields are left out; the concept carries the
            // native code with its text and, if present, a translated code.
            if (code == null || code.IsEmpty) return null;

            return FhirUtils3.CreateCodeableConcept(
                code.NativeCode?.system,
                code.NativeCode?.code,
                code.text,
                code.TranslatedCode?.system,
                code.TranslatedCode?.code
            );
        }

        private static Quantity CreateQuantity(decimal? value, VisionCoding units, VisionCoding op)
        {
            // Units and operator are coded values, so their first display values are taken before
            // building the quantity.
            return CreateQuantity(value, units?.FirstDisplayValue, op?.FirstDisplayValue);
        }

        private static Quantity CreateQuantity(decimal? value, string units, string qualifier = null)
        {
            // Without a numeric value no quantity is made, even if units or an operator are
            // present.
            if (value == null) return null;

            return new Quantity
            {
                Value = value,
                Unit = string.IsNullOrEmpty(units) ? null : units,
                Comparator = qualifier.ToQuantityComparator()
            };
        }

        private static List<Observation.ReferenceRangeComponent> CreateRange(decimal? start, decimal? end)
        {
            if (start == null && end == null) return null;
            // A range of exactly 0 to 0 counts as no range, e.g. start_rnge 0 and end_rnge 0 give
            // null, while 0 to 5 gives a range.
            if (start == 0 && end == 0) return null;

            return new List<Observation.ReferenceRangeComponent>
            {
                new Observation.ReferenceRangeComponent()
                {
                    Low = start.ToSimpleQuanity(),
                    High = end.ToSimpleQuanity()
                }
            };
        }

        private static CodeableConcept ConvertQualifier(string qualifier)
        {
            // Qualifiers with no interpretation mapping give null; a match supplies both the code
            // and its display.
            var mapped = ToObservationInterpretation(qualifier);
            if (mapped == null) return null;
            return FhirUtils3.CreateCodeableConcept(Utils.ObservationInterpretationCodeSystem3,
                mapped.Value.Key, mapped.Value.Value);
        }

        //
        // Systolic/diastolic blood pressure
        //

        private static Observation.ComponentComponent SystolicComponent(decimal? value)
        {
            // Fixed coding for systolic pressure in both the original and translated systems, so
            // every blood pressure reading carries the same component codes.
            var codeableConcept = FhirUtils3.CreateCodeableConcept(
                system: "READ2",
                code: "2469.00",
                display: "Systolic blood pressure",
                translatedSystem: "SNOMED",
                translatedCode: "163030003"
            );
            // The fixed element ids "1" and "2" tell the two components apart within one
            // Observation.
            return BloodPressureComponent("1", codeableConcept, value);
        }

        private static Observation.ComponentComponent DiastolicComponent(decimal? value)
        {
            var codeableConcept = FhirUtils3.CreateCodeableConcept(
                system: "READ2",
                code: "246A.00",
                display: "Diastolic blood pressure",
                translatedSystem: "SNOMED",
                translatedCode: "163031004"
            );
            return BloodPressureComponent("2", codeableConcept, value);
        }

        private static Observation.ComponentComponent BloodPressureComponent(string id, CodeableConcept codeableConcept, decimal? value)
        {
            // A reading of zero is treated as not recorded, the same as null, so that component is
            // not built.
            if (value == null || value == 0) return null;

            return new Observation.ComponentComponent
            {
                ElementId = id,
                Code = codeableConcept,
                Value = new Quantity
                {
                    Value = value,
                    Unit = "mm Hg",
                }
            };
        }

        private static AllergyIntolerance.AllergyIntoleranceClinicalStatus AllergyStatus(bool active)
        {
            return active ? AllergyIntolerance.AllergyIntoleranceClinicalStatus.Active : AllergyIntolerance.AllergyIntoleranceClinicalStatus.Inactive;
        }

        private static AllergyIntolerance.AllergyIntoleranceVerificationStatus VerificationStatus(VisionCoding certainty)
        {
            // "Absolute" and "Certain" confirm the allergy and "Unlikely" refutes it; any other or
            // missing certainty is reported as unconfirmed.
            switch (certainty?.FirstDisplayValue)
            {
                case "Absolute":
                case "Certain":
                    return AllergyIntolerance.AllergyIntoleranceVerificationStatus.Confirmed;
                case "Unlikely":
                    return AllergyIntolerance.AllergyIntoleranceVerificationStatus.Refuted;
                default:
                    return AllergyIntolerance.AllergyIntoleranceVerificationStatus.Unconfirmed;
            }
        }

        private static AllergyIntolerance.AllergyIntoleranceType? AllergyType(VisionCoding reaction)
        {
            // Adverse effects are reported as allergies; unrecognised reaction types leave Type
            // unset.
            switch (reaction?.FirstDisplayValue)
            {
                case "AdverseEffect":
                case "Allergy":
                    return AllergyIntolerance.AllergyIntoleranceType.Allergy;
                case "Intolerance":
                    return AllergyIntolerance.AllergyIntoleranceType.Intolerance;
                default:
                    return null;
            }
        }

        private static AllergyIntolerance.AllergyIntoleranceCriticality? Criticality(VisionCoding severity)
        {
            // Minimal and mild severities map to low criticality, moderate and above to high;
            // matching is exact, so differently spelled values give null.
            switch (severity?.FirstDisplayValue)
            {
                case "Minimal":
                case "Mild":
                    return AllergyIntolerance.AllergyIntoleranceCriticality.Low;
                case "Moderate":
                case "Severe":
                case "Very severe":
                case "V Severe":
                case "Potentially Fatal":
                case "Fatal":
                    return AllergyIntolerance.AllergyIntoleranceCriticality.High;
                default:
                    return null;
            }
        }

        private static List<AllergyIntolerance.ReactionComponent> ReactionComponentList(VisionCoding reaction)
        {
            // The reaction coding becomes the manifestation of a single reaction component.
            var reactions = ClinicalCodeableConceptList(reaction);
            return reactions != null ? new List<AllergyIntolerance.ReactionComponent> { new AllergyIntolerance.ReactionComponent { Manifestation = reactions } } : null;
        }

        private static void AddDrugCoded(AllergyIntolerance allergy, VisionCoding drug)
        {
            if (drug == null) return;
            // If the record had no reaction, one is created with a generic drug-allergy
            // manifestation so there is somewhere to put the substance.
            if (allergy.Reaction.IsNullOrEmpty()) allergy.Reaction = new List<AllergyIntolerance.ReactionComponent>
            {
                new AllergyIntolerance.ReactionComponent { Manifestation = DrugAllergyConcept() }
            };
            // The drug is only set as the substance of the first reaction, even when there are
            // several.
            allergy.Reaction[0].Substance = VisionCodeableConcept(drug);
        }

        private static Immunization.ExplanationComponent ReasonAsExplanation(string reason)
        {
            // The reason text becomes a codeable concept list with no coding.
            return !string.IsNullOrEmpty(reason) ? new Immunization.ExplanationComponent { Reason = reason.CreateCodeableConceptList(true) } : null;
        }

        private static List<Annotation> AnnotationList(params string[] list)
        {
            // Null strings are dropped, so a missing reason text or missing notes adds no
            // annotation.
            return list.Where(s => s != null).AsAnnotationList(false);
        }

        private static List<Dosage> DosageInstruction(string dosage)
            => !string.IsNullOrEmpty(dosage) ? new List<Dosage> { new Dosage { Text = dosage } } : null;

        /// <summary>
        /// Therapies are completed or active; only repeats can also be stopped.
        /// </summary>
        private static MedicationRequest.MedicationRequestStatus? PrescriptionStatus(CareRecordTherapy therapy)
        {
            return therapy.IsCompleted() ? MedicationRequest.MedicationRequestStatus.Completed : MedicationRequest.MedicationRequestStatus.Active;
        }

        private static MedicationRequest.MedicationRequestStatus? PrescriptionStatus(CareRecordRepeat repeat)
        {
            // Inactive repeats count as stopped before completion is checked, so a repeat that is
            // both inactive and completed is reported as stopped.
            if (!repeat.IsActive) return MedicationRequest.MedicationRequestStatus.Stopped;
            return repeat.IsCompleted() ? MedicationRequest.MedicationRequestStatus.Completed : MedicationRequest.MedicationRequestStatus.Active;
        }

        private static MedicationRequest.DispenseRequestComponent DispenseInformation(CareRecordBaseTherapy therapy)
        {
            // Zero or negative values leave each part out, e.g. numberdays 28 gives a 28-day
            // supply duration and numberdays 0 gives none.
            var expectedSupplyDuration = therapy.numberdays > 0
                ? new Duration { Value = therapy.numberdays, Unit = "days", Code = "d" } : null;

            var quantity = therapy.quantity > 0
                ? new SimpleQuantity { Value = therapy.quantity, Unit = therapy.form } : null;

            return new MedicationRequest.DispenseRequestComponent
            {
                Quantity = quantity,
                ExpectedSupplyDuration = expectedSupplyDuration,
            };
        }

        private static MedicationRequest.DispenseRequestComponent DispenseInformation(CareRecordRepeat repeat)
        {
            // Starts from the shared therapy dispense details and adds the repeat limits.
            var repeatInfo = DispenseInformation((CareRecordBaseTherapy) repeat);
            repeatInfo.NumberOfRepeatsAllowed = repeat.max_issues == 0 ? (int?) null : repeat.max_issues;
            // Validity runs from the event date to the until date.
            repeatInfo.ValidityPeriod = string.IsNullOrEmpty(repeat.until_date) ? null : ValidityPeriod(repeat.eventdate, repeat.until_date);
            return repeatInfo;
        }

        private static Period ValidityPeriod(string eventDate, string untilDate)
            => !string.IsNullOrEmpty(untilDate) ? new Period {Start = eventDate, End = untilDate} : null;
    }
}
