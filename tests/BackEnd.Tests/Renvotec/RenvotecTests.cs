/*
 * Tests JsonConverter1's mapping of domain objects to FHIR JSON, the string ApplyOperation
 * extension that reduces a serialized consultation bundle to a text note or a PDF, and the blood
 * pressure link classes that pair separate readings. Each test builds model objects, serializes or
 * converts them, and checks the JSON through JObject paths or inspects the returned model. The
 * ApplyOperation tests build a Bundle, serialize it with FhirSerializer and call the extension on
 * the JSON string. The link tests feed entries one at a time and check when a linked set comes
 * back and what is left over as orphans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Fhir1;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Renvotec
{
    public class JsonConverter1Tests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test works with its own
        /// converter.
        /// </summary>
        private readonly JsonConverter1 _converter = new JsonConverter1();

        [Fact]
        public void MetadataIsAConformanceNamingTheClinicalSystem()
        {
            var json = JObject.Parse(_converter.FromMetadata(new ClinicalSystemMetadata { ClinicalSystemName = "Sys", ClinicalSystemVersion = "2.1" }));
            Assert.Equal("Conformance", (string)json["resourceType"]);
            Assert.Equal("Sys", (string)json["software"]["name"]);
            Assert.Equal("2.1", (string)json["software"]["version"]);
            // FromMetadata answers null with an empty string, whereas FromUser and FromLocation
            // below answer null with null.
            Assert.Equal(string.Empty, _converter.FromMetadata(null));
        }

        [Fact]
        public void ActiveSessionListsUserPatientAndOrganisationThatAreSet()
        {
            var session = new ClinicalSystemSession { CurrentUser = new User { Id = "u1" }, CurrentPatientId = "p1" };
            // ThisOrganisation is written to without being assigned, so the session must already
            // hold an organisation; its Identifier becomes the Organization reference.
            session.ThisOrganisation.Identifier = "A123";
            var json = JObject.Parse(_converter.FromSession(session));
            Assert.Equal("Other", (string)json["resourceType"]);
            Assert.Equal("ACTIVESESSION", (string)json["code"]["coding"][0]["code"]);
            // The order is fixed as practitioner, patient, organisation, and each reference is the
            // resource type plus the id held on the session.
            Assert.Equal(new[] { "Practitioner/u1", "Patient/p1", "Organization/A123" }, json["extension"].Select(e => (string)e["valueResource"]["reference"]));
            // Index 1 is the patient extension because of the order checked above.
            Assert.EndsWith("#activePatient", (string)json["extension"][1]["url"]);

            session.CurrentPatientId = null;
            // Clearing the patient removes that extension entirely rather than emitting it with an
            // empty reference, leaving the practitioner and organisation.
            Assert.Equal(2, JObject.Parse(_converter.FromSession(session))["extension"].Count());
        }

        [Fact]
        public void OrganisationCarriesNationalCodeAddressAndTelecom()
        {
            var organisation = new Organisation { Identifier = "A123", NationalCode = "A123", Name = "Surgery", Street = "1 High St", Town = "Leeds", PostCode = "LS1 1AA", Telephone = "0113" };
            var json = JObject.Parse(_converter.FromOrganisation(organisation));
            Assert.Equal("A123", (string)json["id"]);
            Assert.Equal("A123", (string)json["identifier"][0]["value"]);
            Assert.Equal("Surgery", (string)json["name"]);
            // The address text joins Street, Town and PostCode with ", ", giving "1 High St,
            // Leeds, LS1 1AA".
            Assert.Equal("1 High St, Leeds, LS1 1AA", (string)json["address"][0]["text"]);
            Assert.Equal("work", (string)json["address"][0]["use"]);
            Assert.Equal("phone", (string)json["telecom"][0]["system"]);
        }

        [Fact]
        public void PractitionerCarriesRolesAndIdentifiers()
        {
            var user = new User { Id = "G1", Title = "Dr", Forenames = "Ann", Surname = "Lee", Role = PractitionerRole.Doctor, Organisation = new Organisation { NationalCode = "A123" } };
            // Added identifiers follow the one built from Id, and their first argument becomes the
            // label checked below.
            user.AddIdentifier("GMC", "1234567");
            user.SetRole("ROL001", "Senior Partner");
            var json = JObject.Parse(_converter.FromUser(user));
            Assert.Equal("Practitioner", (string)json["resourceType"]);
            Assert.Equal("Dr Ann Lee", (string)json["name"]["text"]);
            Assert.Equal(new[] { "G1", "1234567" }, json["identifier"].Select(i => (string)i["value"]));
            Assert.Equal("GMC", (string)json["identifier"][1]["label"]);
            // The role coding holds the lower-cased enum code first and the SetRole code second;
            // the SetRole text becomes the role text.
            Assert.Equal(new[] { "doctor", "ROL001" }, json["role"][0]["coding"].Select(c => (string)c["code"]));
            Assert.Equal("Senior Partner", (string)json["role"][0]["text"]);
            // The organisation reference is built from the NationalCode of the user's
            // organisation.
            Assert.Equal("Organization/A123", (string)json["organization"]["reference"]);

            var noRole = JObject.Parse(_converter.FromUser(new User { Id = "X" }));
            // A user with neither Role nor SetRole gets no role element at all.
            Assert.Null(noRole["role"]);
            Assert.Null(_converter.FromUser(null));
        }

        [Fact]
        public void LocationCarriesCodeAndAddress()
        {
            var json = JObject.Parse(_converter.FromLocation(new OrgLocation { Id = "L1", Code = "Y01", Name = "Branch", Lines = new[] { "2 Low St" }, Town = "York", Email = "b@x" }));
            Assert.Equal("Location", (string)json["resourceType"]);
            Assert.Equal("Y01", (string)json["identifier"]["value"]);
            // Location address text joins Lines and Town with ", ", and identifier is a single
            // object here rather than an array as it is for Organization.
            Assert.Equal("2 Low St, York", (string)json["address"]["text"]);
            Assert.Equal("email", (string)json["telecom"][0]["system"]);
            Assert.Null(_converter.FromLocation(null));
        }
    }

    public class Fhir1PrecisTests
    {
        /// <summary>
        /// Each access builds a new reference, so no two resources share one instance.
        /// </summary>
        private static ResourceReference Patient => new ResourceReference { Reference = "Patient/9" };

        private static Bundle Consultation(params Resource[] resources)
        {
            var bundle = new Bundle("Consultation", DateTimeOffset.Now);
            // Entries are added in argument order, which the tests rely on when they skip the
            // first resource.
            foreach (var resource in resources) bundle.Entries.Add(FhirUtils.CreateResourceEntry(resource));
            return bundle;
        }

        /// <summary>
        /// Each access returns a new Encounter, so Json(Encounter, Encounter) holds two separate
        /// encounters.
        /// </summary>
        private static Encounter Encounter => new Encounter { Id = "e1", Subject = Patient, Period = new Period { Start = "2024-03-01" } };

        /// <summary>
        /// Four resources with the encounter first; the pass-through test at the end counts these
        /// four.
        /// </summary>
        private static Resource[] Clinical => new Resource[]
        {
            Encounter,
            new Condition { Id = "c1", Subject = Patient, DateAsserted = "2024-03-01", Code = FhirUtils.CreateCodeableConcept("READ2", "H33..", "Asthma"), Notes = "wheezy" },
            new Observation { Id = "o1", Subject = Patient, Name = FhirUtils.CreateCodeableConcept("READ2", "22A..", "Weight"), Value = new Quantity { Value = 70, Units = "kg" }, Issued = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero) },
            new Immunization { Id = "i1", Date = "2023-10-01", VaccineType = FhirUtils.CreateCodeableConcept("Influenza vaccine") }
        };

        /// <summary>
        /// ApplyOperation is an extension on the JSON string, so each bundle is serialized before
        /// the operation is applied.
        /// </summary>
        private static string Json(params Resource[] resources) => FhirSerializer.SerializeBundleToJson(Consultation(resources));

        [Fact]
        public void AsTextGivesOneCommentNoteConditionHoldingTheSummary()
        {
            // This observation has no Issued time and a zero value; only ", Pulse rate. " is
            // asserted, so the test fixes the name after a comma and not how the date or value are
            // written.
            var pulse = new Observation { Id = "o2", Subject = Patient, Name = FhirUtils.CreateCodeableConcept("Pulse rate"), Value = new Quantity { Value = 0, Units = "bpm" } };
            // The operation name is given upper-case here and lower-case elsewhere, and both forms
            // are accepted.
            var bundle = Json(Clinical.Append(pulse).ToArray()).ApplyOperation("$ASTEXT");
            // Single() shows that the encounter and every clinical item are folded into one
            // Condition.
            var condition = (Condition)((ResourceEntry)bundle.Entries.Single()).Resource;
            Assert.Equal("Comment note", condition.Code.Text);
            Assert.Equal("Patient/9", condition.Subject.Reference);
            Assert.Equal("2024-03-01", condition.DateAsserted);
            Assert.Contains("Conditions/Problems: ", condition.Notes);
            // Each item is written as its term, a comma and its detail, closed by ". ", for
            // example "Asthma, wheezy. " and "Weight, 70 kg. ".
            Assert.Contains("Asthma, wheezy. ", condition.Notes);
            Assert.Contains("Weight, 70 kg. ", condition.Notes);
            Assert.Contains(", Pulse rate. ", condition.Notes);
            // The immunization date is written day/month/year ahead of the vaccine name.
            Assert.Contains("01/10/2023, Influenza vaccine. ", condition.Notes);
        }

        [Fact]
        public void AsPdfGivesEncounterDocumentAndPdfBinary()
        {
            var resources = Json(Clinical).ApplyOperation("$aspdf").Entries.Cast<ResourceEntry>().Select(e => e.Resource).ToArray();
            // The output order is fixed: encounter, then the document, then the binary it points
            // at.
            Assert.Equal(new[] { "Encounter", "DocumentReference", "Binary" }, resources.Select(r => r.GetType().Name));
            var document = (DocumentReference)resources[1];
            var binary = (Binary)resources[2];
            // The document's Location is "Binary/" plus the binary's id, which ties the two
            // together inside the bundle.
            Assert.Equal("Binary/" + binary.Id, document.Location.OriginalString);
            Assert.Equal("application/pdf", document.MimeType);
            // The first four bytes of the binary content are the PDF header.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(binary.Content, 0, 4));
        }

        [Fact]
        public void ConditionNoteOverTheTextLimitBecomesAPdf()
        {
            var condition = new Condition { Id = "n1", Subject = Patient, DateAsserted = "2024-03-01", Code = FhirUtils.CreateCodeableConcept("note"), Notes = new string('x', 50) };
            // The second argument is a text limit; the 50-character note exceeds 20, so even
            // without an operation the note becomes a PDF, and an Encounter is added although the
            // input had none.
            var types = Json(condition).ApplyOperation(null, 20).Entries.Cast<ResourceEntry>().Select(e => e.Resource.GetType().Name);
            Assert.Equal(new[] { "Encounter", "DocumentReference", "Binary" }, types);

            var shortNote = Json(new Condition { Id = "n2", Subject = Patient, Notes = "short" }).ApplyOperation(null, 20);
            // "short" is 5 characters, under the limit of 20, so the condition comes back
            // unchanged as the only entry.
            Assert.Equal("short", ((Condition)((ResourceEntry)shortNote.Entries.Single()).Resource).Notes);
        }

        [Fact]
        public void SummaryOverTheTextLimitBecomesAPdf()
        {
            // With a limit of 30 the summary of the clinical items is too long to stay text, so
            // the $astext result is turned into a PDF.
            var types = Json(Clinical).ApplyOperation("$astext", 30).Entries.Cast<ResourceEntry>().Select(e => e.Resource.GetType().Name);
            Assert.Equal(new[] { "Encounter", "DocumentReference", "Binary" }, types);
        }

        [Fact]
        public void BundlesAndOperationsThatCannotBeSummarisedAreRefused()
        {
            Assert.Contains("Invalid operation", Assert.Throws<ArgumentException>(() => Json(Clinical).ApplyOperation("$other")).Message);
            // Skip(1) removes the encounter, so zero encounters are refused just like the two
            // encounters on the next line.
            Assert.Contains("exactly one Encounter", Assert.Throws<ArgumentException>(() => Json(Clinical.Skip(1).ToArray()).ApplyOperation("$astext")).Message);
            Assert.Contains("exactly one Encounter", Assert.Throws<ArgumentException>(() => Json(Encounter, Encounter).ApplyOperation("$astext")).Message);
            // Resource types that cannot be summarised are refused with their type named in the
            // message.
            Assert.Contains("Procedure", Assert.Throws<ArgumentException>(() => Json(Encounter, new Procedure { Id = "x" }).ApplyOperation("$astext")).Message);
            Assert.Contains("Binary", Assert.Throws<ArgumentException>(() => Json(Encounter, new Binary { Id = "b" }).ApplyOperation("$astext")).Message);
            // An empty input string gives an empty bundle instead of an exception.
            Assert.Empty("".ApplyOperation("$astext").Entries);
            // With no operation and no limit the four resources pass through untouched.
            Assert.Equal(4, Json(Clinical).ApplyOperation(null).Entries.Count);
        }
    }

    public class BloodPressureLinkTests
    {
        /// <summary>
        /// The code is used as both code and display; a group, when given, is attached as an
        /// extension that the group linker matches on.
        /// </summary>
        private static ResourceEntry Reading(string id, string code, decimal value, string group = null)
        {
            var observation = new Observation { Id = id, Name = FhirUtils.CreateCodeableConcept("READ2", code, code), Value = new Quantity { Value = value, Units = "mm Hg" } };
            if (group != null) observation.AddExtension(new KeyValuePair<string, string>("http://fhir.mireto.com/observationGroup", group));
            return FhirUtils.CreateResourceEntry(observation);
        }

        /// <summary>
        /// A parent with two Related targets, in the order the caller passes them.
        /// </summary>
        private static ResourceEntry Parent(string systolicId, string diastolicId) => FhirUtils.CreateResourceEntry(new Observation
        {
            Id = "p",
            Name = FhirUtils.CreateCodeableConcept("READ2", "246..", "BP"),
            Related = new[] { systolicId, diastolicId }.Select(id => new Observation.ObservationRelatedComponent { Target = new ResourceReference { Reference = "Observation/" + id } }).ToList()
        });

        [Fact]
        public void ByParentPairsSystolicAndDiastolicThroughTheirParent()
        {
            var link = new BloodPressureLinkByParent();
            // Readings are held back and null is returned until the matching partner arrives.
            Assert.Null(link.TryToLinkWith(Reading("s1", "2469.", 120)));
            Assert.Null(link.TryToLinkWith(Reading("d1", "246A.", 80)));
            Assert.Null(link.TryToLinkWith(Reading("d2", "246A.", 85)));
            var pair = link.TryToLinkWith(Parent("d1", "s1"));

            // The parent listed d1 first, yet the pair comes back s1 then d1, and the parent
            // itself is not part of the result.
            Assert.Equal(new[] { "s1", "d1" }, pair.Select(e => e.Resource.Id));
            // A parent is dropped once it has been used to form a pair.
            Assert.Equal(0, link.ParentCount());
            // d2 was never named by any parent, so it remains as an orphan.
            Assert.Equal(new[] { "d2" }, link.GetOrphans().Select(e => e.Resource.Id));
        }

        [Fact]
        public void ByGroupPairsReadingsThroughTheGroupExtension()
        {
            var link = new BloodPressureLinkByGroup();
            Assert.Null(link.TryToLinkWith(Reading("d1", "246A.", 80, "g1")));
            Assert.Null(link.TryToLinkWith(Reading("s2", "2469.", 130, "g2")));
            var set = link.TryToLinkWith(Reading("s1", "2469.", 120, "g1"));

            // Once both readings of group g1 are present, a parent with id "bp-" plus the first
            // reading's id is built and returned ahead of the two readings.
            Assert.Equal(new[] { "bp-s1", "s1", "d1" }, set.Select(e => e.Resource.Id));
            var parent = (Observation)set[0].Resource;
            // The built parent's Related targets follow the same order as the readings in the set.
            Assert.Equal(new[] { "Observation/s1", "Observation/d1" }, parent.Related.Select(r => r.Target.Reference));
            Assert.Equal(new[] { "s2" }, link.GetOrphans().Select(e => e.Resource.Id));
        }

        [Fact]
        public void OnlyBloodPressureCodesAndLinkedParentsCount()
        {
            Assert.True(BloodPressureLink.IsBloodPressure(Reading("s", "2469.", 1)));
            Assert.True(BloodPressureLink.IsBloodPressure(Parent("a", "b")));
            // A bare parent code without Related entries does not count as blood pressure.
            Assert.False(BloodPressureLink.IsBloodPressure(Reading("p", "246..", 1)));
            Assert.False(BloodPressureLink.IsBloodPressure(Reading("w", "22A..", 1)));

            var loincFirst = FhirUtils.CreateResourceEntry(new Observation { Id = "l", Name = FhirUtils.CreateCodeableConcept("http://loinc.org", "8480-6", "Systolic", UriKind.Absolute) });
            ((Observation)loincFirst.Resource).Name.AddCoding("READ2", "2469.", "Systolic");
            // The blood pressure code is found even when it is not the first coding.
            Assert.True(BloodPressureLink.IsBloodPressure(loincFirst));
        }

        [Fact]
        public void CodeableConceptTakesTheAlternativeCodeOrDisplayTermWithoutAPrimaryCode()
        {
            var alternative = FhirUtils.CreateCodeableConcept("READ2", null, "BP", "SNOMED", "163020007");
            // With no primary code the alternative scheme's code is used, and the display becomes
            // the text.
            Assert.Equal(new[] { "163020007" }, alternative.Coding.Select(c => c.Code));
            Assert.Equal("BP", alternative.Text);
            // With no code and no display, the sixth argument supplies the text.
            Assert.Equal("Blood pressure", FhirUtils.CreateCodeableConcept("READ2", null, null, null, null, "Blood pressure").Text);
        }
    }
}
