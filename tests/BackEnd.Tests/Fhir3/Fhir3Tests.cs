/*
 * Tests the STU3 layer: JsonConverter3 turning clinical-system model objects into STU3 JSON, and
 * the precis operations that collapse a consultation bundle into one comment Condition or a PDF
 * DocumentReference. It also covers bundle JSON round trips and blood-pressure component lookup.
 * Each test bundle is serialised and parsed back before use, so operations see what a posted
 * bundle would give. The stu3 extern alias picks the assembly that supplies Hl7.Fhir.Model.
 */
extern alias stu3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Fhir3;
using Newtonsoft.Json.Linq;
using stu3::Hl7.Fhir.Model;
using Xunit;

namespace BackEnd.Tests.Fhir3
{
    public class JsonConverter3Tests
    {
        private readonly JsonConverter3 _converter = new JsonConverter3();

        [Fact]
        public void MetadataIsACapabilityStatement()
        {
            var json = JObject.Parse(_converter.FromMetadata(new ClinicalSystemMetadata { ClinicalSystemName = "Sys", ClinicalSystemVersion = "2.1" }));
            Assert.Equal("CapabilityStatement", (string)json["resourceType"]);
            Assert.Equal("Sys", (string)json["software"]["name"]);
            // Null metadata yields an empty string rather than a resource, which is why that
            // result is compared without parsing.
            Assert.Equal(string.Empty, _converter.FromMetadata(null));
        }

        [Fact]
        public void ActiveSessionIsABasicResourceWithReferences()
        {
            var session = new ClinicalSystemSession { CurrentUser = new User { Id = "u1" } };
            // ThisOrganisation is read without being assigned, so the session has to supply a
            // non-null organisation by default.
            session.ThisOrganisation.Identifier = "A123";
            var json = JObject.Parse(_converter.FromSession(session));
            Assert.Equal("Basic", (string)json["resourceType"]);
            Assert.Equal(Utils.FhirOtherResourceTypeUrl, (string)json["code"]["coding"][0]["system"]);
            Assert.Equal("ACTIVESESSION", (string)json["code"]["coding"][0]["code"]);
            // The two extensions come in a fixed order, active user then organisation, each URL
            // being the session extension URL plus a fragment. The references are built from the
            // user Id and the organisation Identifier.
            Assert.Equal(new[] { Utils.FhirExtensionActiveSessionUrl + "#activeUser", Utils.FhirExtensionActiveSessionUrl + "#Organization" }, json["extension"].Select(e => (string)e["url"]));
            Assert.Equal(new[] { "Practitioner/u1", "Organization/A123" }, json["extension"].Select(e => (string)e["valueReference"]["reference"]));
        }

        [Fact]
        public void OrganisationPractitionerAndLocationCarryTheirCareConnectProfiles()
        {
            var organisation = JObject.Parse(_converter.FromOrganisation(new Organisation { Identifier = "A1", NationalCode = "A1", Name = "Surgery", Town = "Leeds", Telephone = "0113" }));
            Assert.Equal(Utils.CareConnectGpcOrganization, (string)organisation["meta"]["profile"][0]);
            Assert.Equal(Utils.AltOrgIdentifierScheme, (string)organisation["identifier"][0]["system"]);
            Assert.Equal("work", (string)organisation["address"][0]["use"]);

            var user = new User { Id = "G1", Title = "Dr", Forenames = "Ann", Surname = "Lee" };
            // Identifiers added this way follow the user's Id in the output, and their type text
            // carries the scheme name passed here.
            user.AddIdentifier("GMC", "1234567");
            var practitioner = JObject.Parse(_converter.FromUser(user));
            Assert.Equal(Utils.CareConnectGpcPractitioner, (string)practitioner["meta"]["profile"][0]);
            Assert.Equal("Lee", (string)practitioner["name"][0]["family"]);
            Assert.Equal(new[] { "G1", "1234567" }, practitioner["identifier"].Select(i => (string)i["value"]));
            Assert.Equal("GMC", (string)practitioner["identifier"][1]["type"]["text"]);

            var location = JObject.Parse(_converter.FromLocation(new OrgLocation { Id = "L1", Code = "Y01", Name = "Branch", Lines = new[] { "2 Low St" }, Postcode = "YO1" }));
            Assert.Equal(Utils.CareConnectGpcLocation, (string)location["meta"]["profile"][0]);
            Assert.Equal(Utils.SiteCodeScheme, (string)location["identifier"][0]["system"]);
            Assert.Equal("YO1", (string)location["address"]["postalCode"]);
            // Unlike FromMetadata, a null location gives null rather than an empty string; the
            // location's address above is also a single object, not an array.
            Assert.Null(_converter.FromLocation(null));
        }
    }

