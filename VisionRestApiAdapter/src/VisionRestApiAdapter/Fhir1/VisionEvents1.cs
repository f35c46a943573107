/*
 * Converts FHIR resources into a VisionWrite payload for one patient, using either a single
 * Condition or the entries of a bundle. For a bundle, the encounter's start date seeds the event
 * set. Each filtered entry is then dispatched by resource type to an Add method. Each Add method
 * turns a coded resource into a typed care-record entry, or into a free-text entry when no usable
 * coding is found. Blood pressure observations are held back and paired through a shared
 * BloodPressureLinkByParent, and any left unpaired are written afterwards as ordinary
 * observations. Entries accumulate through the inherited Add, and ToVisionData builds the final
 * payload from the patient's entity id and date of birth.
 */
using Common;
using Fhir1;
using Hl7.Fhir.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisionRestApiAdapter.Fhir1
{
    public class VisionEvents1 : VisionEvents
    {
        VisionEvents1(CareRecordCodedEntryWithValue entry) : base(entry) { }
        VisionEvents1(string encounterDate) : base(encounterDate) { }

        public static VisionWrite ToVisionData(Condition condition, PatientDemographics patient)
        {
            // The condition is converted first and handed to the base constructor as the only
            // entry, so no encounter lookup happens on this path.
            var visionEvents = new VisionEvents1(FromCondition(condition));
            return visionEvents.ToVisionData(patient.entity_id, patient.dob);
        }

        public static VisionWrite ToVisionData(IEnumerable<BundleEntry> entries, PatientDemographics patient)
        {
            // Cast throws InvalidCastException if any bundle entry is not a ResourceEntry, so
            // every entry must be one.
            var resourceEntries = entries.Cast<ResourceEntry>().ToList();
            // The encounter start is cut to at most 10 characters, so a date-time string keeps
            // only its leading date part; a missing Period gives a null date.
            var encounterDate = FhirUtils.CheckEntriesAndGetEncounter(resourceEntries, true).Period?.Start.ToMaxLength(10);
            var visionEvents = new VisionEvents1(encounterDate);
            visionEvents.FromFhir(resourceEntries);
            return visionEvents.ToVisionData(patient.entity_id, patient.dob);
        }

        /// <summary>
        /// Blood pressure entries go to the linker instead of AddResource, so they never reach
        /// AddObservation in the main loop.
        /// </summary>
        void FromFhir(List<ResourceEntry> fhirResourceEntries)
        {
            var bpLinkByParent = new BloodPressureLinkByParent();
            foreach (var entry in fhirResourceEntries.Where(FhirUtils.ResourcesToTransform))
            {
                if (BloodPressureLink.IsBloodPressure(entry))
                {
                    // A null result means nothing is written for this entry yet; entries the
                    // linker never groups come back from GetOrphans below.
                    var entries = bpLinkByParent.TryToLinkWith(entry);
                    if (entries != null)
                    {
                        AddBloodPressure(entries);
                    }
                }
                else
                {
                    AddResource(entry.Resource, fhirResourceEntries);
                }
            }

            // Orphans are written as ordinary observations, so an unpaired blood pressure reading
            // is still recorded on its own.
            foreach (var entry in bpLinkByParent.GetOrphans())
            {
                AddObservation(entry.Resource);
            }
        }

        /// <summary>
        /// Each resource type matches at most one Add method; any type that none of them accepts
        /// falls through to AddDocument, which ignores it, so it is dropped without error.
        /// </summary>
        void AddResource(Resource resource, List<ResourceEntry> entries)
        {
            if (AddCondition(resource)) return;
            if (AddObservation(resource)) return;
            if (AddAllergy(resource)) return;
            if (AddImmunization(resource)) return;
            if (AddPrescription(resource, entries)) return;
            AddDocument(resource, entries);
        }

        bool AddCondition(Resource resource)
        {
            if (!(resource is Condition condition)) return false;
            Add(FromCondition(condition));
            return true;
        }

        bool AddObservation(Resource resource)
        {
            if (!(resource is Observation observation)) return false;
            // An observation whose name has no preferred or alternate coding is stored as free
            // text built from the name display and comments.
            var coding = ToVisionCoding(observation.Name);
            if (coding == null)
                Add(ToFreeText(observation.Issued.ToFhirDateString(), observation.Name, observation.Comments));
            else
                Add(FromObservation(observation, coding));
            return true;
        }

        static CareRecordFreeText ToFreeText(string eventDate, CodeableConcept codeableConcept, string comments)
            => CareRecordFreeText.Create(eventDate, Utils.JoinStrings(codeableConcept.DisplayValue(), comments));

        bool AddAllergy(Resource resource)
        {
            if (!(resource is AllergyIntolerance allergy)) return false;
            // Both codings come from extensions on the allergy resource rather than from a code
            // field.
            var allergyCode = ToVisionCoding(allergy.GetCodeableConceptExtension("http://fhir.mireto.com/codeList"));
            var drugCode = ToVisionCoding(allergy.GetCodeableConceptExtension("http://fhir.mireto.com/drugList"));
            // A drug coding takes priority and can be written even when the allergy coding is
            // null; only the allergy coding gives a plain coded entry; neither gives free text
            // holding the notes.
            if (drugCode != null)
                Add(FromDrugAllergy(allergy, drugCode, allergyCode));
            else if (allergyCode != null)
                Add(FromAllergy(allergy, allergyCode));
            else
                Add(CareRecordFreeText.Create(allergy.RecordedDate, AllergyNotes(allergy)));
            return true;
        }

        bool AddImmunization(Resource resource)
        {
            if (!(resource is Immunization immunization)) return false;
            var visionCoding = ToVisionCoding(immunization.VaccineType);
            if (visionCoding == null)
                Add(CareRecordFreeText.Create(immunization.Date, ImmunisationNotes(immunization)));
            else
                Add(FromImmunization(immunization, visionCoding));
            return true;
        }

        bool AddPrescription(Resource resource, List<ResourceEntry> entries)
        {
            if (!(resource is MedicationPrescription prescription)) return false;
            // A prescription with no matched Medication gets a null coding, so it is stored as
            // free text.
            var medication = FhirUtils.MatchedMedication(prescription, entries);
            var coding = ToVisionCoding(medication?.Code);
            if (coding == null)
                Add(CareRecordFreeText.Create(prescription.DateWritten, PrescriptionNotes(prescription, medication)));
            else
                Add(FromPrescription(prescription, coding));
            return true;
        }

        void AddBloodPressure(IReadOnlyCollection<ResourceEntry> resourceEntries)
        {
            // The first code feeds the systolic value and the second the diastolic value.
            var systolicEntry = resourceEntries.FindObservation("2469.")?.Resource as Observation;
            var diastolicEntry = resourceEntries.FindObservation("246A.")?.Resource as Observation;
            // Nothing is written unless both readings exist and both yield a value; the event date
            // is taken from the systolic reading only.
            if (systolicEntry == null || diastolicEntry == null) return;
            if (!systolicEntry.TryGetValue(out var systolicValue, out _)) return;
            if (!diastolicEntry.TryGetValue(out var diastolicValue, out _)) return;

            Add(new CareRecordBp
            {
                eventdate = systolicEntry.Issued.ToFhirDateString(),
                code = VisionConverter.BpCoding,
                systolic = systolicValue,
                diastolic = diastolicValue
            });
        }

        void AddDocument(Resource resource, List<ResourceEntry> entries)
        {
            if (!(resource is DocumentReference document)) return;
            var binary = FhirUtils.MatchingBinary(document, entries);
            // Throwing here aborts the whole bundle conversion, not just this document.
            if (binary?.Content == null) throw new ArgumentException($"Matching Binary not found for dcoument {document.Id}");
            Add(FromDocument(document, binary));
        }

        static CareRecordCodedEntryWithValue FromCondition(Condition condition)
        {
            // An uncoded condition gets the comment-note coding, and its display text is moved
            // into the notes.
            var coding = ToVisionCodedItemOrCommentNote(condition.Code, out var additionalText);
            return new CareRecordCodedEntryWithValue
            {
                eventdate = condition.DateAsserted,
                category = VisionCoding.Category(condition.Category?.DisplayValue()),
                code = coding,
                notes = Utils.SeparatedStrings(", ", condition.Notes, additionalText)
            };
        }

        static CareRecordCodedEntryWithValue FromObservation(Observation observation, VisionCoding coding)
        {
            var entry = new CareRecordCodedEntryWithValue
            {
                eventdate = observation.Issued.ToFhirDateString(),
                code = coding,
                notes = observation.Comments
            };
            // A value is added only when the observation value is a Quantity; any other value type
            // leaves value and unit unset.
            AddValue(entry, observation.Value as Quantity);
            return entry;
        }

        /// <summary>
        /// The certainty, severity and reaction type codings come from the mapping helpers further
        /// down, each with a fallback for null or unlisted input.
        /// </summary>
        static CareRecordAllergy FromDrugAllergy(AllergyIntolerance allergy, VisionCoding drug, VisionCoding code)
            => new CareRecordAllergy
            {
                eventdate = allergy.RecordedDate,
                certainty = AllergyCertainty(allergy.Status),
                severity = AllergySeverity(allergy.Criticality_),
                reaction_type = AllergyReactionType(allergy.SensitivityType_),
                code = code,
                drug_code = drug,
                notes = AllergyNotes(allergy),
            };

        static CareRecordCodedEntryWithValue FromAllergy(AllergyIntolerance allergy, VisionCoding code)
            => new CareRecordCodedEntryWithValue
            {
                eventdate = allergy.RecordedDate,
                code = code,
                notes = AllergyNotes(allergy)
            };

        static CareRecordImmunisation FromImmunization(Immunization immunization, VisionCoding visionCoding)
            => new CareRecordImmunisation
            {
                eventdate = immunization.Date,
                code = visionCoding,
                batch = immunization.LotNumber,
                notes = ImmunisationNotes(immunization),
            };

        static CareRecordTherapy FromPrescription(MedicationPrescription prescription, VisionCoding drug)
        {
            var therapy = new CareRecordTherapy
            {
                eventdate = prescription.DateWritten,
                drug_code = drug,
                dosage = Dosage(prescription.DosageInstruction),
            };
            DispenseInfo(therapy, prescription.Dispense);
            return therapy;
        }

        static AttachmentRecord FromDocument(DocumentReference document, Binary binary)
        {
            // The master identifier's label is passed as the record description, while the
            // document's own description or type becomes the separate descriptive text.
            var description = document.MasterIdentifier?.Label;
            var documentType = string.IsNullOrEmpty(document.Type?.DisplayValue())
                ? "API Attachment"
                : document.Type.DisplayValue();
            // Example: with no type display and no description, the descriptive text becomes "API
            // Attachment".
            var documentDescription = string.IsNullOrEmpty(document.Description) ? documentType : document.Description;
            return AttachmentRecord.Create(description, binary.Content, document.Hash, documentDescription);
        }

        static VisionCoding ToVisionCodedItemOrCommentNote(CodeableConcept codeableConcept, out string additionalText)
        {
            additionalText = null;
            var visionCoding = ToVisionCoding(codeableConcept);
            if (visionCoding != null) return visionCoding;

            additionalText = codeableConcept.DisplayValue();
            // A display that already reads "Comment note" is dropped, so the same words are not
            // repeated in the notes.
            if (additionalText.Equals("Comment note", StringComparison.OrdinalIgnoreCase)) additionalText = null;

            return VisionCoding.Create(CodeScheme.PreferredFhirScheme(VisionConverter.PreferredCoding),
                VisionConverter.CommentNoteCode, "Comment note", VisionConverter.CommentNoteDescId);
        }

        /// <summary>
        /// The preferred scheme is tried first, then the alternate one, and the result is null when
        /// neither coding is present.
        /// </summary>
        static VisionCoding ToVisionCoding(CodeableConcept fhircode)
        {
            var coding = fhircode.FindPreferredScheme(VisionConverter.PreferredCoding);
            if (coding != null) return CreateVisionCoding(VisionConverter.PreferredCoding, coding);

            coding = fhircode.FindPreferredScheme(VisionConverter.AlternateCoding);
            return CreateVisionCoding(VisionConverter.AlternateCoding, coding);
        }

        static VisionCoding CreateVisionCoding(string scheme, Coding coding)
        {
            if (coding == null) return null;
            // A description id is looked up only when the scheme string is exactly "SNOMED"; any
            // other scheme gets null.
            var descId = scheme == "SNOMED" ? coding.GetSnomedDescriptionId() : null;
            return VisionCoding.Create(CodeScheme.PreferredFhirScheme(scheme), coding.Code, coding.Display, descId);
        }

        static void AddValue(CareRecordCodedEntryWithValue entry, Quantity qty)
        {
            // A missing quantity or value leaves the entry unchanged; a unit coding is added only
            // when the units text is non-empty, and it carries just the display text.
            if (qty?.Value == null) return;
            entry.value = qty.Value;
            if (string.IsNullOrEmpty(qty.Units)) return;
            entry.unit = VisionCoding.Create(null, null, qty.Units, null);
        }

        /// <summary>
        /// A null or unlisted status falls to the last arm, so certainty always gets a coding.
        /// </summary>
        static VisionCoding AllergyCertainty(AllergyIntolerance.SensitivityStatus? status) => status switch
        {
            AllergyIntolerance.SensitivityStatus.Confirmed => VisionCoding.Create("CER005", "Certain"),
            AllergyIntolerance.SensitivityStatus.Refuted => VisionCoding.Create("CER002", "Unlikely"),
            _ => VisionCoding.Create("CER001", "Tentative"),
        };

        /// <summary>
        /// A null criticality, or one not listed, maps to the last arm.
        /// </summary>
        static VisionCoding AllergySeverity(AllergyIntolerance.Criticality? criticality) => criticality switch
        {
            AllergyIntolerance.Criticality.Fatal => VisionCoding.Create("SEV006", "Potentially Fatal"),
            AllergyIntolerance.Criticality.High => VisionCoding.Create("SEV004", "Severe"),
            AllergyIntolerance.Criticality.Medium => VisionCoding.Create("SEV003", "Moderate"),
            _ => VisionCoding.Create("SEV001", "Minimal"),
        };

        /// <summary>
        /// A null or unlisted sensitivity type falls to the last arm.
        /// </summary>
        static VisionCoding AllergyReactionType(AllergyIntolerance.SensitivityType? sensitivity) => sensitivity switch
        {
            AllergyIntolerance.SensitivityType.Allergy => VisionCoding.Create("RCT001", "Allergy"),
            AllergyIntolerance.SensitivityType.Intolerance => VisionCoding.Create("RCT002", "Intolerance"),
            _ => VisionCoding.Create("RCT003", "Adverse Effect"),
        };

        /// <summary>
        /// Only the first reaction is used, and only when it is a ResourceReference; the labelled
        /// reaction and comment parts are joined with ", ".
        /// </summary>
        static string AllergyNotes(AllergyIntolerance allergy)
            => Utils.SeparatedStrings(
                ", ",
                allergy.Reaction?.FirstOrDefault() is ResourceReference reaction ? Utils.AddLabel(reaction.Display, "Reaction") : null,
                Utils.AddLabel(allergy.GetStringExtension("http://fhir.mireto.com/notes"), "Comment"));

        /// <summary>
        /// The four labelled parts (explanation reason, comments extension, site, route) are joined
        /// in this order.
        /// </summary>
        static string ImmunisationNotes(Immunization immunization)
            => Utils.SeparatedStrings(
                ", ",
                immunization.Explanation == null ? null : Utils.AddLabel(immunization.Explanation.Reason.DisplayValue(), "Explanation"),
                Utils.AddLabel(immunization.GetStringExtension("http://fhir.mireto.com/notes"), "Comments"),
                Utils.AddLabel(immunization.Site.DisplayValue(), "Site"),
                Utils.AddLabel(immunization.Route.DisplayValue(), "Route"));

        static string PrescriptionNotes(MedicationPrescription prescription, Medication medication)
        {
            // The matched medication's code display wins; otherwise the prescription's medication
            // reference display is used.
            var drug = medication?.Code.DisplayValue() ?? prescription.Medication?.Display;
            return Utils.SeparatedStrings(", ",
                Utils.AddLabel(drug, "Drug"),
                Utils.AddLabel(Dosage(prescription.DosageInstruction), "Dosage"));
        }

        /// <summary>
        /// Only the text of the first dosage instruction is used; a null or empty list gives null.
        /// </summary>
        static string Dosage(List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent> dosage)
            => dosage != null ? dosage.FirstOrDefault()?.Text : null;

        static void DispenseInfo(CareRecordTherapy therapy, MedicationPrescription.MedicationPrescriptionDispenseComponent dispense)
        {
            if (dispense == null) return;
            therapy.numberdays = DurationDays(dispense.ExpectedSupplyDuration);
            therapy.form = dispense.Quantity?.Units;
            // The number is nullable, so a missing quantity fails the positive check and leaves
            // quantity unset, as does zero or a negative value.
            var number = dispense.Quantity?.Value.ToInt();
            if (number > 0) therapy.quantity = number;
        }

        static int? DurationDays(Quantity qty)
        {
            if (qty == null) return null;
            var days = 0;
            // Only a code of "d" or units of "days" count. Example: 28 with code "d" gives 28,
            // while 4 with units "weeks" gives null.
            if (qty.Code == "d" || qty.Units == "days") days = qty.Value.ToInt();
            // A zero count is reported as null, the same as no duration.
            return days == 0 ? (int?)null : days;
        }
    }
}
