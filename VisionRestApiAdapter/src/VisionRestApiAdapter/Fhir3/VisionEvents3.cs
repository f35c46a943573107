/*
 * Turns FHIR STU3 resources into a VisionWrite payload for one patient. A single Condition becomes
 * the constructor's entry directly. A resource list is handled differently: the encounter period's
 * start (through ToMaxLength(10)) seeds the object, then FromFhir sends each resource either to
 * the blood-pressure path or through a chain of typed converters. Each converter produces a Vision
 * coded record when the FHIR code has a coding in the preferred or alternate scheme, and a
 * free-text record when it has neither. Records gather through the base Add, and the base
 * ToVisionData builds the payload from the patient's entity id and date of birth.
 */
extern alias stu3;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Fhir3;
using stu3::Hl7.Fhir.Model;

namespace VisionRestApiAdapter.Fhir3
{
    public class VisionEvents3 : VisionEvents
    {
        /// <summary>
        /// The constructors are private, so instances exist only inside the static ToVisionData
        /// overloads.
        /// </summary>
        private VisionEvents3(CareRecordCodedEntryWithValue entry) : base(entry) { }
        private VisionEvents3(string encounterDate) : base(encounterDate) { }

        public static VisionWrite ToVisionData(Condition condition, PatientDemographics patient)
        {
            // FromCondition returns null only for a non-Condition argument, so the result here is
            // null only when condition itself is null.
            var visionEvents = new VisionEvents3(FromCondition(condition));
            return visionEvents.ToVisionData(patient.entity_id, patient.dob);
        }

        public static VisionWrite ToVisionData(List<DomainResource> resources, PatientDemographics patient)
        {
            // The Period comes straight off the returned encounter. It may still be null, which is
            // why the next line uses ?. and then passes a null date to the base.
            var encounter = resources.CheckEntriesAndGetEncounter(true).Period;
            var visionEvents = new VisionEvents3(encounter?.Start.ToMaxLength(10));
            visionEvents.FromFhir(resources);

            return visionEvents.ToVisionData(patient.entity_id, patient.dob);
        }

        private void FromFhir(List<DomainResource> fhirResourceEntries)
        {
            // A null list adds no records, and the caller still builds the payload from whatever
            // the constructor set.
            if (fhirResourceEntries == null) return;

            foreach (var resource in fhirResourceEntries)
            {
                // The linked blood-pressure check comes first so that such observations become
                // CareRecordBp entries and do not reach the generic observation path.
                if (BloodPressureLink3.IsLinkedBloodPressure(resource))
                    AddBloodPressure(resource);
                else
                    AddResource(resource);
            }
        }

        /// <summary>
        /// The order matters: each Add method returns true once it has handled its own type, and
        /// later ones are skipped. Resources that match none of them fall to AddDocument, which
        /// silently ignores anything that is not a valid DocumentReference.
        /// </summary>
        private void AddResource(DomainResource resource)
        {
            if (AddCondition(resource)) return;
            if (AddObservation(resource)) return;
            if (AddAllergy(resource)) return;
            if (AddImmunization(resource)) return;
            if (AddPrescription(resource)) return;
            AddDocument(resource);
        }

        private void AddBloodPressure(DomainResource resource)
        {
            var observation = resource as Observation;
            if (observation == null) return;

            var sys = BloodPressureLink3.ComponentValue(observation.Component, BloodPressureType.Systolic);
            var dia = BloodPressureLink3.ComponentValue(observation.Component, BloodPressureType.Diastolic);
            // If either systolic or diastolic is missing, the observation is treated as an
            // ordinary observation instead of a blood-pressure pair.
            if (sys == null || dia == null)
            {
                AddObservation(resource);
                return;
            }

            // The date comes from the observation's Issued instant, not from the encounter start.
            Add(new CareRecordBp
            {
                eventdate = DateUtils.ToFhirDateString(observation.Issued),
                code = VisionConverter.BpCoding,
                systolic = sys,
                diastolic = dia,
            });
        }

        private bool AddCondition(DomainResource resource)
        {
            var condition = resource as Condition;
            if (condition == null) return false;
            Add(FromCondition(condition));
            return true;
        }

        private bool AddObservation(DomainResource resource)
        {
            var observation = resource as Observation;
            if (observation == null) return false;

            var coding = ToVisionCoding(observation.Code);
            // An observation with no recognised coding keeps its code's display text and its
            // comment as joined free text, so the information is not lost.
            if (coding == null)
                Add(ToFreeText(DateUtils.ToFhirDateString(observation.Issued), observation.Code, observation.Comment));
            else
                Add(FromObservation(observation, coding));

            return true;
        }

