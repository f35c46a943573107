// Stand-in for the FHIR STU3 model of Hl7.Fhir.STU3 (not served by any registry here): the types and members
// that Fhir3, TaldaLix and VisionRestApiAdapter use, written from those callers, with its JSON serializer and parser.
using System;
using System.Collections.Generic;
using System.Linq;
using Hl7.Fhir.Serialization;

namespace Hl7.Fhir.Model
{
    public static class ExtendableExtensions
    {
        /// <summary>
        /// isModifier is ignored and the extension always goes into Extension; in the library,
        /// passing true adds it to ModifierExtension instead.
        /// </summary>
        public static void AddExtension(this IExtendable extendable, string uri, Element value, bool isModifier = false)
        {
            if (value == null) return;
            if (extendable.Extension == null) extendable.Extension = new List<Extension>();
            extendable.Extension.Add(new Extension(uri, value));
        }

        public static Extension GetExtension(this IExtendable extendable, string uri) =>
            extendable.Extension?.FirstOrDefault(e => e.Url == uri);
    }

    public abstract class Element : IExtendable
    {
        public string ElementId { get; set; }
        /// <summary>
        /// List properties in this stub stay null until set, and only Contained, Coding and Entry
        /// start empty. In the library, list getters create an empty list on first read, so code
        /// like patient.Identifier.Add(...) works there but throws NullReferenceException here.
        /// </summary>
        public List<Extension> Extension { get; set; }
    }

    public abstract class Resource
    {
        public string Id { get; set; }
        public Meta Meta { get; set; }
    }

    public abstract class DomainResource : Resource, IExtendable
    {
        public List<Resource> Contained { get; set; } = new List<Resource>();
        public List<Extension> Extension { get; set; }
    }

    public class Meta : Element
    {
        public IEnumerable<string> Profile { get; set; }
    }

    public class Extension : Element
    {
        public Extension() { }
        public Extension(string url, Element value) { Url = url; Value = value; }
        public string Url { get; set; }
        public Element Value { get; set; }
    }

    public class FhirDateTime : Primitive
    {
        public FhirDateTime() { }
        public FhirDateTime(DateTime value) => Value = value.ToString("yyyy-MM-ddTHH:mm:ssK");
        public string Value { get; set; }
        public override object ObjectValue { get => Value; set => Value = (string)value; }
    }

    public class Coding : Element
    {
        public Coding() { }
        public Coding(string system, string code, string display = null) { System = system; Code = code; Display = display; }
        public string System { get; set; }
        public string Code { get; set; }
        public string Display { get; set; }
    }

    public class CodeableConcept : Element
    {
        public CodeableConcept() { }
        public CodeableConcept(string system, string code, string text = null) { Coding = new List<Coding> { new Coding(system, code) }; Text = text; }
        public List<Coding> Coding { get; set; } = new List<Coding>();
        public string Text { get; set; }
    }

    public class Identifier : Element
    {
        public Identifier() { }
        public Identifier(string system, string value) { System = system; Value = value; }
        public CodeableConcept Type { get; set; }
        public string System { get; set; }
        public string Value { get; set; }
    }

    public class HumanName : Element
    {
        public enum NameUse { Usual, Official, Temp, Nickname, Anonymous, Old, Maiden }

        public NameUse? Use { get; set; }
        public string Text { get; set; }
        public string Family { get; set; }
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
        public string District { get; set; }
        public string PostalCode { get; set; }
    }

    public class ContactPoint : Element
    {
        public enum ContactPointSystem { Phone, Fax, Email, Pager, Url, Sms, Other }
        public enum ContactPointUse { Home, Work, Temp, Old, Mobile }

        public ContactPointSystem? System { get; set; }
        public string Value { get; set; }
        public ContactPointUse? Use { get; set; }
    }

    public class Period : Element
    {
        public string Start { get; set; }
        public string End { get; set; }
    }

    public class Quantity : Element
    {
        public enum QuantityComparator
        {
            [FhirName("<")] LessThan,
            [FhirName("<=")] LessOrEqual,
            [FhirName(">=")] GreaterOrEqual,
            [FhirName(">")] GreaterThan
        }

        public decimal? Value { get; set; }
        public QuantityComparator? Comparator { get; set; }
        public string Unit { get; set; }
        public string System { get; set; }
        public string Code { get; set; }
    }

    public class SimpleQuantity : Quantity
    {
    }

    public class Duration : Quantity
    {
    }

    [FhirName("Reference")]
    public class ResourceReference : Element
    {
        public string Reference { get; set; }
        public Identifier Identifier { get; set; }
        public string Display { get; set; }
    }

    public class Annotation : Element
    {
        public string Text { get; set; }
    }

    public class Attachment : Element
    {
        public string ContentType { get; set; }
        public byte[] Data { get; set; }
        public byte[] Hash { get; set; }
        public string Title { get; set; }
    }

