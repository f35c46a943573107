// Stand-in for the FHIR DSTU1 model of Hl7.Fhir (not served by any registry here): the types and members that
// Renvotec, TaldaLix and VisionRestApiAdapter use, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Hl7.Fhir.Serialization;

namespace Hl7.Fhir.Model
{
    public static class ExtendableExtensions
    {
        public static void AddExtension(this IExtendable extendable, Uri url, Element value)
        {
            if (extendable.Extension == null) extendable.Extension = new List<Extension>();
            extendable.Extension.Add(new Extension(url, value));
        }

        public static Extension GetExtension(this IExtendable extendable, Uri url) =>
            extendable.Extension?.FirstOrDefault(e => e.Url?.OriginalString == url.OriginalString);
    }

    public abstract class Element : IExtendable
    {
        public List<Extension> Extension { get; set; }
    }

    public abstract class Resource : IExtendable
    {
        public string Id { get; set; }
        public List<Resource> Contained { get; set; }
        public List<Extension> Extension { get; set; }
    }

    public class Extension : Element
    {
        public Extension() { }
        public Extension(Uri url, Element value) { Url = url; Value = value; }
        public Uri Url { get; set; }
        public Element Value { get; set; }
    }

    public class FhirBoolean : Primitive
    {
        public FhirBoolean() { }
        public FhirBoolean(bool? value) => Value = value;
        public bool? Value { get; set; }
        public override object ObjectValue { get => Value; set => Value = (bool?)value; }
    }

    public class Instant : Primitive
    {
        public Instant() { }
        public Instant(DateTimeOffset? value) => Value = value;
        public DateTimeOffset? Value { get; set; }
        public override object ObjectValue { get => Value; set => Value = (DateTimeOffset?)value; }
    }

    public class Coding : Element
    {
        public Coding() { }
        public Coding(string system, string code) : this(new Uri(system, UriKind.RelativeOrAbsolute), code) { }
        public Coding(Uri system, string code) { System = system; Code = code; }
        public Uri System { get; set; }
        public string Code { get; set; }
        public string Display { get; set; }
    }

    public class CodeableConcept : Element
    {
        public CodeableConcept() { }
        public CodeableConcept(string system, string code) => Coding = new List<Coding> { new Coding(system, code) };
        public List<Coding> Coding { get; set; }
        public string Text { get; set; }
    }

    public class Identifier : Element
    {
        public enum IdentifierUse { Usual, Official, Temp, Secondary }

        public Identifier() { }
        public Identifier(Uri system, string value) { System = system; Value = value; }
        public IdentifierUse? Use { get; set; }
        public string Label { get; set; }
        public Uri System { get; set; }
        public string Value { get; set; }
    }

    public class HumanName : Element
    {
        public string Text { get; set; }
        public IEnumerable<string> Family { get; set; }
        public IEnumerable<string> Given { get; set; }
        public IEnumerable<string> Prefix { get; set; }
    }

    public class Address : Element
    {
        public enum AddressUse { Home, Work, Temp, Old }

        public AddressUse? Use { get; set; }
        public string Text { get; set; }
        public IEnumerable<string> Line { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
    }

    public class Contact : Element
    {
        public enum ContactSystem { Phone, Fax, Email, Url }
        public enum ContactUse { Home, Work, Temp, Old, Mobile }

        public ContactSystem? System { get; set; }
        public string Value { get; set; }
        public ContactUse? Use { get; set; }
    }

    public class Period : Element
    {
        public string Start { get; set; }
        public string End { get; set; }
    }

    public class Quantity : Element
    {
        public enum QuantityCompararator
        {
            [FhirName("<")] LessThan,
            [FhirName("<=")] LessOrEqual,
            [FhirName(">=")] GreaterOrEqual,
            [FhirName(">")] GreaterThan
        }

        public decimal? Value { get; set; }
        public QuantityCompararator? Comparator { get; set; }
        public string Units { get; set; }
        public string Code { get; set; }
    }

    public class Duration : Quantity
    {
    }