        private static CareRecordFreeText ToFreeText(string eventDate, CodeableConcept codeableConcept, string comments)
        {
            return 
                CareRecordFreeText.Create(eventDate, 
                    Utils.JoinStrings(codeableConcept.DisplayValue(), comments));
        }

        private bool AddAllergy(DomainResource resource)
        {
            var allergy = resource as AllergyIntolerance;
            if (allergy == null) return false;

            // Only the first reaction's substance is considered, and a null or empty Reaction list
            // gives no substance.
            var substance = allergy.Reaction.IsNullOrEmpty() ? null : allergy.Reaction[0]?.Substance;
            var visionCoding = ToVisionCoding(allergy.Code);
            var drugCode = ToVisionCoding(substance);

            // A drug code takes priority and produces a full CareRecordAllergy. A general code
            // alone gives a plain coded entry, and with neither code the allergy becomes free text
            // dated by AssertedDate.
            if (drugCode != null)
                Add(FromDrugAllergy(allergy, drugCode, visionCoding));
            else if (visionCoding != null)
                Add(FromAllergy(allergy, visionCoding));
            else
                Add(CareRecordFreeText.Create(allergy.AssertedDate, AllergyNotes(allergy)));

            return true;
        }

        private bool AddImmunization(DomainResource resource)
        {
            var immunization = resource as Immunization;
            if (immunization == null) return false;

            var visionCoding = ToVisionCoding(immunization.VaccineCode);
            
            if (visionCoding == null)
                Add(CareRecordFreeText.Create(immunization.Date, ImmunisationNotes(immunization)));
            else
                Add(FromImmunization(immunization, visionCoding));

            return true;
        }
        
        private bool AddPrescription(DomainResource resource)
        {
            var prescription = resource as MedicationRequest;
            if (prescription == null) return false;

            // The coding is read from the contained medication, not from the request's own fields.
            var visionCoding = ToVisionCoding(prescription.ContainedMedication());
            
            // An uncoded prescription is kept as free text holding the drug display and dosage,
            // dated by AuthoredOn.
            if (visionCoding == null)
                Add(CareRecordFreeText.Create(prescription.AuthoredOn, PrescriptionNotes(prescription)));
            else
                Add(FromPrescription(prescription, visionCoding));

            return true;
        }

        private void AddDocument(DomainResource resource)
        {
            var document = resource as DocumentReference;
            if (document == null || document.Invalid()) return;

            Add(FromDocument(document));
        }

        private static CareRecordCodedEntryWithValue FromCondition(Resource resource)
        {
            var condition = resource as Condition;
            if (condition == null) return null;

            // Unlike the other converters, conditions always get a coding: an uncoded condition
            // becomes a comment note, and its display text is moved into the notes through
            // additionalText.
            var visionCoding = ToVisionCodedItemOrCommentNote(condition.Code, out string additionalText);

            return new CareRecordCodedEntryWithValue
            {
                eventdate = condition.AssertedDate,
                category = VisionCoding.Category(condition.Category?.FirstDisplayValue()),
                code = visionCoding,
                notes = Utils.JoinStrings(condition.Note.AsText(), additionalText)
            };
        }

        private static CareRecordCodedEntryWithValue FromObservation(Observation observation, VisionCoding coding)
        {
            var entry = new CareRecordCodedEntryWithValue
            {
                eventdate = DateUtils.ToFhirDateString(observation.Issued),
                code = coding,
                notes = observation.Comment
            };

            // Only Quantity values are recorded; values of any other FHIR type are ignored by the
            // cast.
            AddValue(entry, observation.Value as Quantity);
            return entry;
        }

        private static CareRecordAllergy FromDrugAllergy(AllergyIntolerance allergy, VisionCoding drug, VisionCoding code)
        {
            // This path follows a drug code read from the first reaction's substance. The reaction
            // coding is taken from that reaction's first manifestation.
            var reactionComponent = allergy.Reaction.FirstOrDefault();
            var reaction = reactionComponent?.Manifestation?.FirstOrDefault();

            return new CareRecordAllergy
            {
                eventdate = allergy.AssertedDate,
                certainty = AllergyCertainty(allergy.VerificationStatus),
                severity = AllergySeverity(allergy.Criticality),
                reaction_type = AllergyReactionType(allergy.Type),
                code = code,
                drug_code = drug,
                notes = AllergyNotes(allergy),
                reaction = ToVisionCoding(reaction),
            };
        }

