/*
 * Pairs systolic and diastolic observations that carry the same observation-group extension value.
 * Each incoming half looks for a waiting partner with that group id through the base type's
 * matching methods. If a partner is found, the pair is returned together with a new parent
 * observation; otherwise the half is stored to wait for one. Any failure is rethrown with the
 * half's kind, group id and date.
 */
using System;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    public class BloodPressureLinkByGroup : BloodPressureLink
    {
        public override ResourceEntry[] TryToLinkWith(ResourceEntry resourceEntry)
        {
            switch (GetBloodPressureTypeFromResourceEntry(resourceEntry))
            {
                case BloodPressureType.Systolic:
                    return TryMatchDiastolic(resourceEntry);
                case BloodPressureType.Diastolic:
                    return TryMatchSystolic(resourceEntry);
            }

            // Entries that are neither systolic nor diastolic, link observations included, are
            // neither stored nor returned.
            return null;
        }

        private ResourceEntry[] TryMatchDiastolic(ResourceEntry systolic)
        {
            string groupId = GetGroupId(systolic);
            try
            {
                var diastolic = GetMatchingDiastolic(groupId, true);
                if (diastolic != null)
                {
                    // The result lists parent, systolic and diastolic in that order.
                    return CreateMatchedSet(systolic, diastolic);
                }

                // With no waiting diastolic in the group, the systolic is stored so a later
                // diastolic of the same group can complete it.
                AddSystolic(groupId, systolic);
                return null; // ie no full BP
            }
            catch (Exception ex)
            {
                throw CannotLinkException("systolic", groupId, ObservationDate(systolic), ex);
            }
        }

        private ResourceEntry[] TryMatchSystolic(ResourceEntry diastolic)
        {
            string groupId = GetGroupId(diastolic);
            try
            {
                ResourceEntry systolic = GetMatchingSystolic(groupId, true);
                if (systolic != null)
                {
                    return CreateMatchedSet(systolic, diastolic);
                }

                // The diastolic waits in the same way for a later systolic of its group.
                AddDiastolic(groupId, diastolic);
                return null; // ie no full BP
            }
            catch (Exception ex)
            {
                throw CannotLinkException("diastolic", groupId, ObservationDate(diastolic), ex);
            }
        }

        private static Exception CannotLinkException(string context, string groupId, string obsDate, Exception innerException)
        {
            // The inner message is copied into the new message and the inner exception is kept, so
            // both context and cause survive.
            return new InvalidOperationException($"Cannot link {context} BP, Group {groupId}, Dated {obsDate} ({innerException.Message})", innerException);
        }

        private static string GetGroupId(ResourceEntry resourceEntry)
        {
            var fhirString = FhirUtils.GetExtension(resourceEntry.Resource, "http://fhir.mireto.com/observationGroup") as Hl7.Fhir.Model.FhirString;
            // Null when the extension is absent or is not a string.
            return fhirString?.Value;
        }

        private static ResourceEntry[] CreateMatchedSet(ResourceEntry systolic, ResourceEntry diastolic)
        {
            ResourceEntry parent = CreateBloodPressureParentobservation(systolic, diastolic);
            return new[] { parent, systolic, diastolic };
        }
    }
}