    public class Dosage : Element
    {
        public string Text { get; set; }
    }

    public enum AdministrativeGender { Male, Female, Other, Unknown }

    public enum ObservationStatus { Registered, Preliminary, Final, Amended, Corrected, Cancelled, EnteredInError, Unknown }

    public enum EventStatus { Preparation, InProgress, Suspended, Aborted, Completed, EnteredInError, Unknown }

    public class Bundle : Resource
    {
        public enum BundleType { Document, Message, Transaction, TransactionResponse, Batch, BatchResponse, History, Searchset, Collection }

        public class EntryComponent : Element
        {
            public string FullUrl { get; set; }
            public Resource Resource { get; set; }
        }

        public BundleType? Type { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public List<EntryComponent> Entry { get; set; } = new List<EntryComponent>();
    }

    public class CapabilityStatement : DomainResource
    {
        public class SoftwareComponent : Element
        {
            public string Name { get; set; }
            public string Version { get; set; }
        }

        public string Description { get; set; }
        public string Publisher { get; set; }
        public SoftwareComponent Software { get; set; }
        public string FhirVersion { get; set; }
        public IEnumerable<string> Format { get; set; }
    }

    public class Basic : DomainResource
    {
        public CodeableConcept Code { get; set; }
    }

    public class Organization : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public List<ContactPoint> Telecom { get; set; }
        public List<Address> Address { get; set; }
    }

