/*
 * Lists the FHIR resource types a reference can name; None is member zero, so it is the default
 * value.
 */
namespace Common
{
    public enum FhirResourceReference
    {
        None,
        Encounter,
        Practitioner,
        Patient,
        Organization,
        Location,
        LocalMixture,
        Slot,
        Specimen,
        Observation,
        Binary,
        Medication,
        Schedule
    }
}
