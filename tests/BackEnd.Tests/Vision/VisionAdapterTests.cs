/*
 * Runs ClinicalSystem over VisionAdapter against a local VisionApiServer that is started once for
 * the test class and loaded from a JSON data file. Most theories run twice, once with the default
 * DSTU1 output and once with ";fhir=stu3" appended to the connection settings. Reads go through
 * Get with FHIR query paths, and the resources are taken from bundle entries. Writes go through
 * Post; because the server and its data are shared by every test in the class, the write tests
 * compare patient 1002's record or attachments before and after each post instead of relying on
 * absolute counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ClinicalSystemWrapper;
using Common;
using Newtonsoft.Json.Linq;
using VisionApi;
using VisionRestApiAdapter;
using Xunit;

namespace BackEnd.Tests.Vision
{
    /// <summary>
    /// xUnit creates this fixture once for the test class, shares it with every test and disposes
    /// of it afterwards, which stops the server.
    /// </summary>
    public sealed class VisionApiFixture : IDisposable
    {
        public VisionApiFixture()
        {
            // Binding to port 0 lets the operating system choose a free port, which is read back
            // and released so the server can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The data file is read from the test output directory.
            Server = new VisionApiServer(port, Path.Combine(AppContext.BaseDirectory, "vision-data.json"));
            Server.Start();
        }

        public VisionApiServer Server { get; }

        public void Dispose() => Server.Dispose();
    }

    public class VisionAdapterTests : IClassFixture<VisionApiFixture>
    {
        /// <summary>
        /// Appended to the connection settings, this switches the adapter to STU3 output.
        /// </summary>
        private const string Stu3 = ";fhir=stu3";
        /// <summary>
        /// A single empty header collection is shared by every call.
        /// </summary>
        private static readonly NameValueCollection NoHeaders = new NameValueCollection();
        private readonly VisionApiServer _server;

        public VisionAdapterTests(VisionApiFixture fixture) => _server = fixture.Server;

        /// <summary>
        /// Extra settings are appended last, and the organisation code can be overridden to reach a
        /// practice the server does not know.
        /// </summary>
        private ClinicalSystem Connect(string settings = "", string orgCode = "A12345") =>
            new ClinicalSystem(new VisionAdapter($"BaseUrl={_server.Address};OrgCode={orgCode};User=api-user;Secret=api-secret;ProductKey=PK1;ApiKey=test-api-key{settings}"));

        /// <summary>
        /// DSTU1 entries hold the resource under "content" and STU3 entries under "resource"; a
        /// bundle without entries gives an empty array.
        /// </summary>
        private static JObject[] Resources(string bundle) =>
            JObject.Parse(bundle)["entry"]?.Select(e => (JObject)(e["content"] ?? e["resource"])).ToArray() ?? new JObject[0];

        private static string[] Types(string bundle) => Resources(bundle).Select(r => (string)r["resourceType"]).ToArray();

        /// <summary>
        /// Requesting the patient with _include=* returns the whole record as one bundle.
        /// </summary>
        private JObject[] Record(ClinicalSystem system, string patientId) => Resources(system.Get($"Patient/{patientId}?_include=*", NoHeaders));

        private JObject[] Added(ClinicalSystem system, string uri, string bundle)
        {
            // Only ids are compared, so an item that keeps its id across posts is not reported as
            // new.
            var before = Record(system, "1002").Select(r => (string)r["id"]).ToArray();
            // Post returns null on success.
            Assert.Null(system.Post(uri, bundle, NoHeaders));
            // Added items are returned in the order the record lists them.
            return Record(system, "1002").Where(r => !before.Contains((string)r["id"])).ToArray();
        }

        [Theory]
        [InlineData("", "Conformance")]
        [InlineData(Stu3, "CapabilityStatement")]
        public void MetadataNamesTheVisionRestApi(string fhir, string resourceType)
        {
            var json = JObject.Parse(Connect(fhir).Get("Metadata", NoHeaders));
            // The conformance resource type differs by FHIR version.
            Assert.Equal(resourceType, (string)json["resourceType"]);
            Assert.Equal("Vision Rest API", (string)json["software"]["name"]);
        }

        [Theory]
        [InlineData("", "Other", "valueResource")]
        [InlineData(Stu3, "Basic", "valueReference")]
        public void ActiveSessionNamesThePractice(string fhir, string resourceType, string value)
        {
            var json = JObject.Parse(Connect(fhir).Get("Other?code.coding.code=ACTIVESESSION", NoHeaders));
            Assert.Equal(resourceType, (string)json["resourceType"]);
            // Only the organisation extension is present, and the property that holds the
            // reference is named differently in each version.
            Assert.Equal("Organization/A12345", (string)json["extension"].Single()[value]["reference"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void OrganisationIsTheConnectedPracticeOnly(string fhir)
        {
            var system = Connect(fhir);
            var json = JObject.Parse(system.Get("Organization/A12345", NoHeaders));
            Assert.Equal("Organization", (string)json["resourceType"]);
            Assert.Equal("A12345", (string)json["identifier"][0]["value"]);
            // Any organisation other than the connected practice is refused.
            Assert.Contains("does not match the current organisation", Assert.Throws<ArgumentException>(() => system.Get("Organization/B67890", NoHeaders)).Message);
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void PatientFoundByNhsNumber(string fhir)
        {
            // The identifier search uses the "system|value" form.
            var patient = Resources(Connect(fhir).Get("Patient?identifier=NHS|9434765919", NoHeaders)).Single();
            Assert.Equal("1001", (string)patient["id"]);
            Assert.Equal("9434765919", (string)patient["identifier"][0]["value"]);
            Assert.Equal("Organization/A12345", (string)patient["managingOrganization"]["reference"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void NameSearchIsFilteredToThePractice(string fhir)
        {
            var system = Connect(fhir);
            Assert.Equal(new[] { "1001" }, Resources(system.Get("Patient?family=smith", NoHeaders)).Select(p => (string)p["id"]));
            // Lower-case fragments of family and given names are expected to find a single
            // patient.
            Assert.Equal(new[] { "1002" }, Resources(system.Get("Patient?family=jon&given=ma", NoHeaders)).Select(p => (string)p["id"]));
            // A search with no match gives a bundle without entries, which Resources turns into an
            // empty array.
            Assert.Empty(Resources(system.Get("Patient?family=nobody", NoHeaders)));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void BirthDateSearchMatchesWithinAMonth(string fhir)
        {
            Assert.Equal(new[] { "1001" }, Resources(Connect(fhir).Get("Patient?birthdate=1970-05-20", NoHeaders)).Select(p => (string)p["id"]));
        }

        [Theory]
        [InlineData("", "careProvider")]
        [InlineData(Stu3, "generalPractitioner")]
        public void DemographicsIncludeTheGpAsAPractitioner(string fhir, string gpElement)
        {
            var resources = Resources(Connect(fhir).Get("Patient/1001", NoHeaders));
            // A patient read returns the patient, its organisation and the GP as a practitioner,
            // in that order.
            Assert.Equal(new[] { "Patient", "Organization", "Practitioner" }, resources.Select(r => (string)r["resourceType"]));
            // The GP reference sits under a different element name in each version, as given by
            // the theory data.
            Assert.Equal("Practitioner/11", (string)resources[0][gpElement][0]["reference"]);
            Assert.Equal(new[] { "0113 496 0000", "07700 900123", "john.smith@example.com" }, resources[0]["telecom"].Select(t => (string)t["value"]));
            Assert.Equal("11", (string)resources[2]["id"]);
        }

        [Theory]
        [InlineData("", new[] { "Encounter", "Condition", "Observation", "AllergyIntolerance", "Immunization", "MedicationPrescription", "Medication" })]
        [InlineData(Stu3, new[] { "Encounter", "Condition", "Observation", "AllergyIntolerance", "Immunization", "MedicationRequest" })]
        public void RecordHoldsEveryItemKindAndItsPractitioners(string fhir, string[] clinicalTypes)
        {
            var record = Record(Connect(fhir), "1001");
            var types = record.Select(r => (string)r["resourceType"]).ToArray();
            // Skip(2) passes over the patient and organisation at the head of the record;
            // practitioners are filtered out, and Distinct keeps the order in which each type
            // first appears.
            Assert.Equal(clinicalTypes, types.Skip(2).Where(t => t != "Practitioner").Distinct());
            // Exactly two practitioners are included, in this order.
            Assert.Equal(new[] { "11", "12" }, record.Where(r => (string)r["resourceType"] == "Practitioner").Select(r => (string)r["id"]));
            var ids = record.Select(r => (string)r["id"]).ToArray();
            // Item 203 is left out of this shared list because DSTU1 splits it into 203.1 and
            // 203.2, while STU3 keeps it as 203.
            Assert.All(new[] { "201", "202", "204", "205", "206", "207", "208", "209", "210", "211", "212", "213", "214" }, id => Assert.Contains(id, ids));
        }

        [Fact]
        public void RecordTurnsVisionItemsIntoDstu1Resources()
        {
            var record = Record(Connect(), "1001").ToDictionary(r => (string)r["id"]);
            Assert.Equal("Wheeze on exertion", (string)record["201"]["notes"]);
            Assert.Equal("Hospital letter filed", (string)record["215"]["comments"]);
            Assert.Equal(5.2m, (decimal)record["202"]["valueQuantity"]["value"]);
            Assert.Equal("H", (string)record["202"]["interpretation"]["coding"][0]["code"]);
            // In DSTU1 the blood pressure item becomes two observations plus a built parent,
            // "bp-203.1", whose Related targets are the two halves.
            Assert.Equal(new[] { "Observation/203.1", "Observation/203.2" }, record["bp-203.1"]["related"].Select(r => (string)r["target"]["reference"]));
            Assert.Equal(128m, (decimal)record["203.1"]["valueQuantity"]["value"]);
            Assert.Equal("Phenoxymethylpenicillin 250mg tablets", (string)record["204"]["substance"]["display"]);
            Assert.Equal("high", (string)record["204"]["criticality"]);
            Assert.Equal("Peanut allergy", (string)record["205"]["substance"]["display"]);
            // The prescription type is carried in an extension whose url ends with
            // "prescriptionType".
            Assert.Equal("RepeatMaster", (string)record["211"]["extension"].First(e => ((string)e["url"]).EndsWith("prescriptionType"))["valueString"]);
            Assert.Equal("RepeatIssue", (string)record["212"]["extension"].First(e => ((string)e["url"]).EndsWith("prescriptionType"))["valueString"]);
            // The medication reference is "Medication/med." followed by the prescription item id.
            Assert.Equal("Medication/med.213", (string)record["213"]["medication"]["reference"]);
            Assert.Equal("Encounter/101", (string)record["213"]["encounter"]["reference"]);
        }

        [Fact]
        public void RecordTurnsVisionItemsIntoStu3Resources()
        {
            var record = Record(Connect(Stu3), "1001").ToDictionary(r => (string)r["id"]);
            // In STU3 the same blood pressure item is one observation whose two components hold
            // the readings in order.
            Assert.Equal(new[] { 128m, 82m }, record["203"]["component"].Select(c => (decimal)c["valueQuantity"]["value"]));
            Assert.Equal("Rash", (string)record["204"]["reaction"][0]["manifestation"][0]["text"]);
            Assert.Equal("Hospital letter filed", (string)record["215"]["comment"]);
            Assert.Equal("medication", (string)record["204"]["category"][0]);
            Assert.Equal("plan", (string)record["211"]["intent"]);
            // Each prescription type maps to its own STU3 intent, as checked across these three
            // lines.
            Assert.Equal("instance-order", (string)record["212"]["intent"]);
            Assert.Equal("order", (string)record["213"]["intent"]);
            Assert.Equal("Amoxicillin 500mg capsules", (string)record["213"]["contained"][0]["code"]["text"]);
            // Item 402 of patient 1002 is not present in the STU3 record.
            Assert.DoesNotContain("402", Record(Connect(Stu3), "1002").Select(r => (string)r["id"]));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void UnknownPatientGivesAnEmptyAnswer(string fhir)
        {
            var system = Connect(fhir);
            // An unknown patient gives an empty string rather than an error, with or without
            // _include.
            Assert.Equal(string.Empty, system.Get("Patient/9999", NoHeaders));
            Assert.Equal(string.Empty, system.Get("Patient/9999?_include=*", NoHeaders));
        }

        /// <summary>
        /// DSTU1 consultation in "content" entries, with the blood pressure as two readings plus a
        /// parent that links them, and the medication as a separate resource referenced by id.
        /// </summary>
        private const string Dstu1Consultation = @"{""resourceType"":""Bundle"",""title"":""Consultation"",""entry"":[
 {""id"":""e1"",""content"":{""resourceType"":""Encounter"",""id"":""e1"",""status"":""in-progress"",""class"":""outpatient"",""subject"":{""reference"":""Patient/1002""},""period"":{""start"":""2026-12-01""}}},
 {""id"":""c1"",""content"":{""resourceType"":""Condition"",""id"":""c1"",""dateAsserted"":""2026-12-01"",""code"":{""coding"":[{""code"":""HT1"",""display"":""Hypertension""},{""system"":""http://snomed.info/sct"",""code"":""38341003"",""display"":""Hypertension""}]},""notes"":""New diagnosis""}},
 {""id"":""o1"",""content"":{""resourceType"":""Observation"",""id"":""o1"",""status"":""final"",""reliability"":""ok"",""issued"":""2026-12-01T10:00:00Z"",""name"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""27113001"",""display"":""Body weight""}]},""valueQuantity"":{""value"":70,""units"":""kg""}}},
 {""id"":""s1"",""content"":{""resourceType"":""Observation"",""id"":""s1"",""issued"":""2026-12-01T10:00:00Z"",""name"":{""coding"":[{""system"":""READ2"",""code"":""2469.""}]},""valueQuantity"":{""value"":150}}},
 {""id"":""d1"",""content"":{""resourceType"":""Observation"",""id"":""d1"",""issued"":""2026-12-01T10:00:00Z"",""name"":{""coding"":[{""system"":""READ2"",""code"":""246A.""}]},""valueQuantity"":{""value"":95}}},
 {""id"":""bp"",""content"":{""resourceType"":""Observation"",""id"":""bp"",""name"":{""coding"":[{""system"":""READ2"",""code"":""246..""}]},""related"":[{""target"":{""reference"":""Observation/s1""}},{""target"":{""reference"":""Observation/d1""}}]}},
 {""id"":""a1"",""content"":{""resourceType"":""AllergyIntolerance"",""id"":""a1"",""recordedDate"":""2026-12-01"",""status"":""confirmed"",""extension"":[{""url"":""http://fhir.mireto.com/drugList"",""valueCodeableConcept"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""39732311000001104"",""display"":""Penicillin""}]}}]}},
 {""id"":""i1"",""content"":{""resourceType"":""Immunization"",""id"":""i1"",""date"":""2026-12-01"",""vaccineType"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""86198006"",""display"":""Influenza vaccination""}]}}},
 {""id"":""m1"",""content"":{""resourceType"":""MedicationPrescription"",""id"":""m1"",""dateWritten"":""2026-12-01"",""medication"":{""reference"":""Medication/med1"",""display"":""Amlodipine 5mg tablets""},""dosageInstruction"":[{""text"":""One daily""}],""dispense"":{""quantity"":{""value"":28,""units"":""tablet""}}}},
 {""id"":""med1"",""content"":{""resourceType"":""Medication"",""id"":""med1"",""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""318420003"",""display"":""Amlodipine 5mg tablets""}]}}}]}";

        /// <summary>
        /// STU3 transaction in "resource" entries, with the blood pressure as one observation with
        /// two components and the medication contained and referenced as "#med".
        /// </summary>
        private const string Stu3Consultation = @"{""resourceType"":""Bundle"",""type"":""transaction"",""entry"":[
 {""resource"":{""resourceType"":""Encounter"",""id"":""e1"",""status"":""in-progress"",""subject"":{""reference"":""Patient/1002""},""period"":{""start"":""2026-12-01""}}},
 {""resource"":{""resourceType"":""Condition"",""id"":""c1"",""assertedDate"":""2026-12-01"",""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""38341003"",""display"":""Hypertension""}]},""note"":[{""text"":""New diagnosis""}]}},
 {""resource"":{""resourceType"":""Observation"",""id"":""o1"",""issued"":""2026-12-01T10:00:00Z"",""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""27113001"",""display"":""Body weight""}]},""valueQuantity"":{""value"":70,""unit"":""kg""}}},
 {""resource"":{""resourceType"":""Observation"",""id"":""bp"",""issued"":""2026-12-01T10:00:00Z"",""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""163020007""}]},""component"":[{""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""163030003""}]},""valueQuantity"":{""value"":150}},{""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""163031004""}]},""valueQuantity"":{""value"":95}}]}},
 {""resource"":{""resourceType"":""AllergyIntolerance"",""id"":""a1"",""assertedDate"":""2026-12-01"",""verificationStatus"":""confirmed"",""criticality"":""unable-to-assess"",""reaction"":[{""substance"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""39732311000001104"",""display"":""Penicillin""}]},""manifestation"":[{""text"":""Rash""}]}]}},
 {""resource"":{""resourceType"":""Immunization"",""id"":""i1"",""date"":""2026-12-01"",""vaccineCode"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""86198006"",""display"":""Influenza vaccination""}]}}},
 {""resource"":{""resourceType"":""MedicationRequest"",""id"":""m1"",""intent"":""order"",""authoredOn"":""2026-12-01"",""medicationReference"":{""reference"":""#med""},""contained"":[{""resourceType"":""Medication"",""id"":""med"",""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""318420003"",""display"":""Amlodipine 5mg tablets""}]}}],""dosageInstruction"":[{""text"":""One daily""}],""dispenseRequest"":{""quantity"":{""value"":28,""unit"":""tablet""}}}}]}";

        [Theory]
        [InlineData("", Dstu1Consultation)]
        [InlineData(Stu3, Stu3Consultation)]
        public void PostedConsultationIsReadBackInTheRecord(string fhir, string bundle)
        {
            var added = Added(Connect(fhir), "Patient/1002", bundle);
            var text = string.Join("\n", added.Select(r => r.ToString()));
            Assert.Equal("Encounter", (string)added[0]["resourceType"]);
            // Both versions must write the same content, so the same strings, the two blood
            // pressure values among them, are looked for in the added resources.
            Assert.All(new[] { "38341003", "New diagnosis", "27113001", "86198006", "163020007", "150", "95", "Amlodipine 5mg tablets", "One daily", "Penicillin" }, expected => Assert.Contains(expected, text));
            // An empty bundle writes nothing, so no new ids appear in the record.
            Assert.Empty(Added(Connect(fhir), "Patient/1002", @"{""resourceType"":""Bundle"",""entry"":[]}"));
        }

        [Theory]
        [InlineData("", @"{""resourceType"":""Bundle"",""entry"":[{""id"":""c"",""content"":{""resourceType"":""Condition"",""id"":""c"",""dateAsserted"":""2026-12-02"",""code"":{""text"":""Feeling better""},""notes"":""Single condition""}}]}")]
        [InlineData(Stu3, @"{""resourceType"":""Bundle"",""entry"":[{""resource"":{""resourceType"":""Condition"",""id"":""c"",""assertedDate"":""2026-12-02"",""code"":{""text"":""Feeling better""},""note"":[{""text"":""Single condition""}]}}]}")]
        public void PostedSingleConditionBecomesACommentNote(string fhir, string bundle)
        {
            // A bundle holding one condition alone is written as a comment note; the non-encounter
            // item is the note.
            var note = Added(Connect(fhir), "Patient/1002", bundle).Single(r => (string)r["resourceType"] != "Encounter").ToString();
            Assert.Contains("37331000000100", note);
            // The note text is the condition's notes followed by ", " and the code text.
            Assert.Contains("Single condition, Feeling better", note);
        }

        [Theory]
        [InlineData("", Dstu1Consultation)]
        [InlineData(Stu3, Stu3Consultation)]
        public void AsTextPostsTheSummaryAsOneCommentNote(string fhir, string bundle)
        {
            // The "$astext" suffix on the posted path makes the adapter write the summary instead
            // of the separate items.
            var added = Added(Connect(fhir), "Patient/1002/$astext", bundle);
            Assert.Equal("Encounter", (string)added[0]["resourceType"]);
            var note = added.Single(r => (string)r["resourceType"] != "Encounter").ToString();
            Assert.Contains("Hypertension, New diagnosis", note);
            Assert.Contains("Amlodipine 5mg tablets, One daily", note);
        }

        [Theory]
        [InlineData("", Dstu1Consultation)]
        [InlineData(Stu3, Stu3Consultation)]
        public void AsPdfPostsAPdfAttachment(string fhir, string bundle)
        {
            // The attachment count is taken first because earlier tests may already have added
            // attachments for this patient.
            var before = _server.Attachments("A12345", "1002").Count;
            Connect(fhir).Post("Patient/1002/$aspdf", bundle, NoHeaders);
            // Skip(before) followed by Single requires exactly one new attachment.
            var attachment = _server.Attachments("A12345", "1002").Skip(before).Single();
            // binary_data is Base64, and "JVBER" is the Base64 form of the PDF header.
            Assert.StartsWith("JVBER", (string)attachment["data"]["binary_data"]);
            Assert.EndsWith(".pdf", (string)attachment["filename"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void CodingSchemeSettingChoosesTheCodeWritten(string fhir)
        {
            var bundle = fhir == "" ? Dstu1Consultation : Stu3Consultation;
            // Each tuple gives an extra setting, the code that must be written and the code that
            // must not; with no setting one code is written, and useCodingScheme=READ2 swaps them.
            foreach (var (scheme, written, notWritten) in new[] { ("", "37331000000100", "9b04."), (";useCodingScheme=READ2", "9b04.", "37331000000100") })
            {
                var note = Added(Connect(fhir + scheme), "Patient/1002/$astext", bundle).Single(r => (string)r["resourceType"] != "Encounter").ToString();
                // The code is wrapped in quotes so only an exact JSON string value matches, not a
                // substring of a longer one.
                Assert.Contains($"\"{written}\"", note);
                Assert.DoesNotContain($"\"{notWritten}\"", note);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void ValueSetIsEmpty(string fhir)
        {
            // A ValueSet search answers with an empty string whatever the identifier.
            Assert.Equal(string.Empty, Connect(fhir).Get("ValueSet?identifier=anything", NoHeaders));
        }

        [Fact]
        public void LocationBinaryAndPractitionerAnswerWithTheAdaptersErrors()
        {
            var system = Connect();
            // The adapter's exceptions reach the caller unchanged, with their own types and
            // messages.
            Assert.Equal("Locations not supported", Assert.Throws<InvalidOperationException>(() => system.Get("Location/1", NoHeaders)).Message);
            Assert.Equal("Attachments are not supported", Assert.Throws<NotSupportedException>(() => system.Get("Binary/1", NoHeaders)).Message);
            // Reading a practitioner other than the current user is refused.
            Assert.Contains("does not match the current user", Assert.Throws<ArgumentException>(() => system.Get("Practitioner/11", NoHeaders)).Message);
        }

        [Fact]
        public void UnknownPracticeOrCredentialsAreRefused()
        {
            // An organisation code the server has no parameters for is refused on the first call
            // that needs data.
            Assert.Contains("Parameters not found for service", Assert.Throws<InvalidOperationException>(() => Connect(orgCode: "Z99999").Get("Patient?family=smith", NoHeaders)).Message);
            // These settings carry a wrong secret and no ProductKey, and the refusal message
            // contains "Unauthorized".
            var wrongSecret = new ClinicalSystem(new VisionAdapter($"BaseUrl={_server.Address};OrgCode=A12345;User=api-user;Secret=wrong;ApiKey=test-api-key"));
            Assert.Contains("Unauthorized", Assert.Throws<InvalidOperationException>(() => wrongSecret.Get("Patient/1001", NoHeaders)).Message);
        }
    }
}