        private static CareRecordCodedEntryWithValue FromAllergy(AllergyIntolerance allergy, VisionCoding code)
        {
            return new CareRecordCodedEntryWithValue
            {
                eventdate = allergy.AssertedDate,
                code = code,
                notes = AllergyNotes(allergy)
            };
        }
        
        private static CareRecordImmunisation FromImmunization(Immunization immunization, VisionCoding visionCoding)
        {
            return new CareRecordImmunisation
            {
                eventdate = immunization.Date,
                code = visionCoding,
                batch = immunization.LotNumber,
                notes = ImmunisationNotes(immunization),
            };
        }

        private static CareRecordTherapy FromPrescription(MedicationRequest prescription, VisionCoding drug)
        {
            var therapy = new CareRecordTherapy
            {
                eventdate = prescription.AuthoredOn,
                drug_code = drug,
                dosage = Dosage(prescription.DosageInstruction),
            };

            DispenseInfo(therapy, prescription.DispenseRequest);
            return therapy;
        }

        private static AttachmentRecord FromDocument(DocumentReference document)
        {
            var id = document.MasterIdentifier?.Value;
            var docType = document.Type?.DisplayValue();
            // When the type has no display text, the description falls back to "API Attachment".
            var desc = string.IsNullOrEmpty(docType) ? "API Attachment" : document.Type.DisplayValue();
            // The document's own Description wins over the type-derived text when it is non-empty.
            var note = string.IsNullOrEmpty(document.Description) ? desc : document.Description;
            // Only the first content item's attachment supplies the data and hash.
            var attach = document.Content?[0]?.Attachment;
            return AttachmentRecord.Create(id, attach?.Data, attach?.Hash, note);
        }

        private static VisionCoding ToVisionCodedItemOrCommentNote(CodeableConcept codeableConcept, out string additionalText)
        {
            // additionalText stays null when a real coding is found, so coded conditions add
            // nothing extra to their notes.
            additionalText = null;
            var coding = ToVisionCoding(codeableConcept);
            if (coding != null) return coding;

            additionalText = codeableConcept.DisplayValue();
            // Display text that is itself "Comment note" (any case) is dropped so the notes do not
            // repeat the fixed term. For example, a display of "Ex-smoker" ends up as notes text
            // under the comment-note code.
            if (additionalText.Equals("Comment note", StringComparison.OrdinalIgnoreCase))
                additionalText = null;

            return VisionCoding.Create(CodeScheme.PreferredFhirScheme(VisionConverter.PreferredCoding), VisionConverter.CommentNoteCode, "Comment note", VisionConverter.CommentNoteDescId);
        }

        private static VisionCoding ToVisionCoding(CodeableConcept fhircode)
        {
            // The preferred scheme is tried first and the alternate scheme second. A null return
            // means neither scheme was present, and callers use that to choose free text.
            var coding = fhircode.FindPreferredScheme(VisionConverter.PreferredCoding);
            if (coding != null)
                return CreateVisionCoding(VisionConverter.PreferredCoding, coding);

            coding = fhircode.FindPreferredScheme(VisionConverter.AlternateCoding);
            return CreateVisionCoding(VisionConverter.AlternateCoding, coding);
        }

        private static VisionCoding CreateVisionCoding(string scheme, Coding coding)
        {
            if (coding == null) return null;
            // A SNOMED description id is looked up only when the scheme string is exactly
            // "SNOMED".
            string snomedDescriptionId = scheme == "SNOMED" ? coding.GetSnomedDescriptionId() : null;
            return VisionCoding.Create(CodeScheme.PreferredFhirScheme(scheme), coding.Code, coding.Display, snomedDescriptionId);
        }

        private static void AddValue(CareRecordCodedEntryWithValue entry, Quantity qty)
        {
            // A quantity without a numeric value leaves the entry unchanged. The unit is added
            // only when text is present, as a coding that carries only that display text.
            if (qty == null || !qty.Value.HasValue) return;
            entry.value = qty.Value;

            if (string.IsNullOrEmpty(qty.Unit)) return;
            entry.unit = VisionCoding.Create(null, null, qty.Unit, null);
        }

