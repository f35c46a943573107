/*
 * Recognises STU3 blood pressure observations and reads their systolic and diastolic values from
 * the observation's components. Each component is classified by its codings: a Read v2 or CTV3
 * coding matches the inherited Read code by prefix, and a SNOMED coding matches the inherited
 * SNOMED code exactly.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;

namespace Fhir3
{
    /// <summary>
    /// FHIR STU3 twin of Fhir1.BloodPressureLink: an STU3 blood pressure is one observation holding
    /// its systolic and diastolic readings as components.
    /// </summary>
    public class BloodPressureLink3 : BloodPressureLinkBase<Observation>
    {
        /// <summary>
        /// True only for an Observation with at least one component classified as systolic or
        /// diastolic; a null component list gives false.
        /// </summary>
        public static bool IsLinkedBloodPressure(DomainResource resource)
        {
            return resource is Observation observation && observation.Component != null
                   && observation.Component.Any(component => ComponentType(component) != BloodPressureType.None);
        }

        /// <summary>
        /// Returns the value of the first component of the requested type, or null when the list is
        /// null, nothing matches or the matching value is not a Quantity.
        /// </summary>
        public static decimal? ComponentValue(List<Observation.ComponentComponent> components, BloodPressureType bloodPressureType)
        {
            return (components?.FirstOrDefault(component => ComponentType(component) == bloodPressureType)?.Value as Quantity)?.Value;
        }

        private static BloodPressureType ComponentType(Observation.ComponentComponent component)
        {
            // A null component or code gives an empty list, so the result is None.
            var codings = component?.Code?.Coding ?? new List<Coding>();
            // Systolic is tested first, so a component coded both ways counts as systolic.
            if (codings.Any(coding => IsCode(coding, ReadCodeSystolic, SnomedCodeSystolic))) return BloodPressureType.Systolic;
            if (codings.Any(coding => IsCode(coding, ReadCodeDiastolic, SnomedCodeDiastolic))) return BloodPressureType.Diastolic;
            return BloodPressureType.None;
        }

        private static bool IsCode(Coding coding, string readCode, string snomedCode)
        {
            if (string.IsNullOrEmpty(coding.Code)) return false;
            if (coding.System.MatchesScheme(CodeScheme.CodingSystemRead2) || coding.System.MatchesScheme(CodeScheme.CodingSystemCtv3)) return coding.Code.StartsWith(readCode);
            return coding.System.MatchesScheme(CodeScheme.CodingSystemSnomed) && coding.Code == snomedCode;
        }
    }
}
