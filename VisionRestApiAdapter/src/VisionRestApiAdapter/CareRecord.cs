/*
 * Wraps one deserialized care record and exposes its mixed items as typed sequences. Each element
 * of items carries one kind of entry, and each accessor picks that kind and drops elements where
 * it is null. Practitioners collects clinician identifiers from consultations, items and problems
 * into a set that is built on first read and then reused.
 */
using System.Collections.Generic;
using System.Linq;
using Common;

namespace VisionRestApiAdapter
{
    public class CareRecord
    {
        /// <summary>
        /// Null until Practitioners is first read. After that it is never rebuilt, so later changes
        /// to the arrays are not reflected.
        /// </summary>
        private HashSet<string> _practitioners;
        public Source source { get; set; }
        public CareRecordPatient patient { get; set; }
        public CareRecordConsultation[] consultations { get; set; }
        public CareRecordItem[] items { get; set; }
        public CareRecordProblem[] problems { get; set; }

        public IEnumerable<CareRecordCodedEntry> CareRecordItems => items.Select(i => i.Item);
        /// <summary>
        /// Each accessor is a lazy LINQ query that re-runs on every enumeration. It throws
        /// ArgumentNullException if items is null.
        /// </summary>
        public IEnumerable<CareRecordCodedEntryWithValue> CodedEntries => items.Select(i => i.codedEntry).Where(i => i != null);
        public IEnumerable<CareRecordBp> BloodPressures => items.Select(i => i.bp).Where(i => i != null);
        public IEnumerable<CareRecordAllergy> Allergies => items.Select(i => i.allergy).Where(i => i != null);
        public IEnumerable<CareRecordFreeText> FreeTextEntries => items.Select(i => i.freetext).Where(i => i != null);
        public IEnumerable<CareRecordImmunisation> Immunisations => items.Select(i => i.immunisation).Where(i => i != null);
        public IEnumerable<CareRecordMedicationReview> MedicationReviews => items.Select(i => i.medicationReview).Where(i => i != null);
        public IEnumerable<CareRecordReferral> Referrals => items.Select(i => i.referral).Where(i => i != null);
        public IEnumerable<CareRecordRepeat> Repeats => items.Select(i => i.repeat).Where(i => i != null);
        public IEnumerable<CareRecordRequest> Requests => items.Select(i => i.request).Where(i => i != null);
        public IEnumerable<CareRecordTherapy> Therapies => items.Select(i => i.therapy).Where(i => i != null);
        public IEnumerable<CareRecordRecall> Recalls => items.Select(i => i.recall).Where(i => i != null);

        public HashSet<string> Practitioners
        {
            get
            {
                // The cache is built lazily, so a record never asked for practitioners never walks
                // its arrays.
                if (_practitioners == null) { BuildPractitioners(); }
                return _practitioners;
            }
        }

        private void BuildPractitioners()
        {
            _practitioners = new HashSet<string>();
            // consultations, items and problems must all be non-null, or foreach throws
            // NullReferenceException.
            foreach (var consultation in consultations) { AddToPractitioners(consultation); }
            foreach (var item in CareRecordItems) { AddToPractitioners(item); }
            foreach (var item in problems) { AddToPractitioners(item.problem); }
        }

        /// <summary>
        /// Offers up to three identifiers per entity: the second clinician of a medication review,
        /// the prescriber of a therapy, and the entity's clinician. For any other type, `as` yields
        /// null, so AddItem is passed null for the first two.
        /// </summary>
        private void AddToPractitioners(CareRecordEntity entity)
        {
            var medicationReview = entity as CareRecordMedicationReview;
            _practitioners.AddItem(medicationReview?.Clinician2AsString);

            var therapy = entity as CareRecordBaseTherapy;
            _practitioners.AddItem(therapy?.PrecribnoAsString);

            _practitioners.AddItem(entity?.ClinicianAsString);
        }
    }
}