    public class Fhir3PrecisTests
    {
        /// <summary>
        /// Expression-bodied, so every use builds a new instance and no two resources share a
        /// reference object.
        /// </summary>
        private static ResourceReference Patient => new ResourceReference { Reference = "Patient/9" };

        private static Encounter Encounter => new Encounter { Id = "e1", Subject = Patient, Period = new Period { Start = "2024-03-01" } };

        /// <summary>
        /// Adds the resources, serialises the bundle and parses it back, so the tests run on a
        /// Bundle as read from JSON rather than on the objects built here.
        /// </summary>
        private static Bundle Consultation(params DomainResource[] resources)
        {
            var bundle = FhirUtils3.EmptyBundle();
            foreach (var resource in resources) bundle.AddResourceEntry(resource);
            return bundle.ToJson().ToBundle();
        }

        private static DomainResource[] Clinical()
        {
            var prescription = new MedicationRequest { Id = "m1", AuthoredOn = "2024-03-01", DosageInstruction = new List<Dosage> { new Dosage { Text = "one daily" } } };
            var medication = FhirUtils3.CreateCodeableConcept("SNOMED", "322236009", "Paracetamol").ToMedication("1");
            // The prescription reaches its medication only through a contained reference, and the
            // summary text for it still shows the contained medication's display, as the astext
            // test checks.
            prescription.Medication = medication.AsContainedReference();
            prescription.Contained.Add(medication);
            return new DomainResource[]
            {
                Encounter,
                new Condition { Id = "c1", Subject = Patient, AssertedDate = "2024-03-01", Code = FhirUtils3.CreateCodeableConcept("READ2", "H33..", "Asthma"), Note = "wheezy".AsAnnotationList() },
                new Observation { Id = "o1", Code = FhirUtils3.CreateCodeableConcept("READ2", "22A..", "Weight"), Value = new Quantity { Value = 70, Unit = "kg" }, Issued = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero) },
                prescription
            };
        }

        [Fact]
        public void AsTextGivesOneCommentNoteConditionHoldingTheSummary()
        {
            // $astext leaves a single entry: the Encounter is dropped and the other entries are
            // folded into one Condition. Its note holds a 'display, detail. ' piece for each
            // entry, such as 'Weight, 70 kg. '.
            var bundle = Consultation(Clinical()).ApplyOperation("$astext");
            var condition = (Condition)bundle.Entry.Single().Resource;
            Assert.Equal("37331000000100", condition.Code.FindPreferredScheme("SNOMED").Code);
            Assert.Equal("Patient/9", condition.Subject.Reference);
            var note = condition.Note.AsText();
            Assert.Contains("Asthma, wheezy. ", note);
            Assert.Contains("Weight, 70 kg. ", note);
            Assert.Contains("Paracetamol, one daily. ", note);
        }

        [Fact]
        public void AsPdfPutsThePdfInADocumentReferenceAttachment()
        {
            var resources = Consultation(Clinical()).ApplyOperation("$aspdf").ToResourceList();
            // $aspdf keeps the Encounter and puts the rendered summary in a DocumentReference
            // after it.
            Assert.Equal(new[] { "Encounter", "DocumentReference" }, resources.Select(r => r.GetType().Name));
            var document = (DocumentReference)resources[1];
            Assert.False(document.Invalid());
            var attachment = document.Content.Single().Attachment;
            Assert.Equal("application/pdf", attachment.ContentType);
            // The attachment is checked by the PDF signature in its first four bytes and by a
            // 20-byte hash, and the resource must pass its own validation.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(attachment.Data, 0, 4));
            Assert.Equal(20, attachment.Hash.Length);
        }

        [Fact]
        public void LongConditionNoteOrSummaryBecomesAPdf()
        {
            var condition = new Condition { Id = "n1", Subject = Patient, AssertedDate = "2024-03-01", Note = new string('x', 50).AsAnnotationList() };
            // The second argument is a length limit: a 50-character note with a limit of 20 turns
            // into a PDF even with no operation named.
            Assert.Equal(new[] { "Encounter", "DocumentReference" }, Consultation(condition).ApplyOperation(null, 20).ToResourceList().Select(r => r.GetType().Name));
            // With a limit of 30 the text summary is too long, so $astext falls back to a PDF as
            // well.
            Assert.Equal(new[] { "Encounter", "DocumentReference" }, Consultation(Clinical()).ApplyOperation("$astext", 30).ToResourceList().Select(r => r.GetType().Name));
            // A five-character note fits under 20 and stays a Condition, and with no operation
            // this bundle needs no Encounter.
            Assert.IsType<Condition>(Consultation(new Condition { Id = "n2", Note = "short".AsAnnotationList() }).ApplyOperation(null, 20).Entry.Single().Resource);
        }

