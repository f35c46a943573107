/*
 * Converts FHIR STU3 clinical resources into a flat list of entries built through an
 * IObjectFactory. Each static Create call makes a fresh converter whose private list collects
 * entries in the order they are added, and returns that list. For an Encounter, the encounter
 * entry always comes first and its date is passed along while each supplied resource is converted.
 * For a lone Condition, an encounter dated from the condition's asserted date is added, followed
 * by the diagnosis. ToEntry picks the conversion by trying each resource type in turn.
 */
extern alias stu3;
using System.Collections.Generic;
using System.Linq;
using Common;
using Fhir3;
using stu3::Hl7.Fhir.Model;
using PatientGateway;

namespace TaldaLix.Fhir3
{
    public class InpsEntries
    {
        /// <summary>
        /// Builds every entry this class produces, so the concrete entry types come from whatever
        /// factory the caller supplies.
        /// </summary>
        readonly IObjectFactory _factory;
        /// <summary>
        /// Holds the entries of one conversion in insertion order; Create returns this list itself,
        /// not a copy.
        /// </summary>
        readonly List<IEntry> _list = new List<IEntry>();
        public InpsEntries(IObjectFactory factory) => _factory = factory;

        /// <summary>
        /// The encounter is added before any resource, so the list starts with it, and its
        /// EventDate is handed to every later AddEntry call in FromFhir.
        /// </summary>
        public static List<IEntry> Create(Encounter fhirEncounter, List<DomainResource> resources, IObjectFactory factory)
        {
            var converter = new InpsEntries(factory);
            var encounter = converter.AddEncounter(fhirEncounter);
            converter.FromFhir(resources, encounter.EventDate);
            return converter._list;
        }

        /// <summary>
        /// The encounter here has only a start date, taken from AssertedDate, and a null end.
        /// </summary>
        public static List<IEntry> Create(Condition condition, IObjectFactory factory)
        {
            var converter = new InpsEntries(factory);
            converter.AddEncounter(condition);
            converter.AddCondition(condition);
            return converter._list;
        }

        void FromFhir(IEnumerable<DomainResource> resources, FlexibleDate encounterDate)
        {
            // A null resource list leaves the list holding only the encounter.
            if (resources == null) return;
            foreach (var resource in resources)
                InpsConverter.AddEntry(_list, BloodPressureLink3.IsLinkedBloodPressure(resource) ? BloodPressureFromResources(resource) : ToEntry(resource), encounterDate);
        }

        IEntry AddEncounter(Encounter fhirEncounter)
        {
            // A missing Period gives a null start and a null end.
            var entry = InpsConverter.CreateEncounter(_factory, fhirEncounter.Period?.Start, fhirEncounter.Period?.End);
            AddEntry(entry);
            return entry;
        }

        void AddEncounter(Condition condition) => AddEntry(InpsConverter.CreateEncounter(_factory, condition.AssertedDate, null));

        void AddCondition(DomainResource condition) => AddEntry(AsCondition(condition));

        void AddEntry(IEntry entry) => InpsConverter.AddEntry(_list, entry);

        /// <summary>
        /// Returns null for anything that is not an Observation. Both components are needed: for
        /// example, systolic 120 with no diastolic falls back to AsObservation, so the reading is
        /// kept as an ordinary observation. ToReadCodedItem is called in throwing mode here, so a
        /// code without READ2 raises ArgumentException.
        /// </summary>
        IEntry BloodPressureFromResources(DomainResource resource)
        {
            if (!(resource is Observation observation)) return null;
            var systolic = BloodPressureLink3.ComponentValue(observation.Component, BloodPressureType.Systolic);
            var diastolic = BloodPressureLink3.ComponentValue(observation.Component, BloodPressureType.Diastolic);
            if (!systolic.HasValue || !diastolic.HasValue) return AsObservation(resource);
            var bloodPressure = _factory.BloodPressure(ToReadCodedItem(observation.Code), Utils.ToInt(systolic), Utils.ToInt(diastolic));
            bloodPressure.EventDate = InpsConverter.ToFlexibleDate(observation.Issued);
            return bloodPressure;
        }

        /// <summary>
        /// Each As method returns null for resources of other types, so the first non-null result
        /// wins. A resource of none of these types yields null.
        /// </summary>
        public IEntry ToEntry(DomainResource resource) => AsCondition(resource) ?? AsObservation(resource) ?? AsAllergy(resource) ?? AsImmunisation(resource) ?? AsPrescription(resource);

        /// <summary>
        /// An observation carrying a value is routed to ToJournal, and one with no value becomes a
        /// diagnosis.
        /// </summary>
        IEntry AsObservation(DomainResource resource) => !(resource is Observation observation) ? null : observation.Value != null ? ToJournal(observation) : ToDiagnosis(observation);

        public IEntry AsCondition(DomainResource resource) => !(resource is Condition condition) ? null : ToDiagnosis(condition);

        IEntry ToDiagnosis(Observation observation) => ToDiagnosis(observation.Code, InpsConverter.ToFlexibleDate(observation.Issued), observation.Comment);

