/*
 * Keeps a process-wide registry of Vision API services keyed by service id, storing for each the
 * relative path and the catalogue entry chosen for it. Reset clears the registry and registers the
 * session services. Populate then adds the organisation-scoped services for one organisation code.
 * Info combines the stored entry and path into a base URL and a versioned path.
 */
namespace VisionRestApiAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;

    /// <summary>
    /// Result of Info: where to send a request and whether the chosen entry is Vision hosted.
    /// </summary>
    public struct ServiceInfo
    {
        public string BaseUrl { get; set; } 
        public string ServicePath { get; set; } 
        public bool VisionHosted { get; set; } 
    }

    public static class VisionServices
    {
        public const string InvocationAws = "aws-standard";
        public const string InvocationVision = "vision-hosted";

        public const string Login = "679fd1d2-c84a-4f85-8540-bbc519461d1f";
        public const string Logout = "cbcf2293-b7fe-4e4d-8f76-219ca09ce326";
        public const string PatientSearch = "8d77e294-54a2-401d-85c2-fd497fc6a5c3";
        public const string PatientDemographics = "80080543-f3f6-409e-ac8a-f6e2a371ea9e";
        public const string StaffSearch = "fbc09a16-4da3-41af-afdd-7e3efda82004";
        public const string CareRecordRead = "a6d5c018-6a2d-485c-90fc-270db89800d3";
        public const string CareRecordPatch = "b7cda876-d0d8-4ba0-b068-ae4aa5ec875a";
        public const string AttachmentsPatch = "83c388bd-6ce0-4e20-bcaf-c3eb3e4bfd34";

        private const string SessionPath = "/session_connections";
        private const string PatientSearchPath = "/masterPatientIndex/patientSearch";
        private const string PatientDemographicsPath = "/organisations/{0}/patients/";
        private const string StaffSearchPath = "/organisations/{0}/directories/staffIdSearch";
        private const string CareRecordPath = "/organisations/{0}/careRecords";
        private const string AttachmentsPath = "/organisations/{0}/attachments";
        private static readonly Dictionary<string, string> ServiceFunctions = new Dictionary<string, string>();
        private static readonly Dictionary<string, ApiService> ServiceParams = new Dictionary<string, ApiService>();

        /// <summary>
        /// Number of services registered since the last Reset.
        /// </summary>
        public static int Count => ServiceParams.Count;

        /// <summary>
        /// The registry is cleared before the validity check, so a null or empty catalogue leaves
        /// nothing registered.
        /// </summary>
        public static void Reset(Catalogue catalogue)
        {
            ServiceFunctions.Clear();
            ServiceParams.Clear();
            if (catalogue.Invalid()) return;
            catalogue.services.Add(Login, SessionPath);
            catalogue.services.Add(Logout, SessionPath);
        }

        /// <summary>
        /// Add uses Dictionary.Add, so registering an id that is already present throws
        /// ArgumentException; run Reset first. orgCode fills the {0} of each organisation path, and
        /// the read and patch services share the care record path.
        /// </summary>
        public static void Populate(string orgCode, Catalogue catalogue)
        {
            if (catalogue.Invalid()) return;
            catalogue.services.Add(PatientSearch, PatientSearchPath);
            catalogue.services.Add(PatientDemographics, string.Format(PatientDemographicsPath, orgCode));
            catalogue.services.Add(StaffSearch, string.Format(StaffSearchPath, orgCode));
            catalogue.services.Add(CareRecordRead, string.Format(CareRecordPath, orgCode));
            catalogue.services.Add(CareRecordPatch, string.Format(CareRecordPath, orgCode));
            catalogue.services.Add(AttachmentsPatch, string.Format(AttachmentsPath, orgCode));
        }

        /// <summary>
        /// For example, version "2" and path "/session_connections" give ServicePath
        /// "v2/session_connections". An unregistered id throws InvalidOperationException from
        /// GetService before the path lookup.
        /// </summary>
        public static ServiceInfo Info(string serviceId)
        {
            var service = GetService(serviceId);
            var invocationPart = ServiceFunctions[serviceId];
            return new ServiceInfo
            {
                BaseUrl = BaseUrl(service),
                ServicePath = $"v{service.version}{invocationPart}",
                VisionHosted = service.invocationType == InvocationVision
            };
        }

        private static ApiService GetService(string serviceId)
        {
            try
            {
                return ServiceParams[serviceId];
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"Parameters not found for service ({serviceId})", e);
            }
        }

        /// <summary>
        /// Joins fqdn and basePath with a slash and ensures a trailing slash, so fqdn "host" and
        /// basePath "api" give "host/api/".
        /// </summary>
        private static string BaseUrl(ApiService service)
        {
            var url = $"{service.fqdn}/{service.basePath}";
            return url.EndsWith("/") ? url : url + '/';
        }

        private static bool Invalid(this Catalogue catalogue)
        {
            return catalogue == null || catalogue.services.IsNullOrEmpty();
        }

        /// <summary>
        /// Picks one catalogue entry per id. Entries are sorted by invocation type, with null first
        /// and "aws-standard" before "vision-hosted", then by the highest numeric version. An id
        /// with no entry is skipped and stays unregistered.
        /// </summary>
        private static void Add(this ApiService[] services, string serviceId, string partPath)
        {
            var service = services.Where(s => s.id == serviceId)
                .OrderBy(ServiceInvocationType)
                .ThenByDescending(ServiceVersion)
                .FirstOrDefault();
            if (service == null) return;
            ServiceFunctions.Add(serviceId, partPath);
            ServiceParams.Add(serviceId, service);
        }

        private static string ServiceInvocationType(ApiService service)
        {
            return service?.invocationType;
        }

        private static int ServiceVersion(ApiService service)
        {
            // A missing or non-numeric version counts as 0, so it ranks below any positive
            // version.
            int.TryParse(service?.version, out var version);
            return version;
        }
    }
}
