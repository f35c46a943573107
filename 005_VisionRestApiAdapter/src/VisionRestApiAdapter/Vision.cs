using System;
using System.Collections.Generic;
using System.Net;
using Common;

namespace VisionRestApiAdapter
{
    public class Vision : RestApiWrapper
    {
        private string _apiKey;
        private string _connectToken;
        private string _orgCode;
        private string _region;
        private readonly string _deviceId;

        private static ApiService MakeApiService(string serviceId, string name, string version = "1") => new ApiService
        {
            id = serviceId,
            description = name,
            version = version,
            fqdn = "https://api.chs-developers.co.uk",
            basePath = $"mock-api",
            invocationType = "aws-standard"
        };

        public Vision(IRestApi visionApi) : base(visionApi) => _deviceId = GetMachineName();

        public Vision(ConnectionSettings connectionSettings, IRestApi visionApi) : this(visionApi) => Reset(connectionSettings);

        public void Reset(ConnectionSettings connectionSettings)
        {
            Logout();
            Init(connectionSettings);
            var testing = connectionSettings.GetItem("Testing") == "true";
            Api.Reset(connectionSettings.GetItem("BaseUrl"));
            VisionServices.Reset(testing ? null : Discovery(_region));
            if (!testing) { Login(SessionRequest.Create(connectionSettings.GetItem("User"), connectionSettings.GetItem("Secret"), connectionSettings.GetItem("ProductKey"), _deviceId)); }
            VisionServices.Populate(_orgCode, testing ? MockServiceCatalogue : Discovery(_region, _orgCode));
            BuildHeaders();
        }

        private void Init()
        {
            Headers.Clear();
            _apiKey = null;
            _region = null;
            _orgCode = null;
            _connectToken = null;
        }

        private void Init(ConnectionSettings connectionSettings)
        {
            _region = connectionSettings.GetItem("Region");
            if (string.IsNullOrEmpty(_region)) { _region = "england"; }
            _orgCode = connectionSettings.GetItem("OrgCode");
            if (string.IsNullOrEmpty(_orgCode)) { throw new ArgumentException("Connection string must contain an organisation code"); }
            _apiKey = connectionSettings.GetItem("ApiKey", "YOUR_API_KEY");
        }

        private Catalogue Discovery(string region, string odsCode = null) => Get<Catalogue>("v1/catalogue", new KeyValuePair<string, string>("region", region), new KeyValuePair<string, string>("org_id", odsCode));

        private void Login(SessionRequest body)
        {
            var url = SetService("679fd1d2-c84a-4f85-8540-bbc519461d1f");
            var response = Post<SessionResponse>(url, body);
            _connectToken = response.token;
        }

        private void Logout()
        {
            try
            {
                if (_connectToken == null || VisionServices.Count == 0) { return; }
                var url = SetService("cbcf2293-b7fe-4e4d-8f76-219ca09ce326");
                Delete(url);
            }
            finally
            {
                Init();
            }
        }

        public PatientSearchResults SearchPatient(PatientSearchBody body)
        {
            var url = SetService("8d77e294-54a2-401d-85c2-fd497fc6a5c3");
            return Post<PatientSearchResults>(url, body);
        }

        public PatientDemographics PatientDemographics(string patientId)
        {
            var url = SetService("80080543-f3f6-409e-ac8a-f6e2a371ea9e", patientId);
            return Get<PatientDetailsResponse>(url)?.patient_details?.patient;
        }

        public Staff[] SearchStaff(StaffSearchBody body)
        {
            var url = SetService("fbc09a16-4da3-41af-afdd-7e3efda82004");
            return Post<StaffSearchResults>(url, body)?.staff;
        }

        public CareRecord ReadCareRecord(GetPatientRecordBody body)
        {
            var url = SetService("a6d5c018-6a2d-485c-90fc-270db89800d3");
            return Post<CareRecord>(url, body);
        }

        public void WriteCareRecord(VisionWrite visionWrite)
        {
            WriteCareRecord(visionWrite?.CareRecord);
            WriteCareRecord(visionWrite?.Attachments);
        }

        private string SetService(string serviceId, string append = null)
        {
            var serviceInfo = VisionServices.Info(serviceId);
            Api.Reset(serviceInfo.BaseUrl);
            return $"{serviceInfo.ServicePath}{append}";
        }

        private void WriteCareRecord(CareRecordWrite<CareRecordItem> data)
        {
            if (data == null) { return;}
            var url = SetService("b7cda876-d0d8-4ba0-b068-ae4aa5ec875a");
            Patch(url, data);
        }

        private void WriteCareRecord(CareRecordWrite<AttachmentItem> data)
        {
            if (data == null) { return; }
            var url = SetService("83c388bd-6ce0-4e20-bcaf-c3eb3e4bfd34");
            Patch(url, data);
        }

        private static string GetMachineName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (InvalidOperationException)
            {
                return "unknown";
            }
        }

        protected override bool IgnoreError(HttpStatusCode statusCode, string content) => statusCode == HttpStatusCode.BadRequest && (content.Contains("PAT_NOT_FOUND") || content.Contains("Invalid staff id provided"));

        private void BuildHeaders()
        {
            Headers.Add("x-api-key", _apiKey);
            if (!string.IsNullOrEmpty(_connectToken)) { Headers.Add("vision_connection_token", _connectToken); }
        }

        public static Catalogue MockServiceCatalogue = new Catalogue
        {
            services = new[]
                {
                    MakeApiService("8d77e294-54a2-401d-85c2-fd497fc6a5c3", "Search Patient", "2"), 
                    MakeApiService("80080543-f3f6-409e-ac8a-f6e2a371ea9e", "Get Patient"), 
                    MakeApiService("fbc09a16-4da3-41af-afdd-7e3efda82004", "Search Staff"), 
                    MakeApiService("a6d5c018-6a2d-485c-90fc-270db89800d3", "Get Care Record"), 
                    MakeApiService("b7cda876-d0d8-4ba0-b068-ae4aa5ec875a", "Write Care Record", "2"), 
                    MakeApiService("83c388bd-6ce0-4e20-bcaf-c3eb3e4bfd34", "Write Attachments"), 
                }
        };
    }
}