    [FhirName("Resource")]
    public class ResourceReference : Element
    {
        public string Reference { get; set; }
        public string Display { get; set; }
    }

    /// <summary>
    /// ReadObject turns this abstract type into its only concrete subclass here, so every parsed
    /// bundle entry becomes a ResourceEntry; the DSTU1 library also has DeletedEntry for entries
    /// that record a deleted resource.
    /// </summary>
    public abstract class BundleEntry
    {
        public Uri Id { get; set; }
    }

    public class ResourceEntry : BundleEntry
    {
        [FhirName("content")]
        public Resource Resource { get; set; }

        public static ResourceEntry Create(Resource resource) => new ResourceEntry { Resource = resource };
    }

    public class Bundle
    {
        public Bundle() { }
        public Bundle(string title, DateTimeOffset updated) { Title = title; LastUpdated = updated; }
        public string Title { get; set; }
        public Uri Id { get; set; }
        [FhirName("updated")]
        public DateTimeOffset? LastUpdated { get; set; }
        [FhirName("entry")]
        public List<BundleEntry> Entries { get; set; } = new List<BundleEntry>();
    }

    public class Conformance : Resource
    {
        public class ConformanceSoftwareComponent : Element
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }

        public string Description { get; set; }
        public string Publisher { get; set; }
        public ConformanceSoftwareComponent Software { get; set; }
        public IEnumerable<string> Format { get; set; }
    }

    public class Other : Resource
    {
        public CodeableConcept Code { get; set; }
    }

