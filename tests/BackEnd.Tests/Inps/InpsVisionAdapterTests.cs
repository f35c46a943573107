/*
 * Drives the gateway adapter through the ClinicalSystem wrapper against a JSON data file, using
 * GET and POST on FHIR-style URIs. Output is DSTU1 by default and STU3 when the connection string
 * or an override header asks for it. Most tests log in through the connection string, while the
 * login tests leave credentials out and answer the wrapper's prompts through InvokerStub. Posted
 * bundles are checked by reading the patient's record back and diffing resource ids.
 * GatewayFixture points the adapter's config folder at a fresh temp folder for the run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using ClinicalSystemWrapper;
using com.mireto.pyrusium.contracts;
using Common;
using InpsMigPatientGateway;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaldaLix;
using Xunit;

namespace BackEnd.Tests.Inps
{
    /// <summary>
    /// Shared by the tests of a class through IClassFixture. The environment variable it sets is
    /// process-wide, so it reaches every adapter created later in the process, not only this
    /// class's.
    /// </summary>
    public sealed class GatewayFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture gives each run its own folder name, which Dispose then uses as a
        /// prefix.
        /// </summary>
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), "backend-inps-" + Guid.NewGuid().ToString("N"));

        // the adapter remembers service contexts in the user's config folder: keep this run's apart
        public GatewayFixture()
        {
            Directory.CreateDirectory(_configHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        }

        public void Dispose()
        {
            FhirSystemTime.ResetToDefault();
            // Resets the clock in case a test left it fixed, then recursively deletes every temp
            // folder whose name starts with this one's.
            foreach (var folder in Directory.GetDirectories(Path.GetTempPath(), Path.GetFileName(_configHome) + "*")) Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Plays the host's login dialog: it hands out the queued credentials in order and records each
    /// prompt, so tests can count retries and inspect what was offered.
    /// </summary>
    public class InvokerStub : IPluginInvoker
    {
        private readonly Queue<LoginCredentials> _answers;

        public InvokerStub(params LoginCredentials[] answers) => _answers = new Queue<LoginCredentials>(answers);

        public List<(string Message, string Label, string[] Items)> Requests { get; } = new List<(string, string, string[])>();

        public LoginCredentials RequestLoginDetails(string message, string additionalInfoLabel, string[] infoItems)
        {
            Requests.Add((message, additionalInfoLabel, infoItems));
            // Dequeue throws once the queued answers run out, so a test fails loudly if the
            // wrapper prompts more often than expected.
            return _answers.Dequeue();
        }
    }

    public class InpsVisionAdapterTests : IClassFixture<GatewayFixture>
    {
        /// <summary>
        /// Appended to the connection string to get STU3 output; without it the adapter answers in
        /// DSTU1.
        /// </summary>
        private const string Stu3 = ";fhir=stu3";
        private const string John = "9434765919";
        private const string Mary = "9434765870";
        private static readonly NameValueCollection NoHeaders = new NameValueCollection();
        private static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "gateway-data.json");

        /// <summary>
        /// Points the adapter at the test data file. The default login carries user, password and
        /// service context so no prompt is needed; login tests pass a shorter one to make the
        /// wrapper ask the invoker.
        /// </summary>
        private static ClinicalSystem Connect(string settings = "", string login = ";User=dr.brown;Password=brown-pass;ServiceContextId=A12345_1") =>
            new ClinicalSystem(new InpsVisionAdapter($"Name=MIG;Address={DataFile}{login}{settings}"));

        /// <summary>
        /// DSTU1 bundles wrap each resource in content and STU3 in resource. DateParseHandling.None
        /// keeps timestamps as the text the gateway wrote, so prefix checks on them work, and a
        /// bundle without entries gives an empty array.
        /// </summary>
        private static JObject[] Resources(string bundle) =>
            JsonConvert.DeserializeObject<JObject>(bundle, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })["entry"]?.Select(e => (JObject)(e["content"] ?? e["resource"])).ToArray() ?? new JObject[0];

        /// <summary>
        /// _include=* asks for the whole record rather than just the demographics and practice.
        /// </summary>
        private static JObject[] Record(ClinicalSystem system, string nhsNumber) => Resources(system.Get($"Patient/{nhsNumber}?_include=*", NoHeaders));

        /// <summary>
        /// Grouping keeps the first resource for each id, where ToDictionary alone would throw on a
        /// repeated id.
        /// </summary>
        private static Dictionary<string, JObject> RecordById(ClinicalSystem system) =>
            Record(system, John).GroupBy(r => (string)r["id"]).ToDictionary(g => g.Key, g => g.First());

        /// <summary>
        /// Snapshots the ids in the patient's record, posts the bundle, which must return null, and
        /// returns only resources whose ids were not there before, in record order. A saved
        /// resource that reused an existing id would not show up.
        /// </summary>
        private static JObject[] Added(ClinicalSystem system, string uri, string bundle)
        {
            var before = Record(system, Mary).Select(r => (string)r["id"]).ToArray();
            Assert.Null(system.Post(uri, bundle, NoHeaders));
            return Record(system, Mary).Where(r => !before.Contains((string)r["id"])).ToArray();
        }

        private static LoginCredentials Login(string user, string password, string context) =>
            new LoginCredentials { UserName = user, Password = password, AdditionalInfo = context };

        [Theory]
        [InlineData("", "Conformance")]
        [InlineData(Stu3, "CapabilityStatement")]
        public void MetadataNamesTheGateway(string fhir, string resourceType)
        {
            // Without the STU3 setting metadata is a DSTU1 Conformance resource; with it, a
            // CapabilityStatement.
            var json = JObject.Parse(Connect(fhir).Get("Metadata", NoHeaders));
            Assert.Equal(resourceType, (string)json["resourceType"]);
            Assert.Equal("InPS Vision Gateway", (string)json["software"]["name"]);
        }

        [Theory]
        [InlineData("", "valueResource")]
        [InlineData(Stu3, "valueReference")]
        public void ActiveSessionNamesTheUserAndServiceContext(string fhir, string value)
        {
            var json = JObject.Parse(Connect(fhir).Get("Other?code.coding.code=ACTIVESESSION", NoHeaders));
            // The extension value key differs by version, and the organisation reference uses the
            // service context with its underscore turned into a hyphen.
            Assert.Equal(new[] { "Practitioner/dr.brown", "Organization/A12345-1" }, json["extension"].Select(e => (string)e[value]["reference"]));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void OrganisationIsTheServiceContextOnly(string fhir)
        {
            var system = Connect(fhir);
            var json = JObject.Parse(system.Get("Organization/A12345_1", NoHeaders));
            // The service context comes back with a hyphen in the id, while the identifier keeps
            // only the part before the underscore.
            Assert.Equal("A12345-1", (string)json["id"]);
            Assert.Equal("A12345", (string)json["identifier"][0]["value"]);
            Assert.Equal("Riverside Surgery", (string)json["name"]);
            // Another context's organisation is in the data but is refused, since only the
            // logged-in context is served.
            Assert.Throws<ArgumentException>(() => system.Get("Organization/B67890_1", NoHeaders));
        }

        [Theory]
        [InlineData("", "\"code\":\"doctor\"")]
        [InlineData(Stu3, "Dr Alice Brown")]
        public void PractitionerIsTheLoggedInUser(string fhir, string expected)
        {
            var system = Connect(fhir);
            // The DSTU1 check looks for a role code and the STU3 one for the formatted name.
            Assert.Contains(expected, system.Get("Practitioner/dr.brown", NoHeaders));
            // Any practitioner other than the logged-in user is refused.
            Assert.Throws<ArgumentException>(() => system.Get("Practitioner/t.white", NoHeaders));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void PatientsAreFoundByNhsNumberNameAndBirthDate(string fhir)
        {
            var system = Connect(fhir);
            string[] Ids(string query) => Resources(system.Get(query, NoHeaders)).Select(p => (string)p["id"]).ToArray();
            Assert.Equal(new[] { John }, Ids($"Patient?identifier=NHS|{John}"));
            // Name search matches on a two-letter given-name prefix.
            Assert.Equal(new[] { John }, Ids("Patient?family=smith&given=jo"));
            Assert.Equal(new[] { Mary }, Ids("Patient?birthdate=1985-11-02"));
            // No match gives no entries rather than an error.
            Assert.Empty(Ids("Patient?family=nobody"));
        }

        [Fact]
        public void NhsNumberSearchKeepsOnlyPatientsWithThatNumber()
        {
            // The spaced form of an existing number finds nobody: only the exact digit string
            // matches.
            Assert.Empty(Resources(Connect().Get("Patient?identifier=NHS|943 476 5919", NoHeaders)));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void DemographicsComeWithThePractice(string fhir)
        {
            var resources = Resources(Connect(fhir).Get($"Patient/{John}", NoHeaders));
            // Without _include the patient comes with its practice only.
            Assert.Equal(new[] { "Patient", "Organization" }, resources.Select(r => (string)r["resourceType"]));
            // DSTU1 names the postcode field zip and STU3 postalCode; ?? reads whichever exists.
            Assert.Equal("LS6 2AB", (string)(resources[0]["address"][0]["zip"] ?? resources[0]["address"][0]["postalCode"]));
            Assert.Equal("Organization/A12345-1", (string)resources[0]["managingOrganization"]["reference"]);
        }

        [Theory]
        [InlineData("", new[] { "Encounter", "Observation", "Condition", "Immunization", "MedicationPrescription", "Medication", "AllergyIntolerance", "Procedure" })]
        [InlineData(Stu3, new[] { "Encounter", "Observation", "Condition", "Immunization", "MedicationRequest", "AllergyIntolerance", "Procedure" })]
        public void RecordHoldsEveryEntryKind(string fhir, string[] types)
        {
            var record = Record(Connect(fhir), John);
            // Distinct keeps first-appearance order, so this also pins the order of kinds, with
            // Patient first and Organization last. DSTU1 lists Medication resources separately,
            // while STU3 has none at top level.
            Assert.Equal(new[] { "Patient" }.Concat(types).Append("Organization"), record.Select(r => (string)r["resourceType"]).Distinct());
            var ids = record.Select(r => (string)r["id"]).ToArray();
            // Each listed source id must appear as a resource id.
            Assert.All(new[] { "E1", "D1", "PR1", "PR2", "J1", "I1", "PF1", "A1", "PI1", "R1", "R2", "N1", "DA1", "T1", "SM1", "OP1", "AL1" }, id => Assert.Contains(id, ids));
            // These two are only checked by prefix because ids can be derived: B1 comes out as
            // B1.1, B1.2 and bp-B1.1 in DSTU1 but as B1 in STU3.
            Assert.Contains(ids, id => id.StartsWith("W1"));
            Assert.Contains(ids, id => id.StartsWith("B1"));
        }

        [Theory]
        [InlineData("", "completed", "active", "stopped", "active")]
        [InlineData(Stu3, "completed", "active", "stopped", "completed")]
        public void PrescriptionStatusFollowsExpiry(string fhir, string acute, string repeat, string inactiveRepeat, string issue)
        {
            // Status depends on expiry relative to now, so the clock is fixed here and restored in
            // finally to keep other tests on real time.
            FhirSystemTime.SetFixedDateTime(new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero));
            try
            {
                var record = RecordById(Connect(fhir));
                // The ids line up with the parameters: acute, repeat, inactive repeat, issue; only
                // the issue's status differs between versions.
                Assert.Equal(new[] { acute, repeat, inactiveRepeat, issue }, new[] { "A1", "R1", "R2", "PI1" }.Select(id => (string)record[id]["status"]));
            }
            finally
            {
                FhirSystemTime.ResetToDefault();
            }
        }

        [Fact]
        public void BloodPressureIsAParentWithTwoReadingsInDstu1AndComponentsInStu3()
        {
            var dstu1 = RecordById(Connect());
            // DSTU1 has a parent observation, its id derived from the first reading's, that
            // relates the two readings as separate observations.
            Assert.Equal(new[] { "Observation/B1.1", "Observation/B1.2" }, dstu1["bp-B1.1"]["related"].Select(r => (string)r["target"]["reference"]));
            Assert.Equal(new[] { 128m, 82m }, new[] { "B1.1", "B1.2" }.Select(id => (decimal)dstu1[id]["valueQuantity"]["value"]));

            var stu3 = RecordById(Connect(Stu3));
            // STU3 keeps the source id and carries the same two values as components, in the same
            // order.
            Assert.Equal(new[] { 128m, 82m }, stu3["B1"]["component"].Select(c => (decimal)c["valueQuantity"]["value"]));
        }

        /// <summary>
        /// DSTU1 form: entries under content with their own ids, and the Medication as a separate
        /// entry referenced by id. The allergy drug sits in an extension, and the pressure is a
        /// parent observation relating two readings.
        /// </summary>
        private const string Dstu1Consultation = @"{""resourceType"":""Bundle"",""title"":""Consultation"",""entry"":[
 {""id"":""e1"",""content"":{""resourceType"":""Encounter"",""id"":""e1"",""status"":""in-progress"",""class"":""outpatient"",""subject"":{""reference"":""Patient/9434765870""},""period"":{""start"":""2026-12-01T10:00:00""}}},
 {""id"":""c1"",""content"":{""resourceType"":""Condition"",""id"":""c1"",""dateAsserted"":""2026-12-01"",""code"":{""coding"":[{""system"":""READ2"",""code"":""G20.."",""display"":""Essential hypertension""}]},""notes"":""New diagnosis""}},
 {""id"":""o1"",""content"":{""resourceType"":""Observation"",""id"":""o1"",""status"":""final"",""reliability"":""ok"",""issued"":""2026-12-01T10:00:00Z"",""name"":{""coding"":[{""system"":""READ2"",""code"":""22A.."",""display"":""Body weight""}]},""valueQuantity"":{""value"":70,""units"":""kg""}}},
 {""id"":""s1"",""content"":{""resourceType"":""Observation"",""id"":""s1"",""issued"":""2026-12-01T10:00:00Z"",""name"":{""coding"":[{""system"":""READ2"",""code"":""2469.""}]},""valueQuantity"":{""value"":150}}},
 {""id"":""d1"",""content"":{""resourceType"":""Observation"",""id"":""d1"",""issued"":""2026-12-01T10:00:00Z"",""name"":{""coding"":[{""system"":""READ2"",""code"":""246A.""}]},""valueQuantity"":{""value"":95}}},
 {""id"":""bp"",""content"":{""resourceType"":""Observation"",""id"":""bp"",""name"":{""coding"":[{""system"":""READ2"",""code"":""246..""}]},""related"":[{""target"":{""reference"":""Observation/s1""}},{""target"":{""reference"":""Observation/d1""}}]}},
 {""id"":""a1"",""content"":{""resourceType"":""AllergyIntolerance"",""id"":""a1"",""recordedDate"":""2026-12-01"",""status"":""confirmed"",""extension"":[{""url"":""http://fhir.mireto.com/drugList"",""valueCodeableConcept"":{""coding"":[{""system"":""SNOMED"",""code"":""39732311000001104"",""display"":""Penicillin""}]}}]}},
 {""id"":""i1"",""content"":{""resourceType"":""Immunization"",""id"":""i1"",""date"":""2026-12-01"",""lotNumber"":""B42"",""vaccineType"":{""coding"":[{""system"":""READ2"",""code"":""65ED."",""display"":""Influenza vaccination""}]}}},
 {""id"":""m1"",""content"":{""resourceType"":""MedicationPrescription"",""id"":""m1"",""dateWritten"":""2026-12-01"",""medication"":{""reference"":""Medication/med1"",""display"":""Amlodipine 5mg tablets""},""dosageInstruction"":[{""text"":""One daily""}],""dispense"":{""quantity"":{""value"":28,""units"":""tablet""}}}},
 {""id"":""med1"",""content"":{""resourceType"":""Medication"",""id"":""med1"",""code"":{""coding"":[{""system"":""SNOMED"",""code"":""318420003"",""display"":""Amlodipine 5mg tablets""}]}}}]}";

        /// <summary>
        /// STU3 form of the same consultation: entries under resource, the medication contained and
        /// referenced by #med, the pressure as components, and the allergy substance inside a
        /// reaction.
        /// </summary>
        private const string Stu3Consultation = @"{""resourceType"":""Bundle"",""type"":""transaction"",""entry"":[
 {""resource"":{""resourceType"":""Encounter"",""id"":""e1"",""status"":""in-progress"",""subject"":{""reference"":""Patient/9434765870""},""period"":{""start"":""2026-12-01T10:00:00""}}},
 {""resource"":{""resourceType"":""Condition"",""id"":""c1"",""assertedDate"":""2026-12-01"",""code"":{""coding"":[{""system"":""http://read.info/readv2"",""code"":""G20.."",""display"":""Essential hypertension""}]},""note"":[{""text"":""New diagnosis""}]}},
 {""resource"":{""resourceType"":""Observation"",""id"":""o1"",""status"":""amended"",""issued"":""2026-12-01T10:00:00Z"",""code"":{""coding"":[{""system"":""http://read.info/readv2"",""code"":""22A.."",""display"":""Body weight""}]},""valueQuantity"":{""value"":70,""unit"":""kg""}}},
 {""resource"":{""resourceType"":""Observation"",""id"":""bp"",""issued"":""2026-12-01T10:00:00Z"",""code"":{""coding"":[{""system"":""http://read.info/readv2"",""code"":""246..""}]},""component"":[{""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""163030003""}]},""valueQuantity"":{""value"":150}},{""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""163031004""}]},""valueQuantity"":{""value"":95}}]}},
 {""resource"":{""resourceType"":""AllergyIntolerance"",""id"":""a1"",""assertedDate"":""2026-12-01"",""verificationStatus"":""confirmed"",""category"":[""medication""],""criticality"":""unable-to-assess"",""reaction"":[{""substance"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""39732311000001104"",""display"":""Penicillin""}]}}]}},
 {""resource"":{""resourceType"":""Immunization"",""id"":""i1"",""date"":""2026-12-01"",""lotNumber"":""B42"",""vaccineCode"":{""coding"":[{""system"":""http://read.info/readv2"",""code"":""65ED."",""display"":""Influenza vaccination""}]}}},
 {""resource"":{""resourceType"":""MedicationRequest"",""id"":""m1"",""intent"":""order"",""authoredOn"":""2026-12-01"",""medicationReference"":{""reference"":""#med""},""contained"":[{""resourceType"":""Medication"",""id"":""med"",""code"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""318420003"",""display"":""Amlodipine 5mg tablets""}]}}],""dosageInstruction"":[{""text"":""One daily""}],""dispenseRequest"":{""quantity"":{""value"":28,""unit"":""tablet""}}}}]}";

        [Theory]
        [InlineData("", Dstu1Consultation)]
        [InlineData(Stu3, Stu3Consultation)]
        public void PostedConsultationIsSavedAndReadBack(string fhir, string bundle)
        {
            var added = Added(Connect(fhir), $"Patient/{Mary}", bundle);
            var text = string.Join("\n", added.Select(r => r.ToString()));
            // The saved Encounter comes first among the new resources.
            Assert.Equal("Encounter", (string)added[0]["resourceType"]);
            // Checks that codes, note text, both pressure values, lot number, drug, dosage and
            // allergen survive, and that the logged-in user id is written into the saved data.
            Assert.All(new[] { "G20..", "New diagnosis", "22A..", "\"value\": 150", "\"value\": 95", "65ED.", "B42", "Amlodipine 5mg tablets", "One daily", "Penicillin", "dr.brown" }, expected => Assert.Contains(expected, text));
        }

        [Fact]
        public void AllergyCertaintyAndTypeKeepTheirMeaning()
        {
            var system = Connect();
            // Entry N2 of the data file reads back as suspected with low criticality.
            var reported = RecordById(system)["N2"];
            Assert.Equal(new[] { "suspected", "low" }, new[] { (string)reported["status"], (string)reported["criticality"] });
            var dstu1 = Added(system, $"Patient/{Mary}", @"{""resourceType"":""Bundle"",""entry"":[{""id"":""e"",""content"":{""resourceType"":""Encounter"",""id"":""e"",""subject"":{""reference"":""Patient/9434765870""},""period"":{""start"":""2026-12-03""}}},
 {""id"":""a"",""content"":{""resourceType"":""AllergyIntolerance"",""id"":""a"",""recordedDate"":""2026-12-03"",""sensitivityType"":""allergy"",""extension"":[{""url"":""http://fhir.mireto.com/drugList"",""valueCodeableConcept"":{""coding"":[{""system"":""SNOMED"",""code"":""39732311000001104"",""display"":""Penicillin""}]}}]}}]}").Single(r => (string)r["resourceType"] == "AllergyIntolerance");
            // A DSTU1 allergy posted with no status is saved as confirmed, and its sensitivity
            // type survives.
            Assert.Equal(new[] { "confirmed", "allergy" }, new[] { (string)dstu1["status"], (string)dstu1["sensitivityType"] });

            var stu3 = Added(Connect(Stu3), $"Patient/{Mary}", @"{""resourceType"":""Bundle"",""type"":""transaction"",""entry"":[{""resource"":{""resourceType"":""Encounter"",""id"":""e"",""status"":""in-progress"",""subject"":{""reference"":""Patient/9434765870""},""period"":{""start"":""2026-12-03""}}},
 {""resource"":{""resourceType"":""AllergyIntolerance"",""id"":""a"",""assertedDate"":""2026-12-03"",""verificationStatus"":""confirmed"",""type"":""allergy"",""category"":[""medication""],""reaction"":[{""substance"":{""coding"":[{""system"":""http://snomed.info/sct"",""code"":""39732311000001104"",""display"":""Penicillin""}]}}]}}]}").Single(r => (string)r["resourceType"] == "AllergyIntolerance");
            // In STU3 the allergy type is kept through the save and read back.
            Assert.Equal("allergy", (string)stu3["type"]);
        }

        [Theory]
        [InlineData("", @"{""resourceType"":""Bundle"",""entry"":[{""id"":""c"",""content"":{""resourceType"":""Condition"",""id"":""c"",""dateAsserted"":""2026-12-02"",""code"":{""text"":""Feeling better""},""notes"":""Single condition""}}]}")]
        [InlineData(Stu3, @"{""resourceType"":""Bundle"",""entry"":[{""resource"":{""resourceType"":""Condition"",""id"":""c"",""assertedDate"":""2026-12-02"",""code"":{""text"":""Feeling better""},""note"":[{""text"":""Single condition""}]}}]}")]
        public void PostedSingleConditionIsSavedAsACommentNote(string fhir, string bundle)
        {
            var added = Added(Connect(fhir), $"Patient/{Mary}", bundle);
            // A bundle holding only a Condition still gets an Encounter saved for it, and the
            // condition becomes an Observation.
            Assert.Equal(new[] { "Encounter", "Observation" }, added.Select(r => (string)r["resourceType"]));
            Assert.Contains("9b04.", added[1].ToString());
            // The saved text puts the note before the code text, joined by a comma.
            Assert.Contains("Single condition, Feeling better", added[1].ToString());
        }

        [Theory]
        [InlineData("", Dstu1Consultation)]
        [InlineData(Stu3, Stu3Consultation)]
        public void AsTextSavesTheSummaryAndAsPdfIsRefused(string fhir, string bundle)
        {
            var system = Connect(fhir);
            var added = Added(system, $"Patient/{Mary}/$astext", bundle);
            // $astext saves one resource besides the Encounter, holding 'display, note' pieces
            // from the posted entries.
            var note = added.Single(r => (string)r["resourceType"] != "Encounter").ToString();
            Assert.Contains("Essential hypertension, New diagnosis", note);
            Assert.Contains("Amlodipine 5mg tablets, One daily", note);

            // $aspdf is refused when posting, and the message names DocumentReference, the
            // resource a PDF summary produces.
            Assert.Contains("DocumentReference", Assert.Throws<ArgumentException>(() => system.Post($"Patient/{Mary}/$aspdf", bundle, NoHeaders)).Message);
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void ScheduleAndAppointmentsComeFromTheDaysAppointments(string fhir)
        {
            var system = Connect(fhir);
            var schedule = Resources(system.Get("Schedule?date=2026-12-10", NoHeaders)).Single();
            // The schedule id joins the day and the clinician's display name with a bar. Its
            // planning horizon runs from the first appointment's start to the latest end.
            Assert.Equal("2026-12-10|Dr Alice Brown", (string)schedule["id"]);
            Assert.StartsWith("2026-12-10T09:00:00", (string)schedule["planningHorizon"]["start"]);
            Assert.StartsWith("2026-12-10T09:45:00", (string)schedule["planningHorizon"]["end"]);

            var appointments = Resources(system.Get("Appointment?schedule=2026-12-10|Dr Alice Brown&date=2026-12-10", NoHeaders));
            // Appointments are looked up by that schedule id and come back in this order.
            Assert.Equal(new[] { "APT1001", "APT1002", "APT1003" }, appointments.Select(a => (string)a["id"]));
            Assert.Equal("Patient/9434765870", (string)appointments[1]["participant"][0]["actor"]["reference"]);
            // A day with no appointments gives an empty string, not an empty bundle.
            Assert.Equal(string.Empty, Connect().Get("Schedule?date=2026-12-12", NoHeaders));
            // the longer first appointment of the 11th ends after the last one
            Assert.StartsWith("2026-12-11T10:30:00", (string)Resources(system.Get("Schedule?date=2026-12-11", NoHeaders)).Single()["planningHorizon"]["end"]);
        }

        [Theory]
        [InlineData("")]
        [InlineData(Stu3)]
        public void ValueSetIsEmpty(string fhir)
        {
            // Whatever the identifier, the answer is an empty string.
            Assert.Equal(string.Empty, Connect(fhir).Get("ValueSet?identifier=anything", NoHeaders));
            Assert.Equal(string.Empty, Connect(fhir).Get("ValueSet?identifier=YWI=", NoHeaders));
        }

        [Fact]
        public void SlotsAppointmentWritesLocationAndBinaryAnswerWithTheAdaptersErrors()
        {
            var system = Connect();
            // Each unsupported call raises its own exception type with an exact message, which the
            // test pins.
            Assert.Equal("InPS Gateway does not provide empty appointment slots", Assert.Throws<NotImplementedException>(() => system.Get("Slot?schedule=x", NoHeaders)).Message);
            Assert.Equal("InPS Gateway cannot create new appointments", Assert.Throws<NotImplementedException>(() => system.Post("Appointment", "{}", NoHeaders)).Message);
            Assert.Equal("InPS Gateway cannot update slots", Assert.Throws<NotImplementedException>(() => system.Post("Slot", "{}", NoHeaders)).Message);
            Assert.Equal("Locations not supported", Assert.Throws<InvalidOperationException>(() => system.Get("Location/1", NoHeaders)).Message);
            Assert.Throws<NotImplementedException>(() => system.Get("Binary/1", NoHeaders));
        }

        [Fact]
        public void LoginAsksTheHostAndRetriesAfterLoginFailed()
        {
            var invoker = new InvokerStub(Login("dr.brown", "wrong", "A12345_1"), Login("dr.brown", "wrong", "A12345_1"), Login("dr.brown", "brown-pass", "A12345_1"));
            var system = Connect(login: ";User=dr.brown");
            system.Invoker = invoker;

            // The first request triggers login; two wrong passwords are answered by prompting
            // again, and the third answer succeeds.
            Assert.Single(Resources(system.Get($"Patient?identifier=NHS|{John}", NoHeaders)));
            Assert.Equal(3, invoker.Requests.Count);
            // The first prompt asks for a service context, and the two retries say the login
            // failed.
            Assert.Equal("Service context", invoker.Requests[0].Label);
            Assert.Equal(new[] { "Login failed", "Login failed" }, invoker.Requests.Skip(1).Select(r => r.Message));
        }

        [Fact]
        public void PostAndOrganisationAsFirstRequestsLogInFirst()
        {
            var poster = Connect(login: ";User=dr.brown");
            poster.Invoker = new InvokerStub(Login("dr.brown", "brown-pass", "A12345_1"));
            // A POST as the very first call must log in before saving, and the one queued answer
            // allows just one prompt.
            Assert.Null(poster.Post($"Patient/{Mary}", Dstu1Consultation, NoHeaders));

            var reader = Connect(login: ";User=dr.brown");
            reader.Invoker = new InvokerStub(Login("dr.brown", "brown-pass", "A12345_1"));
            // Likewise, an organisation read as the first call logs in first.
            Assert.Equal("Organization", (string)JObject.Parse(reader.Get("Organization/A12345_1", NoHeaders))["resourceType"]);
        }

        [Fact]
        public void LoginGivesUpAfterThreeFailures()
        {
            var invoker = new InvokerStub(Enumerable.Repeat(Login("dr.brown", "wrong", "A12345_1"), 3).ToArray());
            var system = Connect(login: string.Empty);
            system.Invoker = invoker;

            // After three failed prompts the login gives up with a GatewayResponseException
            // carrying the failure message.
            Assert.Equal("Login failed", Assert.Throws<GatewayResponseException>(() => system.Get("Other?code.coding.code=ACTIVESESSION", NoHeaders)).Message);
            Assert.Equal(3, invoker.Requests.Count);
        }

        [Fact]
        public void UsedServiceContextIsOfferedAtTheNextLogin()
        {
            var first = new InvokerStub(Login("t.white", "white-pass", "B67890_1"));
            var system = Connect(login: string.Empty);
            system.Invoker = first;
            // The chosen context changes what is served: under it the name search finds this
            // patient exactly once.
            Assert.Single(Resources(system.Get("Patient?family=smith", NoHeaders)), p => (string)p["id"] == "9434765828");
            // Nothing has used that context yet in this run's config folder, so the first prompt
            // does not offer it.
            Assert.DoesNotContain("B67890_1", first.Requests.Single().Items);

            var next = new InvokerStub(Login("t.white", "white-pass", "A12345_1"));
            var again = Connect(login: string.Empty);
            again.Invoker = next;
            // Both calls together may prompt only once, as Single below requires.
            again.Get("Metadata", NoHeaders);
            again.Get("Other?code.coding.code=ACTIVESESSION", NoHeaders);
            // A context used in a successful login is remembered and offered at the next login in
            // this process.
            Assert.Contains("B67890_1", next.Requests.Single().Items);
        }

        [Fact]
        public void WrongServiceContextIsAnsweredWithTheValidOnes()
        {
            // An unknown service context in the connection string is rejected while connecting,
            // and the message lists each valid context with its name.
            var message = Assert.Throws<InvalidOperationException>(() => Connect(login: ";User=t.white;Password=white-pass;ServiceContextId=Z00000")).Message;
            Assert.Contains("valid service ID", message);
            Assert.Contains("A12345_1 (Riverside Surgery)", message);
            Assert.Contains("B67890_1 (Hillside Practice)", message);
        }

        [Fact]
        public void WrapperRefusesUnknownResourcesQueriesAndMethods()
        {
            var system = Connect();
            // The wrapper's name includes the adapter's full type name.
            Assert.StartsWith("Clinical System Wrapper (TaldaLix.InpsVisionAdapter)", system.Name);
            Assert.Equal("Unknown resource (Unknown)", Assert.Throws<ArgumentException>(() => system.Get("Unknown/1", NoHeaders)).Message);
            // Angle brackets make the URI malformed.
            Assert.StartsWith("Command URI is not well formed", Assert.Throws<ArgumentException>(() => system.Get("Patient/<1>", NoHeaders)).Message);
            Assert.Equal("Invalid identifier type for Patient query (CHI)", Assert.Throws<ArgumentException>(() => system.Get("Patient?identifier=CHI|1", NoHeaders)).Message);
            // Several unknown parameters are refused with one message naming the resource.
            Assert.Equal("Unknown parameter for \"Patient\" query", Assert.Throws<ArgumentException>(() => system.Get("Patient?a=1&b=2&c=3", NoHeaders)).Message);
            Assert.Equal("Unknown parameter for \"Other\" query", Assert.Throws<ArgumentException>(() => system.Get("Other?code.coding.code=OTHER", NoHeaders)).Message);
            Assert.StartsWith("Unknown parameter for \"ValueSet\" query", Assert.Throws<ArgumentException>(() => system.Get("ValueSet?name=x", NoHeaders)).Message);
            Assert.Equal("Expected Schedule?date=yyyy-mm-dd", Assert.Throws<ArgumentException>(() => system.Get("Schedule?day=2026-12-10", NoHeaders)).Message);
            // Posting needs the patient in the path, not as a query parameter.
            Assert.Equal("Invalid parameter for Post \"Patient\"", Assert.Throws<ArgumentException>(() => system.Post($"Patient?id={Mary}", "{}", NoHeaders)).Message);
            // PUT and DELETE are not implemented.
            Assert.Throws<NotImplementedException>(() => system.Put($"Patient/{Mary}", "{}", NoHeaders));
            Assert.Throws<NotImplementedException>(() => system.Delete($"Patient/{Mary}", NoHeaders));
        }

        [Fact]
        public void OverrideHeaderSwitchesTheFhirVersionPerRequest()
        {
            var system = Connect();
            // A per-request header carrying JSON settings overrides the connection's FHIR version
            // for that request only.
            var stu3 = new NameValueCollection { { "ellera-override-settings", "{\"fhir\":\"stu3\"}" } };
            Assert.Equal("Basic", (string)JObject.Parse(system.Get("Other?code.coding.code=ACTIVESESSION", stu3))["resourceType"]);
            // The next request without the header is back to DSTU1, where the session resource
            // type is Other.
            Assert.Equal("Other", (string)JObject.Parse(system.Get("Other?code.coding.code=ACTIVESESSION", NoHeaders))["resourceType"]);
        }
    }
}