    public class Practitioner : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
        public List<ContactPoint> Telecom { get; set; }
    }

    public class Location : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<ContactPoint> Telecom { get; set; }
        public Address Address { get; set; }
    }

    public class Patient : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<HumanName> Name { get; set; }
        public List<ContactPoint> Telecom { get; set; }
        public AdministrativeGender? Gender { get; set; }
        public string BirthDate { get; set; }
        public List<Address> Address { get; set; }
        public List<ResourceReference> GeneralPractitioner { get; set; }
        public ResourceReference ManagingOrganization { get; set; }
    }

    public class Encounter : DomainResource
    {
        public enum EncounterStatus { Planned, Arrived, Triaged, InProgress, Onleave, Finished, Cancelled, EnteredInError, Unknown }

        public class ParticipantComponent : Element
        {
            public ResourceReference Individual { get; set; }
        }

        public EncounterStatus? Status { get; set; }
        public List<CodeableConcept> Type { get; set; }
        public ResourceReference Subject { get; set; }
        public List<ParticipantComponent> Participant { get; set; }
        public Period Period { get; set; }
        public List<CodeableConcept> Reason { get; set; }
    }

    public class Observation : DomainResource
    {
        public class ReferenceRangeComponent : Element
        {
            public SimpleQuantity Low { get; set; }
            public SimpleQuantity High { get; set; }
        }

        public class ComponentComponent : Element
        {
            public CodeableConcept Code { get; set; }
            public Element Value { get; set; }
        }

        public ObservationStatus? Status { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public DateTimeOffset? Issued { get; set; }
        public List<ResourceReference> Performer { get; set; }
        public Element Value { get; set; }
        public CodeableConcept Interpretation { get; set; }
        public string Comment { get; set; }
        public List<ReferenceRangeComponent> ReferenceRange { get; set; }
        public List<ComponentComponent> Component { get; set; }
    }

    public class Condition : DomainResource
    {
        public enum ConditionClinicalStatusCodes { Active, Recurrence, Inactive, Remission, Resolved }

        public ConditionClinicalStatusCodes? ClinicalStatus { get; set; }
        public List<CodeableConcept> Category { get; set; }
        public CodeableConcept Severity { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public string AssertedDate { get; set; }
        public ResourceReference Asserter { get; set; }
        public List<Annotation> Note { get; set; }
    }

    public class AllergyIntolerance : DomainResource
    {
        public enum AllergyIntoleranceClinicalStatus { Active, Inactive, Resolved }
        public enum AllergyIntoleranceVerificationStatus { Unconfirmed, Confirmed, Refuted, EnteredInError }
        public enum AllergyIntoleranceType { Allergy, Intolerance }
        public enum AllergyIntoleranceCategory { Food, Medication, Environment, Biologic }
        public enum AllergyIntoleranceCriticality { Low, High, UnableToAssess }

        public class ReactionComponent : Element
        {
            public CodeableConcept Substance { get; set; }
            public List<CodeableConcept> Manifestation { get; set; }
        }

        public AllergyIntoleranceClinicalStatus? ClinicalStatus { get; set; }
        public AllergyIntoleranceVerificationStatus? VerificationStatus { get; set; }
        public AllergyIntoleranceType? Type { get; set; }
        public List<AllergyIntoleranceCategory?> Category { get; set; }
        public AllergyIntoleranceCriticality? Criticality { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Patient { get; set; }
        public string AssertedDate { get; set; }
        public ResourceReference Recorder { get; set; }
        public ResourceReference Asserter { get; set; }
        public List<Annotation> Note { get; set; }
        public List<ReactionComponent> Reaction { get; set; }
    }

    public class Immunization : DomainResource
    {
        public enum ImmunizationStatusCodes { Completed, EnteredInError }

        public class PractitionerComponent : Element
        {
            public ResourceReference Actor { get; set; }
        }

        public class ExplanationComponent : Element
        {
            public List<CodeableConcept> Reason { get; set; }
        }

        public ImmunizationStatusCodes? Status { get; set; }
        public bool? NotGiven { get; set; }
        public CodeableConcept VaccineCode { get; set; }
        public ResourceReference Patient { get; set; }
        public ResourceReference Encounter { get; set; }
        public string Date { get; set; }
        public bool? PrimarySource { get; set; }
        public string LotNumber { get; set; }
        public CodeableConcept Site { get; set; }
        public CodeableConcept Route { get; set; }
        public List<PractitionerComponent> Practitioner { get; set; }
        public List<Annotation> Note { get; set; }
        public ExplanationComponent Explanation { get; set; }
    }

    public class MedicationRequest : DomainResource
    {
        public enum MedicationRequestStatus { Active, OnHold, Cancelled, Completed, EnteredInError, Stopped, Draft, Unknown }
        public enum MedicationRequestIntent { Proposal, Plan, Order, InstanceOrder }

        public class RequesterComponent : Element
        {
            public ResourceReference Agent { get; set; }
        }

        public class DispenseRequestComponent : Element
        {
            public Period ValidityPeriod { get; set; }
            public int? NumberOfRepeatsAllowed { get; set; }
            public SimpleQuantity Quantity { get; set; }
            public Duration ExpectedSupplyDuration { get; set; }
        }

        public MedicationRequestStatus? Status { get; set; }
        public MedicationRequestIntent? Intent { get; set; }
        public Element Medication { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public string AuthoredOn { get; set; }
        public RequesterComponent Requester { get; set; }
        public ResourceReference Recorder { get; set; }
        public List<Dosage> DosageInstruction { get; set; }
        public DispenseRequestComponent DispenseRequest { get; set; }
    }

    public class Medication : DomainResource
    {
        public CodeableConcept Code { get; set; }
    }

    public class Procedure : DomainResource
    {
        public EventStatus? Status { get; set; }
        public CodeableConcept Code { get; set; }
        public ResourceReference Subject { get; set; }
        public ResourceReference Context { get; set; }
        public Element Performed { get; set; }
        public List<Annotation> Note { get; set; }
    }

    public class DocumentReference : DomainResource
    {
        public class ContentComponent : Element
        {
            public Attachment Attachment { get; set; }
        }

        public Identifier MasterIdentifier { get; set; }
        public CodeableConcept Type { get; set; }
        public ResourceReference Subject { get; set; }
        public DateTimeOffset? Indexed { get; set; }
        public string Description { get; set; }
        public List<ContentComponent> Content { get; set; }
    }

    public class Schedule : DomainResource
    {
        public List<Identifier> Identifier { get; set; }
        public List<ResourceReference> Actor { get; set; }
        public Period PlanningHorizon { get; set; }
    }

    public class Appointment : DomainResource
    {
        public enum AppointmentStatus { Proposed, Pending, Booked, Arrived, Fulfilled, Cancelled, Noshow, EnteredInError }

        public class ParticipantComponent : Element
        {
            public List<CodeableConcept> Type { get; set; }
            public ResourceReference Actor { get; set; }
        }

        public List<Identifier> Identifier { get; set; }
        public AppointmentStatus? Status { get; set; }
        public DateTimeOffset? Start { get; set; }
        public DateTimeOffset? End { get; set; }
        public int? MinutesDuration { get; set; }
        public List<ResourceReference> Slot { get; set; }
        public string Comment { get; set; }
        public List<ParticipantComponent> Participant { get; set; }
    }
}

namespace Hl7.Fhir.Serialization
{
    using Hl7.Fhir.Model;
    using Newtonsoft.Json.Linq;

    public class FhirJsonSerializer
    {
        public string SerializeToString(Resource resource) => FhirJson.Write(resource).ToString(Newtonsoft.Json.Formatting.None);
    }

    public class FhirJsonParser
    {
        /// <summary>
        /// JSON properties that match no model property are skipped without error, whereas the
        /// library's parser, under its default settings, rejects an unknown element with a
        /// FormatException.
        /// </summary>
        public T Parse<T>(string json) where T : Resource => (T)FhirJson.Read(JObject.Parse(json), typeof(T));
    }
}
