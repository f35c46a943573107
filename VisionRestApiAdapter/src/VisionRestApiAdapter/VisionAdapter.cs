/*
 * Adapts the Vision REST API to the clinical system adapter interfaces: each public call connects
 * lazily, queries the Vision client and returns a string built by the current converter. One
 * VisionSession is shared by all calls. It holds the organisation and a cache of staff looked up
 * while reading patients, and it is passed to the converter when output is built.
 * ConnectionSettings receives two callbacks that drop or rebuild this state. Overloads that take
 * headers run CheckHeaders and then delegate to the header-less versions.
 */
namespace VisionRestApiAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data.Common;
    using Common;

    public class VisionAdapter : IClinicalSystemAdapter, IClinicalSystemAdapter2
    {
        /// <summary>
        /// Reassigned by ResetConverter, so each call reads the current instance rather than
        /// keeping a copy.
        /// </summary>
        public IVisionConverter Converter { get; set; }

        private readonly Vision _vision;
        /// <summary>
        /// Null until Connect runs, and null again after ConnectionChanged; the CacheStaffInfo
        /// overloads use it without connecting, so they depend on their callers having connected
        /// first.
        /// </summary>
        private VisionSession _session;
        private readonly IClinicalSystemMetadata _metadata;
        private readonly ConnectionSettings _connectionSettings;

        public VisionAdapter(string connectionString) : this(connectionString, null)
        {
        }

        public VisionAdapter(string connectionString, IRestApi visionApi)
        {
            _metadata = new ClinicalSystemMetadata { ClinicalSystemName = "Vision Rest API", ClinicalSystemVersion = "1.0.0" };
            var csb = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // ConnectionChanged and ResetConverter are handed over as callbacks, so the settings
            // object can trigger them.
            _connectionSettings = new ConnectionSettings(csb, ConnectionChanged, ResetConverter, SystemType.VisionRestApi);
            // Built here as well, so Metadata works before any connection exists.
            Converter = VisionConverter.Create(_connectionSettings);

            _vision = new Vision(visionApi);
            AdditionalFhirResources.MireToModel.RegisterAdditionalTypesWithFhirSerializer();

            Utils.AsCinicalSystemProfile(System.Reflection.Assembly.GetExecutingAssembly().GetName(), VisionConverter.ProfileName);
        }

        public event LoginDetails RequestLoginDetails;

        /// <summary>
        /// Dropping the session makes the next Connect build a new one from the current OrgCode
        /// item; the client is reset and the converter rebuilt straight away.
        /// </summary>
        private void ConnectionChanged()
        {
            _session = null;
            _vision.Reset(_connectionSettings);
            ResetConverter();
        }

        /// <summary>
        /// VisionConverter.Create both picks the converter and rewrites its static coding fields,
        /// so an existing session's organisation is converted again with the new instance.
        /// </summary>
        private void ResetConverter()
        {
            Converter = VisionConverter.Create(_connectionSettings);
            if (_session != null)
            {
                _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
            }
        }

        /// <summary>
        /// Builds the session at most once per connection: the client is reset with the settings
        /// before the session is created from the OrgCode item, and the organisation's FHIR form is
        /// computed up front.
        /// </summary>
        private void Connect()
        {
            if (_session != null)
            {
                return;
            }

            _vision.Reset(_connectionSettings);
            _session = new VisionSession(_connectionSettings.GetItem("OrgCode"));
            _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
        }

        public string Metadata => Converter.FromMetadata(_metadata);

        public string CurrentSession
        {
            get
            {
                Connect();
                return Converter.FromSession(_session);
            }
        }

        public string FindPatientByIdentifier(string identifier)
        {
            return DoSearch(identifier, null, null, null);
        }

        public string FindPatientByBirthDate(string birthdate)
        {
            return DoSearch(null, birthdate, null, null);
        }

        public string FindPatientByName(string surname, string forename)
        {
            return DoSearch(null, null, surname, forename);
        }

        /// <summary>
        /// Each public finder sets just one criterion. When the assembled body reports IsEmpty, no
        /// request is sent and the converter receives null results.
        /// </summary>
        private string DoSearch(string identifier, string dob, string surname, string forename)
        {
            Connect();
            var searchBody = new PatientSearchBody
            {
                dob = Utils.EmptyStringToNull(dob),
                surnamePart = Utils.UpperCaseOrNull(surname),
                forenamePart = Utils.UpperCaseOrNull(forename),
                identifier = PatientSearchBody.CreateNhsIdentifier(identifier)
            };
            var searchResults = searchBody.IsEmpty() ? null : _vision.SearchPatient(searchBody);
            return Converter.ToFhir(searchResults, _session);
        }

        public string GetPatientDemographics(string patientId)
        {
            return Converter.ToFhir(GetPatient(patientId, "GetPatientDemographics"), _session);
        }

        /// <summary>
        /// Shared by the three patient operations; fn only names the caller in the exception
        /// message. Staff listed as registered and usual GP are looked up before returning, so the
        /// session holds them when the converter runs. A null result from the client is returned as
        /// null.
        /// </summary>
        private PatientDemographics GetPatient(string patientId, string fn)
        {
            if (string.IsNullOrEmpty(patientId))
            {
                throw new ArgumentException($"A patient identifier was not provided to {fn}");
            }

            Connect();
            var demographics = _vision.PatientDemographics(patientId);
            CacheStaffInfo(demographics?.registeredgp_id);
            CacheStaffInfo(demographics?.usualgp_id);
            return demographics;
        }

        private void CacheStaffInfo(HashSet<string> practitioners)
        {
            if (practitioners.IsNullOrEmpty()) return;

            foreach (var practitioner in practitioners)
            {
                CacheStaffInfo(practitioner);
            }
        }

        /// <summary>
        /// Sends one staff search for a user the session does not already report as known, then
        /// adds every returned staff entry as a user.
        /// </summary>
        private void CacheStaffInfo(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            if (_session.IsKnownUser(userId)) return;
            var searchBody = StaffSearchBody.Create(new[] { userId });
            var staff = _vision.SearchStaff(searchBody);
            if (staff == null) return;
            foreach (var info in staff)
            {
                _session.AddUser(_session.ToUser(info));
            }
        }

        /// <summary>
        /// The demographics read supplies the date of birth for the record request. If the body's
        /// patient part is empty, no read is made and a null record is converted. Practitioners
        /// named in the record are cached after the GP lookups done by GetPatient.
        /// </summary>
        public string GetPatientRecord(string patientId)
        {
            var demographics = GetPatient(patientId, "GetPatientRecord");
            var recordBody = new GetPatientRecordBody(patientId, demographics?.dob);
            var record = recordBody.patient.IsEmpty() ? null : _vision.ReadCareRecord(recordBody);
            CacheStaffInfo(record?.Practitioners);
            return Converter.ToFhir(demographics, record, _session);
        }

        public string GetAttachment(string binaryId)
        {
            throw new NotSupportedException("Attachments are not supported");
        }

        /// <summary>
        /// Reading the patient first checks the id and connects. The converter then turns the FHIR
        /// data into a patch against those demographics before it is written.
        /// </summary>
        public void AddToPatientRecord(string patientId, string data, string operation = null)
        {
            var demographics = GetPatient(patientId, "AddToPatientRecord");
            var patch = Converter.FromFhir(data, demographics, operation);
            _vision.WriteCareRecord(patch);
        }

        /// <summary>
        /// Only the session's own organisation can be fetched; the identifier must equal
        /// OrganisationId under ordinal, case-sensitive comparison, or an ArgumentException is
        /// thrown.
        /// </summary>
        public string GetOrganisation(string identifier)
        {
            Connect();
            if (identifier != _session.OrganisationId)
            {
                throw new ArgumentException("The provided identifier does not match the current organisation");
            }

            return Converter.FromOrganisation(_session.ThisOrganisation);
        }

        public string GetUser(string identifier)
        {
            Connect();
            return Converter.FromUser(_session.GetPractitioner(identifier, false));
        }

        public string GetLocation(string identifier)
        {
            Connect();
            return Converter.FromLocation(_session.GetLocation(identifier));
        }

        /// <summary>
        /// Returns an empty string for any identifier without contacting Vision.
        /// </summary>
        public string GetValueSet(string identifier)
        {
            return string.Empty;
        }

        /// <summary>
        /// Headers are not checked here.
        /// </summary>
        public string GetMetadata(NameValueCollection headers)
        {
            return Metadata;
        }

        /// <summary>
        /// Each overload from here on runs CheckHeaders before delegating to the matching method
        /// above.
        /// </summary>
        public string GetCurrentSession(NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return CurrentSession;
        }

        public string FindPatientByIdentifier(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByIdentifier(identifier);
        }

        public string FindPatientByBirthDate(string birthdate, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByBirthDate(birthdate);
        }

        public string FindPatientByName(string surname, string forenames, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return FindPatientByName(surname, forenames);
        }

        public string GetPatientDemographics(string patientId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetPatientDemographics(patientId);
        }

        public string GetPatientRecord(string patientId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetPatientRecord(patientId);
        }

        /// <summary>
        /// The headers are checked first, but the call still ends in NotSupportedException.
        /// </summary>
        public string GetAttachment(string binaryId, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetAttachment(binaryId);
        }

        public void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            AddToPatientRecord(patientId, data, operation);
        }

        public string GetOrganisation(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetOrganisation(identifier);
        }

        public string GetUser(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetUser(identifier);
        }

        public string GetLocation(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetLocation(identifier);
        }

        public string GetValueSet(string identifier, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetValueSet(identifier);
        }

        /// <summary>
        /// Throws without checking the headers.
        /// </summary>
        public string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers)
        {
            throw new NotSupportedException("Changed patient queries are not supported");
        }
    }
}
