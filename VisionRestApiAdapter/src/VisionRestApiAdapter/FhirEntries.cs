/*
 * Provides a template for turning a CareRecord into a list of converted entries. The constructor
 * runs BuildList, which passes the patient to Init and then sends each kind of record to its
 * abstract hook, in a fixed order with consultations first. Subclasses implement the hooks and
 * append their results to Entries. The base class also supplies helpers that map result qualifier
 * text to an interpretation code and display pair.
 */
using System.Collections.Generic;

namespace VisionRestApiAdapter
{
    public abstract class FhirEntries<T>: FhirEntriesBase
    {
        /// <summary>
        /// The field initializer runs before the base constructor, so Entries already exists when
        /// the hooks fire during construction.
        /// </summary>
        protected List<T> Entries = new List<T>();

        /// <summary>
        /// The hooks run from inside this constructor, before any derived constructor body.
        /// Anything a hook reads must therefore come from field initializers, not from the subclass
        /// constructor body.
        /// </summary>
        protected FhirEntries(CareRecord careRecord) => BuildList(careRecord);
    }

    public abstract class FhirEntriesBase
    {
        protected static bool IsPopulatedString(string s) => !string.IsNullOrEmpty(s);

        /// <summary>
        /// Returns null for a null, empty or unmatched qualifier. Lookup is case-sensitive, so
        /// "Potential Abnormal" gives ("A", "Abnormal") but "high" gives null.
        /// </summary>
        protected static KeyValuePair<string, string>? ToObservationInterpretation(string qualifier)
        {
            if (string.IsNullOrEmpty(qualifier)) { return null; }
            return ObservationInterpretation.TryGetValue(qualifier, out KeyValuePair<string, string> result) ? (KeyValuePair<string, string>?) result : null;
        }

        /// <summary>
        /// The key is the qualifier text, and the value pairs a code with its display text. Three
        /// different qualifiers collapse to the same "A"/"Abnormal" pair.
        /// </summary>
        protected static Dictionary<string, KeyValuePair<string, string>> ObservationInterpretation = new Dictionary<string, KeyValuePair<string, string>>
        {
            { "Very High", new KeyValuePair<string, string>("HU", "Very high") },
            { "High", new KeyValuePair<string, string>("H", "High") },
            { "Normal", new KeyValuePair<string, string>("N", "Normal") },
            { "Low", new KeyValuePair<string, string>("L", "Low") },
            { "Very Low", new KeyValuePair<string, string>("LU", "Very low") },
            { "Abnormal", new KeyValuePair<string, string>("A", "Abnormal") },
            { "Potential Abnormal", new KeyValuePair<string, string>("A", "Abnormal") },
            { "Outside ref range", new KeyValuePair<string, string>("A", "Abnormal") },
        };

        /// <summary>
        /// Init must come first so each hook can rely on patient context. The CareRecord accessors
        /// throw if the record's items array is null.
        /// </summary>
        protected void BuildList(CareRecord careRecord)
        {
            Init(careRecord.patient);
            Add(careRecord.consultations);
            Add(careRecord.CodedEntries);
            Add(careRecord.BloodPressures);
            Add(careRecord.Allergies);
            Add(careRecord.FreeTextEntries);
            Add(careRecord.Immunisations);
            Add(careRecord.MedicationReviews);
            Add(careRecord.Referrals);
            Add(careRecord.Repeats);
            Add(careRecord.Requests);
            Add(careRecord.Therapies);
            Add(careRecord.Recalls);
        }

        /// <summary>
        /// Called once per record, before any Add hook.
        /// </summary>
        protected abstract void Init(CareRecordPatient patient);
        protected abstract void AddEncounter(CareRecordConsultation consultation);
        protected abstract void AddEntry(CareRecordCodedEntryWithValue entry);
        protected abstract void AddBloodPressure(CareRecordBp bp);
        protected abstract void AddAllergy(CareRecordAllergy allergy);
        protected abstract void AddFreeText(CareRecordFreeText freeText);
        protected abstract void AddImmunisation(CareRecordImmunisation immunisation);
        protected abstract void AddMedicationReview(CareRecordMedicationReview medicationReview);
        protected abstract void AddReferral(CareRecordReferral referral);
        protected abstract void AddRepeatMaster(CareRecordRepeat repeat);
        protected abstract void AddRequest(CareRecordRequest request);
        protected abstract void AddTherapy(CareRecordTherapy therapy);
        protected abstract void AddRecall(CareRecordRecall recall);

        /// <summary>
        /// The overloads are chosen at compile time by element type, so each typed sequence from
        /// BuildList reaches its matching hook.
        /// </summary>
        private void Add(IEnumerable<CareRecordConsultation> consultations)
        {
            foreach (var item in consultations) { AddEncounter(item); }
        }

        private void Add(IEnumerable<CareRecordCodedEntryWithValue> entries)
        {
            foreach (var item in entries) { AddEntry(item); }
        }

        private void Add(IEnumerable<CareRecordBp> bps)
        {
            foreach (var item in bps) { AddBloodPressure(item); }
        }

        private void Add(IEnumerable<CareRecordAllergy> allergies)
        {
            foreach (var item in allergies) { AddAllergy(item); }
        }

        private void Add(IEnumerable<CareRecordFreeText> freeTextEntries)
        {
            foreach (var item in freeTextEntries) { AddFreeText(item); }
        }

        private void Add(IEnumerable<CareRecordImmunisation> immunisations)
        {
            foreach (var item in immunisations) { AddImmunisation(item); }
        }

        private void Add(IEnumerable<CareRecordMedicationReview> medicationReviews)
        {
            foreach (var item in medicationReviews) { AddMedicationReview(item); }
        }

        private void Add(IEnumerable<CareRecordReferral> referalls)
        {
            foreach (var item in referalls) { AddReferral(item); }
        }

        private void Add(IEnumerable<CareRecordRepeat> repeats)
        {
            foreach (var item in repeats) { AddRepeatMaster(item); }
        }

        private void Add(IEnumerable<CareRecordRequest> requests)
        {
            foreach (var item in requests) { AddRequest(item); }
        }

        private void Add(IEnumerable<CareRecordTherapy> therapies)
        {
            foreach (var item in therapies) { AddTherapy(item); }
        }

        private void Add(IEnumerable<CareRecordRecall> recalls)
        {
            foreach (var item in recalls) { AddRecall(item); }
        }
    }
}
