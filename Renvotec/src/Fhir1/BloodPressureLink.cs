/*
 * Classifies FHIR observation entries as systolic, diastolic or a blood-pressure reading that
 * links the two, by matching their codings against READ2, CTV3 and SNOMED codes. It also builds a
 * parent reading observation that points at one systolic and one diastolic entry. Subclasses
 * decide how the halves are paired by implementing TryToLinkWith. They rely on the shared
 * classification, the date helper used in error messages and the pairing methods of the base type.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    public abstract class BloodPressureLink : BloodPressureLinkBase<ResourceEntry>
    {
        /// <summary>
        /// Takes one entry per call; implementations return the entries that complete a
        /// blood-pressure set, or null while a set is still incomplete.
        /// </summary>
        public abstract ResourceEntry[] TryToLinkWith(ResourceEntry resourceEntry);

        // Static functions

        public static bool IsBloodPressure(ResourceEntry resourceEntry)
        {
            return GetBloodPressureTypeFromResourceEntry(resourceEntry) != BloodPressureType.None;
        }

        protected static BloodPressureType GetBloodPressureTypeFromResourceEntry(ResourceEntry resourceEntry)
        {
            var codedObs = AsCodedObservation(resourceEntry);
            if (codedObs == null)
            {
                return BloodPressureType.None;
            }

            // The first coding that classifies as anything other than None decides the type, so
            // later codings are ignored; with no such coding FirstOrDefault yields the enum's
            // default value.
            BloodPressureType bpType = codedObs.Name.Coding.Select(GetBloodPressureTypeFromCode).FirstOrDefault(type => type != BloodPressureType.None);
            // A reading code only counts as a link when the observation has a Related list to
            // reach its halves; without one the entry is treated as not blood pressure at all.
            if (bpType == BloodPressureType.Link && codedObs.Related == null)
            {
                bpType = BloodPressureType.None;
            }

            return bpType;
        }

        private static Observation AsCodedObservation(ResourceEntry resourceEntry)
        {
            var obs = resourceEntry?.Resource as Observation;
            // Gives null instead of throwing when the entry, its resource, its Name or its codings
            // are missing, or when the resource is not an Observation.
            return obs?.Name?.Coding == null ? null : obs;
        }

        private static BloodPressureType GetBloodPressureTypeFromCode(Coding coding)
        {
            // Order matters: exact systolic and diastolic matches are tested before the reading
            // code, so a code that equals a systolic code and also begins with a reading prefix is
            // still classed systolic.
            if (coding.MatchesCode("READ2", ReadCodeSystolic) ||
                coding.MatchesCode("CTV3", Ctv3CodeSystolic) ||
                coding.MatchesCode("SNOMED", SnomedCodeSystolic))
                return BloodPressureType.Systolic;

            if (coding.MatchesCode("READ2", ReadCodeDiastolic) ||
                coding.MatchesCode("CTV3", Ctv3CodeDiastolic) ||
                coding.MatchesCode("SNOMED", SnomedCodeDiastolic))
                return BloodPressureType.Diastolic;

            // READ2 and CTV3 reading codes match by prefix, so any code starting with the reading
            // code counts, while SNOMED must match exactly.
            if (coding.StartsWithCode("READ2", ReadCodeBpReading) ||
                coding.StartsWithCode("CTV3", Ctv3CodeBpReading) ||
                coding.MatchesCode("SNOMED", SnomedCodeBpReading))
                return BloodPressureType.Link;

            return BloodPressureType.None;
        }

        protected static string ObservationDate(ResourceEntry resourceEntry)
        {
            string issued = ((resourceEntry.Resource as Observation)?.Issued.ToString() ?? string.Empty);
            // Keeps at most the first ten characters of the issued text; an entry whose resource
            // is not an Observation gives an empty string.
            return issued.Length <= 10 ? issued : issued.Substring(0, 10);
        }

        /// <summary>
        /// Create parent observation out of systolic and diastolic observations
        /// </summary>
        /// <param name="systolic">Systolic resource</param>
        /// <param name="diastolic">Diastolic resource</param>
        /// <param name="codeableConcept">Codeable concept for parent</param>
        /// <returns><see cref="ResourceEntry"/></returns>
        public static ResourceEntry CreateBloodPressureParentobservation(ResourceEntry systolic, ResourceEntry diastolic, CodeableConcept codeableConcept = null)
        {
            // The parent's Issued and Subject are copied from the systolic observation only; the
            // diastolic one contributes just its Id.
            Observation observation = systolic.Resource as Observation;

            if (codeableConcept == null)
            {
                // With no concept supplied, the parent is coded as a blood pressure reading in
                // both READ2 and SNOMED.
                codeableConcept = FhirUtils.CreateCodeableConcept("READ2", "246..", "O/E - blood pressure reading",
                                                                 "SNOMED", SnomedCodeBpReading);   
            }

            // The Id is derived from the systolic Id, e.g. systolic Id 42 gives parent Id bp-42,
            // and the two HasComponent entries list the systolic first, then the diastolic.
            var observable = new Observation
            {
                Id = $"bp-{systolic.Resource.Id}",
                Name = codeableConcept,
                Issued = observation.Issued,
                Subject = observation.Subject,
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown,      
                Related = new List<Observation.ObservationRelatedComponent>
                    {   
                        new Observation.ObservationRelatedComponent
                            {
                                Type = Observation.ObservationRelationshipType.HasComponent,
                                Target = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Observation, systolic.Resource.Id)
                            },
                        new Observation.ObservationRelatedComponent
                            {
                                Type = Observation.ObservationRelationshipType.HasComponent,
                                Target = FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Observation, diastolic.Resource.Id)
                            } 
                    }
            };

            return FhirUtils.CreateResourceEntry(observable);
        }

    }
}