        IEntry ToDiagnosis(Condition condition) => ToDiagnosis(condition.Code, InpsConverter.ToFlexibleDate(condition.AssertedDate), condition.Note.AsText());

        /// <summary>
        /// The entry text joins the resource's own text with any display text kept back when no
        /// READ2 code was found.
        /// </summary>
        IEntry ToDiagnosis(CodeableConcept codeableConcept, FlexibleDate date, string text)
        {
            var readCode = ToReadCodedItemOrCommentNote(codeableConcept, out var additionalText);
            var diagnosis = _factory.Diagnosis(readCode);
            diagnosis.EventDate = date;
            diagnosis.Text = Utils.JoinStrings(text, additionalText);
            return diagnosis;
        }

        /// <summary>
        /// Never throws for a missing READ2 code. Instead it uses a fixed fallback code and returns
        /// the concept's display text, so that text is not lost. For example, a display of "Knee
        /// pain" gives the fallback code plus additionalText "Knee pain". A display that already
        /// equals the fallback name, in any case, is dropped to avoid repeating it.
        /// </summary>
        static ReadCodedItem ToReadCodedItemOrCommentNote(CodeableConcept codeableConcept, out string additionalText)
        {
            additionalText = null;
            var readCode = ToReadCodedItem(codeableConcept, true);
            if (readCode != null) return readCode;
            additionalText = codeableConcept.DisplayValue();
            if (additionalText != null && additionalText.Equals("Comment note", System.StringComparison.OrdinalIgnoreCase)) additionalText = null;
            readCode = ReadCodedItem.Create("9b04.00", "Comment note");
            return readCode;
        }
        IEntry ToJournal(Observation observation)
        {
            // Only a Quantity with a numeric value becomes a journal entry. Other value types, or
            // a quantity with no number, fall back to a diagnosis. The decimal is cast to double
            // for the factory.
            var valueQuantity = observation.Value as Quantity;
            if (valueQuantity == null || !valueQuantity.Value.HasValue) return ToDiagnosis(observation);

            var readCode = ToReadCodedItemOrCommentNote(observation.Code, out var additionalText);
            var journal = _factory.JournalEntry(readCode, (double)valueQuantity.Value.Value, valueQuantity.Unit);
            journal.EventDate = InpsConverter.ToFlexibleDate(observation.Issued);
            journal.Text = Utils.JoinStrings(observation.Comment, additionalText);
            return journal;

        }

        IEntry AsAllergy(DomainResource resource)
        {
            var allergy = resource as AllergyIntolerance;
            if (allergy == null) return null;
            // IsDrugAllergy decides whether the drug path, which needs a coded substance, or the
            // non-drug path is taken.
            return !allergy.IsDrugAllergy() ? ToNonDrugAllergy(allergy) : ToDrugAllergy(allergy);
        }

        IEntry AsImmunisation(DomainResource resource) => !(resource is Immunization immunization) ? null : ToImmunisation(immunization);

        IEntry AsPrescription(DomainResource resource)
        {
            if (!(resource is MedicationRequest request)) return null;
            // Any intent other than Order throws instead of returning null, so ToEntry and the
            // whole Create call stop on such a request.
            if (request.Intent != MedicationRequest.MedicationRequestIntent.Order) 
                throw new System.InvalidOperationException("Prescription entry must be an acute (Intent=Order");
            
            // The medication is taken from an inline CodeableConcept when present, and otherwise
            // from the contained medication.
            var medication = request.Medication as CodeableConcept ?? request.ContainedMedication();
            var prescription = _factory.AcutePrescription(ToDrugCodedItem(medication), ToDrugArgs(request));
            prescription.EventDate = InpsConverter.ToFlexibleDate(request.AuthoredOn);
            return prescription;
        }

        /// <summary>
        /// In throwing mode, a concept without a READ2 coding raises ArgumentException. With
        /// doNotThrow set, the coding check is skipped and null is returned, so callers can supply
        /// a fallback.
        /// </summary>
        static ReadCodedItem ToReadCodedItem(CodeableConcept fhircode, bool doNotThrow = false)
        {
            if (!doNotThrow) fhircode.CheckIsCoded();
            var read2 = fhircode.FindPreferredScheme("READ2");
            if (read2 != null) return ReadCodedItem.Create(read2.Code, read2.Display);
            if (doNotThrow) return null;
            throw new System.ArgumentException("Entry does not have a READ2 code");
        }

        /// <summary>
        /// A SNOMED code is mandatory and raises ArgumentException when absent. The READ2 code is
        /// optional and passed as null if missing.
        /// </summary>
        static DrugCodedItem ToDrugCodedItem(CodeableConcept fhircode)
        {
            fhircode.CheckIsCoded();
            var fhirSnomed = fhircode.FindPreferredScheme("SNOMED");
            if (fhirSnomed == null) throw new System.ArgumentException("Entry does not have a drug code");
            var fhirRead2 = fhircode.FindPreferredScheme("READ2");
            return DrugCodedItem.Create(fhirSnomed.Code, fhirSnomed.Display, fhirRead2?.Code);
        }