    public class Organization : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public List<Contact> Telecom { get; set; }
        public List<Address> Address { get; set; }
    }

    public class Practitioner : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public HumanName Name { get; set; }
        public List<Contact> Telecom { get; set; }
        public ResourceReference Organization { get; set; }
        public List<CodeableConcept> Role { get; set; }
    }

    public class Location : Resource
    {
        public Identifier Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<Contact> Telecom { get; set; }
        public Address Address { get; set; }
    }

    public class Patient : Resource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
        public List<Contact> Telecom { get; set; }
        public CodeableConcept Gender { get; set; }
        public string BirthDate { get; set; }
        public List<Address> Address { get; set; }
        public List<ResourceReference> CareProvider { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public class Encounter : Resource
    {
        public enum EncounterState { Planned, InProgress, Onleave, Finished, Cancelled }
        public enum EncounterClass { Inpatient, Outpatient, Ambulatory, Emergency, Home, Field, Daytime, Virtual }

        public class EncounterParticipantComponent : Element
        {
            public ResourceReference Individual { get; set; }
        }

        public EncounterState? Status { get; set; }
        public EncounterClass? Class { get; set; }
        public List<CodeableConcept> Type { get; set; }
        public ResourceReference Subject { get; set; }
        public List<EncounterParticipantComponent> Participant { get; set; }
        public Period Period { get; set; }
        public CodeableConcept Reason { get; set; }
    }

    public class Observation : Resource
    {
        public enum ObservationStatus { Registered, Preliminary, Final, Amended, Cancelled, EnteredInError }
        public enum ObservationReliability { Ok, Ongoing, Early, Questionable, Calibrating, Error, Unknown }
        public enum ObservationRelationshipType { HasComponent, HasMember, DerivedFrom, SequelTo, Replaces, QualifiedBy, InterferedBy }

        public class ObservationReferenceRangeComponent : Element
        {
            public Quantity Low { get; set; }
            public Quantity High { get; set; }
        }

        public class ObservationRelatedComponent : Element
        {
            public ObservationRelationshipType? Type { get; set; }
            public ResourceReference Target { get; set; }
        }

        public CodeableConcept Name { get; set; }
        public Element Value { get; set; }
        public CodeableConcept Interpretation { get; set; }
        public string Comments { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public ObservationStatus? Status { get; set; }
        public ObservationReliability? Reliability { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Specimen { get; set; }
        public List<ResourceReference> Performer { get; set; }
        public List<ObservationReferenceRangeComponent> ReferenceRange { get; set; }
        public List<ObservationRelatedComponent> Related { get; set; }
    }

    public class Condition : Resource
    {
        public ResourceReference Subject { get; set; }
        public ResourceReference Encounter { get; set; }
        public ResourceReference Asserter { get; set; }
        public string DateAsserted { get; set; }
        public CodeableConcept Code { get; set; }
        public CodeableConcept Category { get; set; }
        public CodeableConcept Severity { get; set; }
        public string Notes { get; set; }
    }

    public class AllergyIntolerance : Resource
    {
        public enum Criticality { Fatal, High, Medium, Low, Unableassess }
        public enum SensitivityType { Allergy, Intolerance, Unknown }
        public enum SensitivityStatus { Suspected, Confirmed, Refuted, Unconfirmed, Resolved, EnteredInError }

        public Criticality? Criticality_ { get; set; }
        public SensitivityType? SensitivityType_ { get; set; }
        public string RecordedDate { get; set; }
        public SensitivityStatus? Status { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Recorder { get; set; }
        public ResourceReference Substance { get; set; }
        public List<ResourceReference> Reaction { get; set; }
    }

    public class Immunization : Resource
    {
        public class ImmunizationExplanationComponent : Element
        {
            public List<CodeableConcept> Reason { get; set; }
        }

        public string Date { get; set; }
        public CodeableConcept VaccineType { get; set; }
        public ResourceReference Subject { get; set; }
        public bool? RefusedIndicator { get; set; }
        public bool? Reported { get; set; }
        public ResourceReference Performer { get; set; }
        public string LotNumber { get; set; }
        public CodeableConcept Site { get; set; }
        public CodeableConcept Route { get; set; }
        public ImmunizationExplanationComponent Explanation { get; set; }
    }

    public class MedicationPrescription : Resource
    {
        public enum MedicationPrescriptionStatus { Active, Paused, Completed, EnteredInError, Stopped, Superceded }

        public class MedicationPrescriptionDosageInstructionComponent : Element
        {
            public string Text { get; set; }
        }

        public class MedicationPrescriptionDispenseComponent : Element
        {
            public Period ValidityPeriod { get; set; }
            public int? NumberOfRepeatsAllowed { get; set; }
            public Quantity Quantity { get; set; }
            public Duration ExpectedSupplyDuration { get; set; }
        }

        public string DateWritten { get; set; }
        public MedicationPrescriptionStatus? Status { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Prescriber { get; set; }
        public ResourceReference Encounter { get; set; }
        public ResourceReference Medication { get; set; }
        public List<MedicationPrescriptionDosageInstructionComponent> DosageInstruction { get; set; }
        public MedicationPrescriptionDispenseComponent Dispense { get; set; }
    }

    public class Medication : Resource
    {
        public CodeableConcept Code { get; set; }
    }

    public class DocumentReference : Resource
    {
        public Identifier MasterIdentifier { get; set; }
        public ResourceReference Subject { get; set; }
        public CodeableConcept Type { get; set; }
        public DateTimeOffset? Indexed { get; set; }
        public string Description { get; set; }
        public string MimeType { get; set; }
        public string Hash { get; set; }
        public Uri Location { get; set; }
    }

    public class Binary : Resource
    {
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }

    public class Procedure : Resource
    {
        public ResourceReference Subject { get; set; }
        public CodeableConcept Type { get; set; }
        public Period Date { get; set; }
        public string Notes { get; set; }
    }
}

namespace Hl7.Fhir.Serialization
{
    using Hl7.Fhir.Model;

    public static class FhirSerializer
    {
        public static string SerializeResourceToJson(Resource resource) => FhirJson.Write(resource).ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// The summary argument is ignored, so the bundle is always written in full; in the DSTU1
        /// library, passing true writes each resource in its summary form.
        /// </summary>
        public static string SerializeBundleToJson(Bundle bundle, bool summary = false) => FhirJson.Write(bundle, "Bundle").ToString(Newtonsoft.Json.Formatting.None);
    }

    public static class FhirParser
    {
        public static Bundle ParseBundleFromJson(string json) => (Bundle)FhirJson.Read(Newtonsoft.Json.Linq.JObject.Parse(json), typeof(Bundle));
    }
}