        [Fact]
        public void OperationsAndBundlesThatCannotBeSummarisedAreRefused()
        {
            Assert.Contains("Invalid operation", Assert.Throws<ArgumentException>(() => Consultation(Clinical()).ApplyOperation("$other")).Message);
            // Skip(1) drops the Encounter, and an operation needs exactly one of it.
            Assert.Contains("exactly one Encounter", Assert.Throws<ArgumentException>(() => Consultation(Clinical().Skip(1).ToArray()).ApplyOperation("$astext")).Message);
            // Procedure and DocumentReference entries cannot be summarised, and the message names
            // the offending type.
            Assert.Contains("Procedure", Assert.Throws<ArgumentException>(() => Consultation(Encounter, new Procedure { Id = "p" }).ApplyOperation("$astext")).Message);
            Assert.Contains("DocumentReference", Assert.Throws<ArgumentException>(() => Consultation(Encounter, new DocumentReference { Id = "d" }).ApplyOperation("$astext")).Message);
            // Passing true lets a DocumentReference through the entry check, which then returns
            // the bundle's Encounter.
            Assert.IsType<Encounter>(Consultation(Encounter, new DocumentReference { Id = "d" }).ToResourceList().CheckEntriesAndGetEncounter(true));
            // An empty string parses to an empty bundle, and an operation on it gives no entries
            // instead of an error.
            Assert.Empty("".ToBundle().ApplyOperation("$astext").Entry);
        }

        [Fact]
        public void BundleGoesToJsonAndBackWithExtensionsAndChoiceValues()
        {
            // The comparator string is parsed to its enum here and must come back as LessOrEqual
            // after the round trip.
            var observation = new Observation { Id = "o1", Status = ObservationStatus.EnteredInError, Value = new Quantity { Value = 1.5m, Comparator = "<=".ToQuantityComparator() } };
            observation.TryAddExtension("http://x/note", "hello");
            observation.AddAssociatedEncounter("e1");
            var request = new MedicationRequest { Id = "m1", Intent = MedicationRequest.MedicationRequestIntent.InstanceOrder, Medication = FhirUtils3.CreateCodeableConcept("drug") };

            var json = Consultation(observation, request).ToJson();
            // Enum members are written as their FHIR codes with hyphens, and the choice element
            // Value is written as valueQuantity.
            Assert.Contains("\"status\":\"entered-in-error\"", json);
            Assert.Contains("\"intent\":\"instance-order\"", json);
            Assert.Contains("\"valueQuantity\":{\"value\":1.5,\"comparator\":\"<=\"}", json);

            var back = json.ToBundle().ToResourceList();
            var readObservation = (Observation)back[0];
            // Reading back restores the comparator enum and the string extension. It also restores
            // the associated encounter, whose reference is built from the bare id given to
            // AddAssociatedEncounter.
            Assert.Equal(Quantity.QuantityComparator.LessOrEqual, ((Quantity)readObservation.Value).Comparator);
            Assert.Equal("hello", readObservation.GetStringExtension("http://x/note"));
            Assert.Equal("Encounter/e1", ((ResourceReference)readObservation.GetExtension(Utils.AssociatedEncounterExtension).Value).Reference);
            // A medication given as a CodeableConcept with text only survives as that concept.
            Assert.Equal("drug", ((CodeableConcept)((MedicationRequest)back[1]).Medication).Text);
        }
    }

    public class BloodPressureLink3Tests
    {
        private static Observation.ComponentComponent Component(string system, string code, decimal value) =>
            new Observation.ComponentComponent { Code = FhirUtils3.CreateCodeableConcept(system, code, code), Value = new Quantity { Value = value } };

        [Fact]
        public void ComponentsGiveSystolicAndDiastolicValues()
        {
            var bloodPressure = new Observation();
            bloodPressure.AddComponent(Component("READ2", "2469.00", 120));
            bloodPressure.AddComponent(Component("SNOMED", "163031004", 80));
            // A null component is added on purpose, so both lookups must pass over it.
            bloodPressure.AddComponent(null);

            Assert.True(BloodPressureLink3.IsLinkedBloodPressure(bloodPressure));
            // The READ2 component is read as systolic and the SNOMED one as diastolic, so the
            // lookup matches across both schemes.
            Assert.Equal(120, BloodPressureLink3.ComponentValue(bloodPressure.Component, BloodPressureType.Systolic));
            Assert.Equal(80, BloodPressureLink3.ComponentValue(bloodPressure.Component, BloodPressureType.Diastolic));

            var other = new Observation { Component = new List<Observation.ComponentComponent> { Component("SNOMED", "163030004", 1) } };
            // A single component with another code is not a linked reading, nor is an observation
            // with no components, and a missing type gives null.
            Assert.False(BloodPressureLink3.IsLinkedBloodPressure(other));
            Assert.False(BloodPressureLink3.IsLinkedBloodPressure(new Observation()));
            Assert.Null(BloodPressureLink3.ComponentValue(other.Component, BloodPressureType.Systolic));
        }
    }
}