        IEntry ToDrugAllergy(AllergyIntolerance allergy)
        {
            // The drug is taken from the substance of the first reaction only.
            var code = ToReadCodedItem(allergy.Code, true) ?? ReadCodedItem.Create("TJ...", "Drug adverse reaction");
            var drug = allergy.Reaction?.FirstOrDefault()?.Substance;
            var inputAllergy = _factory.DrugAllergy(code, ToAllergyArgs(allergy), ToDrugCodedItem(drug));
            PopulateAllergy(inputAllergy, allergy);
            return inputAllergy;
        }

        IEntry ToNonDrugAllergy(AllergyIntolerance allergy)
        {
            // A fallback READ2 code is used when the allergy's own code has none.
            var code = ToReadCodedItem(allergy.Code, true) ?? ReadCodedItem.Create("SN530", "Allergic reaction");
            var inputAllergy = _factory.NonDrugAllergy(code, ToAllergyArgs(allergy));
            PopulateAllergy(inputAllergy, allergy);
            return inputAllergy;
        }

        static void PopulateAllergy(IObservation allergy, AllergyIntolerance allergyIntolerance)
        {
            allergy.EventDate = InpsConverter.ToFlexibleDate(allergyIntolerance.AssertedDate);
            allergy.Text = allergyIntolerance.Note.AsText();
        }

        static AllergyArgs ToAllergyArgs(AllergyIntolerance allergyIntolerance) => new AllergyArgs
        {
            Certainty = ToCertainty(allergyIntolerance.VerificationStatus),
            Reaction = ToReaction(allergyIntolerance.Type),
            Severity = ToSeverity(allergyIntolerance.Criticality)
        };

        /// <summary>
        /// Confirmed maps to Known. Refuted and EnteredInError map to None. Null and any other
        /// status map to Unknown.
        /// </summary>
        static AllergyCertainty ToCertainty(AllergyIntolerance.AllergyIntoleranceVerificationStatus? status)
        {
            if (!status.HasValue) return AllergyCertainty.Unknown;
            switch (status)
            {
                case AllergyIntolerance.AllergyIntoleranceVerificationStatus.Confirmed: return AllergyCertainty.Known;
                case AllergyIntolerance.AllergyIntoleranceVerificationStatus.Refuted:
                case AllergyIntolerance.AllergyIntoleranceVerificationStatus.EnteredInError: return AllergyCertainty.None;
                default: return AllergyCertainty.Unknown;
            }
        }

        /// <summary>
        /// Allergy maps to Allergy and Intolerance to Intolerance. Null or any other value gives
        /// Unknown.
        /// </summary>
        static AllergyReaction ToReaction(AllergyIntolerance.AllergyIntoleranceType? allergyType) => allergyType == AllergyIntolerance.AllergyIntoleranceType.Allergy ? AllergyReaction.Allergy : !allergyType.HasValue || allergyType != AllergyIntolerance.AllergyIntoleranceType.Intolerance ? AllergyReaction.Unknown : AllergyReaction.Intolerance;

        /// <summary>
        /// Low maps to Mild and High to Severe. Null and any other criticality give Unknown.
        /// </summary>
        static AllergySeverity ToSeverity(AllergyIntolerance.AllergyIntoleranceCriticality? criticality)
        {
            if (!criticality.HasValue) return AllergySeverity.Unknown;
            switch (criticality)
            {
                case AllergyIntolerance.AllergyIntoleranceCriticality.Low: return AllergySeverity.Mild;
                case AllergyIntolerance.AllergyIntoleranceCriticality.High: return AllergySeverity.Severe;
                default: return AllergySeverity.Unknown;
            }
        }

        static DrugArgs ToDrugArgs(MedicationRequest prescription)
        {
            if (prescription == null) return new DrugArgs();
            string formText = null;
            decimal? quantity = null;
            var dispenseRequest = prescription.DispenseRequest;
            // quantity and formText start as null and are passed by ref so TryGetValue can set
            // them from the dispense quantity. A quantity left null becomes 0 below.
            if (dispenseRequest != null) dispenseRequest.Quantity.TryGetValue(ref quantity, ref formText);
            return new DrugArgs
            {
                Dosage = prescription.DosageInstruction?.FirstOrDefault()?.Text,
                Form = formText,
                Quantity = quantity.HasValue ? decimal.ToDouble(quantity.Value) : 0,
            };
        }

        IImmunisation ToImmunisation(Immunization immunization)
        {
            // The vaccine code is looked up without throwing, so a vaccine lacking READ2 reaches
            // the factory as a null coded item. The second argument is always null here.
            var entry = _factory.Immunisation(ToReadCodedItem(immunization.VaccineCode, true), null, immunization.LotNumber);
            entry.EventDate = InpsConverter.ToFlexibleDate(immunization.Date);
            entry.Text = immunization.Note.AsText();
            return entry;
        }
    }
}