        private static string AllergyNotes(AllergyIntolerance allergy)
        {
            // Two labelled parts are joined with ", ": the first reaction's first manifestation
            // display and the notes string extension.
            return Utils.SeparatedStrings(", ", new[]
            {
                allergy.Reaction?.FirstOrDefault()?.Manifestation.FirstDisplayValue().AddLabel("Reaction"),
                allergy.GetStringExtension("http://fhir.mireto.com/notes").AddLabel("Comment")
            });
        }

        /// <summary>
        /// Only Confirmed and Refuted map to specific certainties; every other status, including
        /// null, is recorded as Tentative.
        /// </summary>
        private static VisionCoding AllergyCertainty(AllergyIntolerance.AllergyIntoleranceVerificationStatus? status)
        {
            switch (status)
            {
                case AllergyIntolerance.AllergyIntoleranceVerificationStatus.Confirmed: return VisionCoding.Create("CER005", "Certain");
                case AllergyIntolerance.AllergyIntoleranceVerificationStatus.Refuted: return VisionCoding.Create("CER002", "Unlikely");
                default: return VisionCoding.Create("CER001", "Tentative");
            }
        }

        private static VisionCoding AllergySeverity(AllergyIntolerance.AllergyIntoleranceCriticality? criticality)
        {
            // Only High criticality maps to Severe; Low, other values and null all become Minimal.
            switch (criticality)
            {
                case AllergyIntolerance.AllergyIntoleranceCriticality.High: return VisionCoding.Create("SEV004", "Severe");
                default: return VisionCoding.Create("SEV001", "Minimal");
            }
        }

        private static VisionCoding AllergyReactionType(AllergyIntolerance.AllergyIntoleranceType? sensitivity)
        {
            // Any type other than Allergy or Intolerance, including null, is recorded as an
            // adverse effect.
            switch (sensitivity)
            {
                case AllergyIntolerance.AllergyIntoleranceType.Allergy: return VisionCoding.Create("RCT001", "Allergy");
                case AllergyIntolerance.AllergyIntoleranceType.Intolerance: return VisionCoding.Create("RCT002", "Intolerance");
                default: return VisionCoding.Create("RCT003", "Adverse Effect");
            }
        }

        private static string ImmunisationNotes(Immunization immunization)
        {
            // Four labelled parts are joined with ", ": the first explanation reason, all notes,
            // the site and the route.
            return Utils.SeparatedStrings(", ", new[]
            {
                immunization.Explanation?.Reason.FirstDisplayValue().AddLabel("Explanation"),
                immunization.Note.AsText(", ").AddLabel("Comments"),
                immunization.Site.DisplayValue().AddLabel("Site"),
                immunization.Route.DisplayValue().AddLabel("Route"),
            });
        }

        private static string PrescriptionNotes(MedicationRequest prescription)
        {
            // A drug name is available only when Medication is a reference with display text; a
            // codeable-concept medication gives null here.
            var drug = (prescription.Medication as ResourceReference)?.Display;

            return Utils.SeparatedStrings(", ", new[]
            {
                drug.AddLabel("Drug"),
                Dosage(prescription.DosageInstruction).AddLabel("Dosage"),
            });
        }

        private static string Dosage(List<Dosage> dosage)
        {
            // Only the first dosage instruction's free text is used, and any later instructions
            // are ignored.
            if (dosage == null) return null;

            var instruction = dosage.FirstOrDefault();
            return instruction?.Text;
        }

        private static void DispenseInfo(CareRecordTherapy therapy, MedicationRequest.DispenseRequestComponent dispense)
        {
            // Without a dispense request, days, form and quantity all stay unset on the therapy.
            if (dispense == null) return;
            therapy.numberdays = DurationDays(dispense.ExpectedSupplyDuration);
            therapy.form = dispense.Quantity?.Unit;
            // A missing quantity gives null, and null > 0 is false. This means only positive
            // counts are stored; for example, a Value of 0 leaves quantity unset.
            int? qty = dispense.Quantity == null ? (int?)null : Utils.ToInt(dispense.Quantity.Value);
            if (qty > 0) therapy.quantity = qty;
        }

        private static int? DurationDays(Quantity qty)
        {
            if (qty == null) return null;

            int days = 0;
            // Days are read only when the code is "d" or the unit is "days". A duration in weeks,
            // for example, gives null rather than a converted figure.
            if (qty.Code == "d" || qty.Unit == "days")
                days = Utils.ToInt(qty.Value);

            // A zero result, whether from a zero value or from a unit that did not match, is
            // reported as null.
            return days == 0 ? (int?)null : days;
        }
    }
}
