/*
 * Client for the Vision REST API, built on RestApiWrapper. Reset runs the setup sequence: log out,
 * read the settings, aim the API at the base URL, discover services, log in, load the
 * organisation's catalogue into VisionServices and add headers. Every later call goes through
 * SetService, which re-aims the shared Api at that service's base URL and returns its path. In
 * testing mode, discovery and login are skipped and MockServiceCatalogue is used.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Common;

namespace VisionRestApiAdapter
{
    public class Vision : RestApiWrapper
    {
        /// <summary>
        /// Filled from the settings and by login, and cleared again by Init() whenever Logout runs.
        /// </summary>
        private string _apiKey;
        private string _connectToken;
        private string _orgCode;
        private string _region;
        private readonly string _deviceId;

        /// <summary>
        /// Builds one catalogue entry at a fixed host and base path. Only MockServiceCatalogue uses
        /// it.
        /// </summary>
        private static ApiService MakeApiService(string serviceId, string name, string version = "1") => new ApiService
        {
            id = serviceId,
            description = name,
            version = version,
            fqdn = "https://api.chs-developers.co.uk",
            basePath = "mock-api",
            invocationType = VisionServices.InvocationAws
        };

        /// <summary>
        /// The device id is captured once and sent with every login request.
        /// </summary>
        public Vision(IRestApi visionApi) : base(visionApi) => _deviceId = GetMachineName();

        public Vision(ConnectionSettings connectionSettings, IRestApi visionApi) : this(visionApi) => Reset(connectionSettings);

        /// <summary>
        /// The order matters. Logout must run while the old token and catalogue still exist. Init
        /// must set the region and organisation before discovery. The Login service must be known
        /// before Login runs. BuildHeaders comes last so the new token is included.
        /// </summary>
        public void Reset(ConnectionSettings connectionSettings)
        {
            Logout();
            Init(connectionSettings);
            // Only the exact string "true" enables testing mode.
            var testing = connectionSettings.GetItem("Testing") == "true";
            Api.Reset(connectionSettings.GetItem("BaseUrl"));
            VisionServices.Reset(testing ? null : Discovery(_region));
            if (!testing) { Login(SessionRequest.Create(connectionSettings.GetItem("User"), connectionSettings.GetItem("Secret"), connectionSettings.GetItem("ProductKey"), _deviceId)); }
            VisionServices.Populate(_orgCode, testing ? MockServiceCatalogue : Discovery(_region, _orgCode));
            BuildHeaders();
        }

        /// <summary>
        /// Called from Logout's finally block, so state is cleared even when the logout request
        /// throws.
        /// </summary>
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
            // A missing region defaults to "england".
            if (string.IsNullOrEmpty(_region)) { _region = "england"; }
            _orgCode = connectionSettings.GetItem("OrgCode");
            // By the time this throws, Logout has already cleared the previous session.
            if (string.IsNullOrEmpty(_orgCode)) { throw new ArgumentException("Connection string must contain an organisation code"); }
            _apiKey = connectionSettings.GetItem("ApiKey", "YOUR_API_KEY");
        }

        /// <summary>
        /// With no organisation code, this requests the region-level catalogue, which Reset uses to
        /// find the Login service.
        /// </summary>
        private Catalogue Discovery(string region, string odsCode = null) => Get<Catalogue>("v1/catalogue", new KeyValuePair<string, string>("region", region), new KeyValuePair<string, string>("org_id", odsCode));

        private void Login(SessionRequest body)
        {
            var url = SetService(VisionServices.Login);
            var response = Post<SessionResponse>(url, body);
            // The token is later sent as a header and checked by Logout.
            _connectToken = response.token;
        }

        private void Logout()
        {
            try
            {
                // Skips the request when there was never a login or no services are loaded, as on
                // the first Reset; the finally block still clears state.
                if (_connectToken == null || VisionServices.Count == 0) { return; }
                var url = SetService(VisionServices.Logout);
                Delete(url);
            }
            finally
            {
                Init();
            }
        }

        public PatientSearchResults SearchPatient(PatientSearchBody body)
        {
            var url = SetService(VisionServices.PatientSearch);
            return Post<PatientSearchResults>(url, body);
        }

        public PatientDemographics PatientDemographics(string patientId)
        {
            var url = SetService(VisionServices.PatientDemographics, patientId);
            // Returns null if the response or any nested part of it is missing.
            return Get<PatientDetailsResponse>(url)?.patient_details?.patient;
        }

        public Staff[] SearchStaff(StaffSearchBody body)
        {
            var url = SetService(VisionServices.StaffSearch);
            return Post<StaffSearchResults>(url, body)?.staff;
        }

        public CareRecord ReadCareRecord(GetPatientRecordBody body)
        {
            var url = SetService(VisionServices.CareRecordRead);
            return Post<CareRecord>(url, body);
        }

        /// <summary>
        /// Sends the care record and the attachments as two separate PATCH calls, and skips either
        /// one that is null.
        /// </summary>
        public void WriteCareRecord(VisionWrite visionWrite)
        {
            WriteCareRecord(visionWrite?.CareRecord);
            WriteCareRecord(visionWrite?.Attachments);
        }

        /// <summary>
        /// Changes the shared Api's base URL on each call. The returned path is the service path
        /// plus the optional suffix, such as a patient id.
        /// </summary>
        private string SetService(string serviceId, string append = null)
        {
            var serviceInfo = VisionServices.Info(serviceId);
            Api.Reset(serviceInfo.BaseUrl);
            return $"{serviceInfo.ServicePath}{append}";
        }

        private void WriteCareRecord(CareRecordWrite<CareRecordItem> data)
        {
            if (data == null) { return;}
            var url = SetService(VisionServices.CareRecordPatch);
            Patch(url, data);
        }

        private void WriteCareRecord(CareRecordWrite<AttachmentItem> data)
        {
            if (data == null) { return; }
            var url = SetService(VisionServices.AttachmentsPatch);
            Patch(url, data);
        }

        /// <summary>
        /// Falls back to "unknown" when the machine name cannot be read.
        /// </summary>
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

        /// <summary>
        /// Returns true only for a 400 response whose body contains either marker; any other status
        /// code or body returns false.
        /// </summary>
        protected override bool IgnoreError(HttpStatusCode statusCode, string content) => statusCode == HttpStatusCode.BadRequest && (content.Contains("PAT_NOT_FOUND") || content.Contains("Invalid staff id provided"));

        /// <summary>
        /// Headers were cleared by Init, so they are rebuilt here. In testing mode no token exists,
        /// so only the API key is sent.
        /// </summary>
        private void BuildHeaders()
        {
            Headers.Add("x-api-key", _apiKey);
            if (!string.IsNullOrEmpty(_connectToken)) { Headers.Add("vision_connection_token", _connectToken); }
        }

        /// <summary>
        /// Replaces discovery in testing mode. Patient search and care record write are declared at
        /// version "2", and the rest at "1".
        /// </summary>
        public static Catalogue MockServiceCatalogue = new Catalogue
        {
            services = new[]
                {
                    MakeApiService(VisionServices.PatientSearch, "Search Patient", "2"), 
                    MakeApiService(VisionServices.PatientDemographics, "Get Patient"), 
                    MakeApiService(VisionServices.StaffSearch, "Search Staff"), 
                    MakeApiService(VisionServices.CareRecordRead, "Get Care Record"), 
                    MakeApiService(VisionServices.CareRecordPatch, "Write Care Record", "2"), 
                    MakeApiService(VisionServices.AttachmentsPatch, "Write Attachments"), 
                }
        };
    }
}
