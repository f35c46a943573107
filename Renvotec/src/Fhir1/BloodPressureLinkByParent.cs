/*
 * Pairs systolic and diastolic observations through parent observations whose Related list
 * references them by id. Each incoming entry is stored under its Id as systolic or diastolic; any
 * other entry is recorded as a parent holding the ids it points at. After every entry the recorded
 * parents are checked in order. The first parent whose two ids both resolve to stored halves is
 * removed together with those halves and yields them as a pair. Parents stay in the list across
 * calls until matched or until Clear empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    public class BloodPressureLinkByParent : BloodPressureLink
    {
        private readonly List<LinkedObservation> _parents;
        private readonly string _observationStr;

        public BloodPressureLinkByParent()
        {
            _parents = new List<LinkedObservation>();
            // The enum name plus a slash, i.e. Observation/, the prefix a reference must carry to
            // yield an id.
            _observationStr = FhirResourceReference.Observation.ToString("G") + "/";
        }

        public int ParentCount()
        {
            return _parents.Count;
        }

        public override ResourceEntry[] TryToLinkWith(ResourceEntry resourceEntry)
        {
            BloodPressureType bpType = GetBloodPressureTypeFromResourceEntry(resourceEntry);
            string entryId = EntryId(resourceEntry);
            try
            {
                switch (bpType)
                {
                    case BloodPressureType.Systolic:
                        AddSystolic(entryId, resourceEntry);
                        break;
                    case BloodPressureType.Diastolic:
                        AddDiastolic(entryId, resourceEntry);
                        break;
                    // Link and unclassified entries alike land here; AddParent discards those
                    // without at least two related references.
                    default:
                        AddParent(resourceEntry);
                        break;
                }

                // Runs after every entry, so a pair completes on whichever of parent, systolic or
                // diastolic arrives last.
                return TryToLinkParent();
            }
            catch (Exception)
            {
                // The original exception is replaced by one naming the entry Id and date.
                throw new InvalidOperationException($"Cannot link BP, ID {entryId}, Dated {ObservationDate(resourceEntry)}");
            }
        }

        private void AddParent(ResourceEntry resourceEntry)
        {
            var related = (resourceEntry.Resource as Observation)?.Related;
            if (related == null || related.Count < 2)
            {
                return;
            }

            // Targets that are not observation references map to null ids; LinkedObservation
            // decides through IsValid whether the parent is kept.
            LinkedObservation parent = LinkedObservation.Create(related.Select(ResourceIdFromRelatedComponent).ToArray());
            if (parent.IsValid)
            {
                _parents.Add(parent);
            }
        }

        private string ResourceIdFromRelatedComponent(Observation.ObservationRelatedComponent component)
        {
            string reference = component.Target?.Reference;
            if (string.IsNullOrEmpty(reference) || !reference.StartsWith(_observationStr))
            {
                return null;
            }

            // E.g. Observation/123 becomes 123.
            return reference.Replace(_observationStr, string.Empty);
        }

        private ResourceEntry[] TryToLinkParent()
        {
            for (int index = 0; index < _parents.Count; index++)
            {
                ResourceEntry[] linked = TryParent(_parents[index]);
                if (linked != null)
                {
                    // Removing and returning at once keeps the loop index valid; at most one pair
                    // is produced per call.
                    _parents.RemoveAt(index);
                    return linked;
                }
            }

            return null;
        }

        private ResourceEntry[] TryParent(LinkedObservation parent)
        {
            // Either linked id may be the systolic, so both orders are tried.
            return TryGetBloodPressure(parent.LinkedObs1, parent.LinkedObs2) ?? TryGetBloodPressure(parent.LinkedObs2, parent.LinkedObs1);
        }

        private ResourceEntry[] TryGetBloodPressure(string systolicId, string diastolicId)
        {
            ResourceEntry systolic = GetMatchingSystolic(systolicId, false);
            ResourceEntry diastolic = GetMatchingDiastolic(diastolicId, false);
            if (systolic == null || diastolic == null)
            {
                return null;
            }

            // Only the matched halves leave the store; a half whose partner is missing stays for
            // later entries.
            RemoveBloodPressure(systolicId, diastolicId);
            // No new parent is built here because the parent entry already exists; only the two
            // halves are returned.
            return new[] { systolic, diastolic };
        }

        protected static string EntryId(ResourceEntry resourceEntry)
        {
            var observation = resourceEntry.Resource as Observation;
            // Non-observation entries get an empty Id.
            return observation != null ? observation.Id : string.Empty;
        }

        protected override void Clear()
        {
            base.Clear();
            _parents.Clear();
        }
    }
}
