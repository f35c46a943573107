/*
 * Defines Schedule and Appointment resources, with the participant element and a reference that
 * carries an identifier, and makes the names Schedule and Appointment resolve to these classes
 * through the Hl7 ModelInfo table. The table is written through its indexer, so any entry already
 * held under either name is replaced.
 */
using System.Collections.Generic;
using Hl7.Fhir.Model;

namespace AdditionalFhirResources
{
    /// <summary>
    /// Resources that the DSTU1 model lacks, registered with the FHIR parser so that bundles holding them parse back.
    /// </summary>
    public static class MireToModel
    {
        public static void RegisterAdditionalTypesWithFhirSerializer()
        {
            ModelInfo.FhirTypeToCsType["Schedule"] = typeof(Schedule);
            ModelInfo.FhirTypeToCsType["Appointment"] = typeof(Appointment);
        }
    }

    public class Schedule : Resource
    {
        public ResourceReference Actor { get; set; }
        public Period PlanningHorizon { get; set; }
    }

    public class Appointment : Resource
    {
        public enum AppointmentStatus
        {
            Booked
        }

        public List<Identifier> Identifier { get; set; }
        /// <summary>
        /// Nullable, so an appointment with no status keeps null; Booked is the only value the enum
        /// offers.
        /// </summary>
        public AppointmentStatus? Status { get; set; }
        public Instant Start { get; set; }
        public Instant End { get; set; }
        public List<ResourceReference> Slot { get; set; }
        public string Comment { get; set; }
        public List<AppointmentParticipantComponent> Participant { get; set; }
    }

    public class AppointmentParticipantComponent : Element
    {
        public List<CodeableConcept> Type { get; set; }
        public ResourceReference Actor { get; set; }
    }

    public class ResourceReferenceExtended : ResourceReference
    {
        public Identifier Identifier { get; set; }
    }
}
