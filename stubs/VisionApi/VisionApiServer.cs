// Stand-in for the Vision REST API server (the vendor's API can't be had here): a small HTTP server on 127.0.0.1
// serving a JSON data file. It answers the service catalogue (with its own address as fqdn), session login/logout
// (login issues the token that later calls must carry), patient search, demographics, staff id search and care
// record reads, and keeps care record and attachment writes in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VisionApi
{
    public class VisionApiServer : IDisposable
    {
        private const string NhsNumberSystem = "http://fhir.nhs.net/Id/nhs-number";

        private static readonly string[] ItemKinds = { "codedEntry", "bp", "allergy", "freetext", "immunisation", "medicationReview", "referral", "repeat", "request", "therapy", "recall" };

        private static readonly Dictionary<string, (string Path, string Version)> Services = new Dictionary<string, (string, string)>
        {
            { "679fd1d2-c84a-4f85-8540-bbc519461d1f", ("session_connections", "1") },
            { "cbcf2293-b7fe-4e4d-8f76-219ca09ce326", ("session_connections", "1") },
            { "8d77e294-54a2-401d-85c2-fd497fc6a5c3", ("patientSearch", "2") },
            { "80080543-f3f6-409e-ac8a-f6e2a371ea9e", ("patients", "1") },
            { "fbc09a16-4da3-41af-afdd-7e3efda82004", ("staffIdSearch", "1") },
            { "a6d5c018-6a2d-485c-90fc-270db89800d3", ("careRecords", "1") },
            { "b7cda876-d0d8-4ba0-b068-ae4aa5ec875a", ("careRecords", "2") },
            { "83c388bd-6ce0-4e20-bcaf-c3eb3e4bfd34", ("attachments", "1") }
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;
        private readonly HashSet<string> _tokens = new HashSet<string>();

        public VisionApiServer(int port, string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
        }

        public string Address { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose() => _listener.Close();

        /// <summary>The attachments written for a patient of a practice.</summary>
        public JArray Attachments(string odsCode, string patientId)
        {
            lock (_data) return (JArray)Patient(odsCode, patientId)?["attachments"] ?? new JArray();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                Respond(context);
            }
        }

        private void Respond(HttpListenerContext context)
        {
            int status;
            JToken answer;
            try
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (_data) (status, answer) = Route(context.Request, string.IsNullOrEmpty(body) ? new JObject() : JToken.Parse(body));
            }
            catch (Exception e)
            {
                (status, answer) = (500, Error("SERVER_ERROR", e.Message));
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, JToken) Route(HttpListenerRequest request, JToken body)
        {
            var method = request.HttpMethod;
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (method == "GET" && string.Join("/", path).EndsWith("v1/catalogue")) return (200, Catalogue(request.QueryString["org_id"]));
            if (path.Length < 3 || path[0] != "vision") return (404, Error("NOT_FOUND", "Unknown path"));

            var service = path.Skip(2).ToArray();
            if (service[0] == "session_connections")
            {
                return method == "POST" ? Login(body) : Logout(request.Headers["vision_connection_token"]);
            }
            if (!_tokens.Contains(request.Headers["vision_connection_token"] ?? string.Empty)) return (401, Error("UNAUTHORISED", "A valid vision_connection_token is required"));
            if (request.Headers["x-api-key"] != (string)_data["apiKey"]) return (403, Error("FORBIDDEN", "Invalid API key"));
            if (method == "POST" && service[0] == "masterPatientIndex") return (200, Search(body));
            if (service.Length < 3 || service[0] != "organisations" || _data["organisations"][service[1]] == null) return (400, Error("ORG_NOT_FOUND", "Unknown organisation"));

            var ods = service[1];
            switch (method + " " + service[2])
            {
                case "GET patients": return Demographics(ods, service.Length > 3 ? service[3] : null);
                case "POST directories": return StaffSearch(ods, body);
                case "POST careRecords": return ReadCareRecord(ods, (string)body["patient"]?["id"]);
                case "PATCH careRecords": return Write(ods, body, WriteCareRecord);
                case "PATCH attachments": return Write(ods, body, WriteAttachments);
                default: return (404, Error("NOT_FOUND", "Unknown service"));
            }
        }

        private JObject Catalogue(string odsCode)
        {
            var known = !string.IsNullOrEmpty(odsCode) && _data["organisations"][odsCode] != null;
            var services = Services.Where(s => known ? s.Value.Path != "session_connections" : s.Value.Path == "session_connections" && string.IsNullOrEmpty(odsCode))
                .Select(s => new JObject
                {
                    ["id"] = s.Key,
                    ["version"] = s.Value.Version,
                    ["fqdn"] = Address.TrimEnd('/'),
                    ["basePath"] = "vision",
                    ["invocation-type"] = "aws-standard"
                });
            return new JObject { ["services"] = new JArray(services) };
        }

        private (int, JToken) Login(JToken body)
        {
            var valid = _data["users"].Any(u => (string)u["proxy_user"] == (string)body["proxy_user"] && (string)u["secret"] == (string)body["secret"]);
            if (!valid) return (401, Error("UNAUTHORISED", "Invalid proxy user or secret"));
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new JObject { ["id"] = Guid.NewGuid().ToString(), ["token"] = token });
        }

        private (int, JToken) Logout(string token)
        {
            return _tokens.Remove(token ?? string.Empty) ? (200, new JObject()) : (401, Error("UNAUTHORISED", "Unknown session"));
        }

        private JObject Search(JToken body)
        {
            var nhsNumber = (string)body["identifier"]?["value"];
            var dob = (string)body["dob"];
            var surname = (string)body["surnamePart"];
            var forename = (string)body["forenamePart"];
            var patients = _data["masterPatientIndex"].Where(p =>
                (nhsNumber == null || p["identifiers"].Any(i => (string)i["system"] == NhsNumberSystem && (string)i["value"] == nhsNumber)) &&
                (dob == null || Math.Abs((Date((string)p["dob"]) - Date(dob)).TotalDays) <= 31) &&
                (surname == null || ((string)p["surname"]).StartsWith(surname, StringComparison.OrdinalIgnoreCase)) &&
                (forename == null || ((string)p["forename"]).StartsWith(forename, StringComparison.OrdinalIgnoreCase)));
            return new JObject { ["result_limit_exceeded"] = false, ["patients"] = new JArray(patients) };
        }

        private (int, JToken) Demographics(string odsCode, string patientId)
        {
            var patient = Patient(odsCode, patientId);
            return patient == null ? PatientNotFound(patientId) : (200, new JObject { ["patient_details"] = new JObject { ["patient"] = patient["demographics"] } });
        }

        private (int, JToken) StaffSearch(string odsCode, JToken body)
        {
            var ids = body["ids"]?.Values<string>().ToArray() ?? new string[0];
            var staff = _data["organisations"][odsCode]["staff"].Where(s => ids.Contains((string)s["id"])).ToArray();
            if (staff.Length == 0) return (400, Error("INVALID_STAFF", "Invalid staff id provided"));
            return (200, new JObject { ["system"] = body["system"], ["staff"] = new JArray(staff) });
        }

        private (int, JToken) ReadCareRecord(string odsCode, string patientId)
        {
            var record = (JObject)Patient(odsCode, patientId)?["careRecord"];
            if (record == null) return PatientNotFound(patientId);
            var answer = new JObject { ["source"] = new JObject { ["supplierSystem"] = "Vision" }, ["patient"] = new JObject { ["id"] = patientId } };
            foreach (var list in new[] { "consultations", "items", "problems" }) answer[list] = record[list] ?? new JArray();
            return (200, answer);
        }

        private (int, JToken) Write(string odsCode, JToken body, Action<JObject, JObject> write)
        {
            foreach (var patientWrite in body["patient"] ?? new JArray())
            {
                var patient = Patient(odsCode, (string)patientWrite["id"]);
                if (patient == null) return PatientNotFound((string)patientWrite["id"]);
                foreach (JObject consultation in patientWrite["consultations"] ?? new JArray()) write(patient, consultation);
            }
            return (200, new JObject { ["updateId"] = Guid.NewGuid().ToString() });
        }

        private static void WriteCareRecord(JObject patient, JObject consultation)
        {
            var record = (JObject)(patient["careRecord"] ?? (patient["careRecord"] = new JObject()));
            var consultations = (JArray)(record["consultations"] ?? (record["consultations"] = new JArray()));
            var items = (JArray)(record["items"] ?? (record["items"] = new JArray()));
            var nextId = consultations.Concat(items.Select(i => i.First?.First)).Select(e => int.TryParse((string)e?["id"], out var id) ? id : 0).DefaultIfEmpty(0).Max() + 1;

            var consultId = nextId++;
            consultations.Add(new JObject { ["id"] = consultId.ToString(), ["eventdate"] = consultation["eventdate"], ["category"] = consultation["category"] });
            foreach (JObject written in consultation["items"] ?? new JArray())
            {
                var kind = written.Properties().First(p => ItemKinds.Contains(p.Name));
                var item = new JObject(kind);
                var entry = (JObject)item[kind.Name];
                entry["id"] = (nextId++).ToString();
                entry["consult_id"] = consultId;
                if (entry["eventdate"] == null || entry["eventdate"].Type == JTokenType.Null) entry["eventdate"] = consultation["eventdate"];
                StoreCodesNatively(entry);
                items.Add(item);
            }
        }

        private static void WriteAttachments(JObject patient, JObject consultation)
        {
            var attachments = (JArray)(patient["attachments"] ?? (patient["attachments"] = new JArray()));
            foreach (var item in consultation["items"] ?? new JArray()) attachments.Add(item["attachment"]);
        }

        /// <summary>Codes written without provenance are stored as the record's native codes, as read back later.</summary>
        private static void StoreCodesNatively(JObject entry)
        {
            foreach (var coding in entry.DescendantsAndSelf().OfType<JObject>().Where(o => o["coding"] is JArray codes && codes.Count > 0).ToList())
            {
                var codes = (JArray)coding["coding"];
                if (codes.All(c => c["provenance"] == null)) codes[0]["provenance"] = "native";
                if (coding["text"] == null) coding["text"] = codes[0]["display"];
            }
        }

        private JObject Patient(string odsCode, string patientId) =>
            patientId == null ? null : (JObject)_data["organisations"][odsCode]?["patients"]?[patientId];

        private static (int, JToken) PatientNotFound(string patientId) => (400, Error("PAT_NOT_FOUND", $"Patient {patientId} not found"));

        private static JObject Error(string code, string message) => new JObject { ["code"] = code, ["message"] = message };

        private static DateTime Date(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
