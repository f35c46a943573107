/*
 * Tests the Common library's process-wide helpers through their public calls: the string cache,
 * timing and API access logs, code scheme and date conversions, id encoding, practitioner roles,
 * override headers on connection settings, the precis summary and the XML string helpers. xUnit
 * builds a new instance for each test, so each test gets its own temp folder, which it creates in
 * the constructor and deletes in Dispose. Dispose also puts the static clock, cache and timers
 * back to their defaults so one test's settings can't leak into the next. Time-dependent tests pin
 * FhirSystemTime to a fixed instant instead of reading the real clock.
 */
using System;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Common
{
    public class CommonTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's folder apart from every other test's folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));

        public CommonTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            FhirSystemTime.ResetToDefault();
            StringCache.Enabled = false;
            Timers.Off();
            // The recursive delete also removes the log files that the timer and access logger
            // tests write.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void StringCacheExpiresItemsAndIgnoresBadKeysWhenEnabled()
        {
            var now = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
            FhirSystemTime.SetFixedDateTime(now);
            // Dispose leaves the cache disabled, so this Add is dropped and the Get returns null.
            StringCache.Add("ctx", "key", "ignored while disabled");
            Assert.Null(StringCache.Get("ctx", "key"));

            StringCache.Enabled = true;
            StringCache.Add("ctx", "key", "value", TimeSpan.FromMinutes(5));
            // An entry with a null key is not stored, which is why Count is still 1 after this
            // line.
            StringCache.Add("ctx", null, "no key");
            Assert.Equal("value", StringCache.Get("ctx", "key"));
            Assert.Equal(1, StringCache.Count);

            // The five-minute entry added at 10:00 is past its expiry at 10:06, so Get returns
            // null and the expired entry no longer counts.
            FhirSystemTime.SetFixedDateTime(now.AddMinutes(6));
            Assert.Null(StringCache.Get("ctx", "key"));
            Assert.Equal(0, StringCache.Count);
        }

        [Fact]
        public void TimersLogElapsedWritesOneJsonLine()
        {
            var logDir = Path.Combine(_dir, "timings");
            Timers.On(logDir, "subject");
            // The single log line must hold the subject from On, the context from Initialise, one
            // entry per started timer and a Total entry.
            Timers.Initialise(null, "context");
            Timers.Start("load");
            Timers.LogElapsed();

            // the log name is built with a Windows separator, so on Linux it lands beside logDir
            var file = Directory.GetFiles(_dir, "*Timings.*.log").Single();
            var line = JObject.Parse(File.ReadAllLines(file).Single());
            Assert.Equal("subject", (string)line["Subject"]);
            Assert.Equal("context", (string)line["Context"]);
            Assert.NotNull(line["Timers"]["load"]);
            Assert.NotNull(line["Timers"]["Total"]);
        }

        [Fact]
        public void ApiAccessLoggerWritesAccessAndMessageFiles()
        {
            // The expected endPoint "host:81" joins the Address and Port from this connection
            // string, and logMessages=true makes each call also write its request and response
            // bodies to files.
            var settings = new ConnectionSettings(new DbConnectionStringBuilder { ConnectionString = $"logDir={_dir}/logs;logMessages=true;Address=host;Port=81" }, null, null, SystemType.Vision);
            ApiAccessLogger.Configure(settings);
            ApiAccessLogger.ApiCall("R1", "Lookup", 12, "<req/>", "<res/>");
            ApiAccessLogger.ApiException("R2", "Save", "<req2/>", new InvalidOperationException("boom"));

            // The test finds the logs directly in _dir rather than in the "logs" folder named by
            // logDir.
            var files = Directory.GetFiles(_dir).Select(Path.GetFileName).ToArray();
            var access = File.ReadAllLines(Directory.GetFiles(_dir, "*access.log.json").Single()).Select(JObject.Parse).ToArray();
            // A successful call is recorded as "OK (12 ms)", using the 12 passed to ApiCall, and a
            // failure as "Error: " plus the exception's message.
            Assert.Equal(new[] { "OK (12 ms)", "Error: boom" }, access.Select(a => (string)a["outcome"]));
            Assert.Equal("host:81", (string)access[0]["endPoint"]);
            Assert.Equal("anonymous", (string)access[0]["identity"]);
            Assert.Contains(files, f => f.EndsWith("R1.Lookup.req.xml"));
            Assert.Contains(files, f => f.EndsWith("R1.Lookup.res.xml"));
            Assert.Contains(files, f => f.EndsWith("R2.Save.ex.txt"));
        }

        /// <summary>
        /// Where the last column differs from the first, the round trip loses the suffix: "H33-99"
        /// and "H33-xx" both become "H33..00" and come back as plain "H33".
        /// </summary>
        [Theory]
        [InlineData("39815-10", "3981520", "39815-10")]
        [InlineData("39815-05", "3981515", "39815-05")]
        [InlineData("H33", "H33..00", "H33")]
        [InlineData("H33-99", "H33..00", "H33")]
        [InlineData("H33-xx", "H33..00", "H33")]
        public void EmisAndReadCodesConvertBothWays(string emis, string read, string back)
        {
            Assert.Equal(read, emis.EmisCodeToReadCode());
            Assert.Equal(back, read.ReadCodeToEmisCode());
        }

        [Fact]
        public void CodeSchemesMapBetweenVendorAndFhirNames()
        {
            Assert.Equal("http://read.info/readv2", CodeScheme.PreferredFhirScheme("read2"));
            Assert.Equal("http://snomed.info/sct", CodeScheme.PreferredFhirScheme("SNOMED"));
            // A scheme with no FHIR URI, such as Multilex, is returned unchanged.
            Assert.Equal("Multilex", CodeScheme.PreferredFhirScheme("Multilex"));
            Assert.Equal("CTV3", CodeScheme.WriteBackScheme(new Uri("http://read.info/ctv3")));
            Assert.True("READ2".MatchesScheme("http://read.info/readv2"));
            Assert.False("READ2".MatchesScheme("SNOMED"));
            // Empty input gives null, and a Read code without the two trailing digits still
            // converts, "H33.." giving "H33".
            Assert.Null("".ReadCodeToEmisCode());
            Assert.Equal("H33", "H33..".ReadCodeToEmisCode());
        }

        [Fact]
        public void DatesConvertBetweenDefaultAndFhirFormats()
        {
            // The default format is day/month/year, so "01/02/2020" is 1 February 2020.
            Assert.Equal("2020-02-01", "01/02/2020".ConvertDefaultDateToFhirDate());
            Assert.Equal("01/02/2020", "2020-02-01".ConvertFhirDateToDefaultDate());
            Assert.Null("not a date".ConvertDefaultDateToFhirDate());
            // StartsWith leaves whatever follows the seconds unchecked; a midnight time or a null
            // time gives only the date, and a time without seconds gives null.
            Assert.StartsWith("2020-02-01T10:30:00", "2020-02-01".FhirConcatDateAndTime("10:30:00"));
            Assert.Equal("2020-02-01", "2020-02-01".FhirConcatDateAndTime("00:00:00"));
            Assert.Null("2020-02-01".FhirConcatDateAndTime("10:30"));
            Assert.Equal("2020-02-01", "2020-02-01".FhirConcatDateAndTime(null));
            Assert.StartsWith("2020-02-01T10:11:12", "01/02/2020 10:11:12".ConvertLongDateTimeToFhirDate());
            Assert.Equal("2020-02-01", "01/02/2020".ConvertLongDateTimeToFhirDate());
            // The end date is formatted when one is given; with a null end the start date is used
            // instead.
            Assert.Equal("05/03/2021", DateUtils.FhirEndOrStartToFormattedDateOrDateTime("2021-03-04", "2021-03-05", DateUtils.DefaultDateFormat));
            Assert.Equal("04/03/2021", DateUtils.FhirEndOrStartToFormattedDateOrDateTime("2021-03-04", null, DateUtils.DefaultDateFormat));
        }

        [Fact]
        public void ExpiryCountsDaysFromFhirSystemTime()
        {
            // With the clock at 1 March 2020, 2020-01-15 is 46 days back and not expired, while
            // 2019-12-01 is 91 days back and expired, so the cut-off lies between those two.
            FhirSystemTime.SetFixedDateTime(new DateTimeOffset(2020, 3, 1, 0, 0, 0, TimeSpan.Zero));
            Assert.False("2020-01-15".IsExpired());
            Assert.True("2019-12-01".IsExpired());
            Assert.True(((string)null).IsExpired());
        }

        [Fact]
        public void IdsEncodeWithThePatientIdAndDecodeBack()
        {
            var guid = Guid.NewGuid();
            // A GUID id comes back in braced upper-case form, while other ids, including a
            // 16-character one, come back unchanged; a value never encoded decodes to an empty
            // patient id.
            Assert.Equal(new[] { "123", guid.ToString("B").ToUpper() }, guid.ToString().EncodeWithPatientId("123").DecodePatientAndId());
            Assert.Equal(new[] { "123", "note-1" }, "note-1".EncodeWithPatientId("123").DecodePatientAndId());
            Assert.Equal(new[] { "123", "sixteen-byte-id1" }, "sixteen-byte-id1".EncodeWithPatientId("123").DecodePatientAndId());
            Assert.Equal(new[] { string.Empty, "plain" }, "plain".DecodePatientAndId());
        }

        [Theory]
        [InlineData("GP Partner", null, null, PractitionerRole.Doctor)]
        [InlineData("general medical practitioner", null, null, PractitionerRole.Doctor)]
        [InlineData("Practice Nurse", null, null, PractitionerRole.Nurse)]
        [InlineData(null, "G1234567", null, PractitionerRole.Doctor)]
        [InlineData("Receptionist", "C1234567", "0", PractitionerRole.None)]
        [InlineData("Locum", null, "4567", PractitionerRole.Doctor)]
        public void PractitionerRoleComesFromRoleNationalCodeOrGmcCode(string role, string nationalCode, string gmc, PractitionerRole expected)
        {
            Assert.Equal(expected, User.GetPractitionerRole(role, nationalCode, gmc));
        }

        [Fact]
        public void OverrideHeaderCallsTheChangeHandlerOrTheFhirHandler()
        {
            // The two counters record calls to the general change handler and the FHIR change
            // handler passed to the settings.
            int changed = 0, fhirChanged = 0;
            var settings = new ConnectionSettings(new DbConnectionStringBuilder { ConnectionString = "Key=abc;fhir=dstu1" }, () => changed++, () => fhirChanged++, SystemType.VisionRestApi);
            NameValueCollection Header(string json) => new NameValueCollection { { "ellera-override-settings", json } };

            // Switching fhir from dstu1 to stu3 runs only the FHIR handler, and sending the same
            // header again runs neither.
            settings.CheckHeaders(Header("{\"fhir\":\"stu3\"}"));
            Assert.Equal((0, 1), (changed, fhirChanged));
            Assert.True(settings.IsStu3);

            settings.CheckHeaders(Header("{\"fhir\":\"stu3\"}"));
            Assert.Equal((0, 1), (changed, fhirChanged));

            // When the key changes along with fhir, the general handler runs and the FHIR handler
            // doesn't, and the lower-case "key" in the header sets the "Key" item.
            settings.CheckHeaders(Header("{\"fhir\":\"dstu1\",\"key\":\"xyz\"}"));
            Assert.Equal((1, 1), (changed, fhirChanged));
            Assert.Equal("xyz", settings.GetItem("Key"));

            // A header whose only new value is useCodingScheme runs neither handler but still
            // updates PreferredCoding.
            settings.CheckHeaders(Header("{\"key\":\"xyz\",\"useCodingScheme\":\"READ2\"}"));
            Assert.Equal((1, 1), (changed, fhirChanged));
            Assert.Equal("READ2", settings.PreferredCoding);
        }

        [Fact]
        public void PrecisDataBuildsTextAndPdf()
        {
            // A precis with only an encounter date counts as invalid until a section is added.
            var precis = new PrecisData(null) { EncounterDate = "01/02/2020" };
            Assert.True(precis.Invalid);
            precis.AddSection("Problems", new[] { "Asthma", " ", "Cough" });
            // Blank items are skipped, so " " is absent from the text and the all-empty section
            // doesn't appear at all.
            precis.AddSection("Empty", new[] { "" });

            Assert.False(precis.Invalid);
            Assert.Equal(string.Join(Environment.NewLine, "Text summary...", "", "Problems: ", "Asthma. ", "Cough. ", ""), precis.AsText);
            // After AsText has been read, the test expects any further AddSection to throw.
            Assert.Throws<InvalidOperationException>(() => precis.AddSection("Late", new[] { "x" }));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(precis.AsPdfBinary(), 0, 4));
        }

        [Fact]
        public void XmlExtensionsReadAttributesElementsAndFragments()
        {
            const string xml = "<r><p id=\"7\"><name>Ann</name></p><p><name>Bob</name><age>40</age></p></r>";
            // Root parses the string, and Content reads either an attribute ("id") or a child
            // element's text ("name").
            var first = xml.Root().Element("p");
            Assert.Equal("7", first.Content("id"));
            Assert.Equal("Ann", first.Content("name"));
            Assert.Equal(7, first.ContentAsInteger("id"));
            // Text that isn't a number gives null rather than an exception.
            Assert.Null(first.ContentAsInteger("name"));
            Assert.True(xml.Root().ElementExists("p"));
            Assert.Equal(new[] { "Ann", "Bob" }, xml.SimpleStringList("name"));
            Assert.Equal("Ann", xml.Content("name"));
            Assert.Equal("<name>Ann</name>", xml.Fragment("name"));
            // Only the second p has an age child, so it is returned whole, and a property no
            // element has gives an empty string.
            Assert.Equal("<p><name>Bob</name><age>40</age></p>", xml.ElementContainingProperty("p", "age"));
            Assert.Equal(string.Empty, xml.ElementContainingProperty("p", "height"));
            Assert.Empty(((string)null).Elements("p"));
            Assert.Equal("a &lt; b", "a < b".XmlEscape());
        }
    }
}
