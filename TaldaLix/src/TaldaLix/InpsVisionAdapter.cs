/*
 * Adapts a remote clinical gateway to the adapter interfaces, returning gateway data as strings
 * built by the replaceable Converter. The constructor parses the connection string, builds the
 * converter, creates the gateway service and user, and authenticates at once when a password is
 * configured. Most reads call RequestLogin first, which can ask the host for credentials through
 * RequestLoginDetails and then store the authenticated session and its organisation. The overloads
 * that take headers pass them to the connection settings and then call the matching plain
 * overload. Looked-up patients are cached in the session so AddToPatientRecord can reuse them.
 * Service context IDs from successful logins are stored through FileUtils and offered back in
 * later credential prompts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using AdditionalFhirResources;
using Common;
using InpsMigPatientGateway;
using PatientGateway;
using IUser = PatientGateway.IUser;

namespace TaldaLix
{
    public class InpsVisionAdapter : IClinicalSystemAdapter, IAppointmentAdapter, IClinicalSystemAdapter2, IAppointmentAdapter2
    {
        private const string ServiceContextMruFileName = "serviceContextMru.txt";
        private IMigGatewayService _migGatewayService;
        private MigGateway _migGateway;
        private InpsSession _session;
        private readonly GatewayConnectionStringBuilder _connectionSettings;
        private readonly IClinicalSystemMetadata _metadata;
        /// <summary>
        /// Set only by InitialiseGateway and cleared by InitialiseAdapter; RequestLogin returns at
        /// once while it is true, so a rebuilt adapter must authenticate again.
        /// </summary>
        private bool _loggedIn = false;
        private IUser _user;
        private List<string> _serviceContextMru;

        public IInpsConverter Converter { get; set; }

        /// <summary>
        /// Sorts the backing list in place on every read and returns a copy, so the prompt shows
        /// the IDs alphabetically rather than in order of use.
        /// </summary>
        private string[] ServiceContextMru
        {
            get
            {
                if (_serviceContextMru == null)
                {
                    return new string[0];
                }
                _serviceContextMru.Sort();
                return _serviceContextMru.ToArray();
            }
        }

        /// <summary>
        /// Passing null makes InitialiseAdapter create a MigSoapWrapper from the connection
        /// settings.
        /// </summary>
        public InpsVisionAdapter(string connectionString) : this(connectionString, null)
        {
        }

        /// <summary>
        /// Order matters here: _connectionSettings must exist before the converter and
        /// InitialiseAdapter, which read its Fhir, service and credential values. If a password is
        /// configured, InitialiseAdapter authenticates here, so a gateway error can escape the
        /// constructor.
        /// </summary>
        public InpsVisionAdapter(string connectionString, IMigGatewayService migGatewayService)
        {
            _migGatewayService = migGatewayService;           
            _metadata = new ClinicalSystemMetadata {ClinicalSystemName = "InPS Vision Gateway"};
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // The builder is handed the ConnectionChanged and ResetConverter callbacks.
            _connectionSettings = new GatewayConnectionStringBuilder(settings, ConnectionChanged, ResetConverter);
            Converter = InpsConverter.Create(_connectionSettings.Fhir);
            InitialiseAdapter(migGatewayService);
            MireToModel.RegisterAdditionalTypesWithFhirSerializer();
            LoadServiceContextMru();
            Utils.AsCinicalSystemProfile(Assembly.GetExecutingAssembly().GetName(), InpsConverter.ProfileName);
        }

        public event LoginDetails RequestLoginDetails;

        /// <summary>
        /// A supplied service is kept as the constructor stored it; a null argument always creates
        /// a new MigSoapWrapper. ConnectionChanged calls this with no argument, so an injected
        /// service is replaced then.
        /// </summary>
        protected void InitialiseAdapter(IMigGatewayService migGatewayService = null)
        {
            _loggedIn = false;
            if (migGatewayService == null)
            {
                _migGatewayService = new MigSoapWrapper(_connectionSettings.ServiceName, _connectionSettings.Address, _connectionSettings.MaxReceivedMessageSize, 0);
            }
            _user = new GatewayUser
            {
                SystemType = "MireTo Clinical System Adapter",
                SystemIdentity = Environment.MachineName,
                UserName = _connectionSettings.User,
                Password = _connectionSettings.Password,
                ServiceContextId = _connectionSettings.ServiceContextId
            };
            // With no password no gateway or session is built, and the first RequestLogin has to
            // obtain credentials.
            if (!string.IsNullOrEmpty(_user.Password))
                InitialiseGateway();
        }

        /// <summary>
        /// The organisation is converted once with the current converter and cached in the session
        /// for later demographics and record output. _loggedIn is set last, so if Authenticate or
        /// the conversion throws the adapter stays logged out.
        /// </summary>
        private void InitialiseGateway()
        {
            _migGateway = new MigGateway(_migGatewayService, _user);
            _session = new InpsSession(_migGateway.Authenticate());
            _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
            _loggedIn = true;
        }

        /// <summary>
        /// The session is cleared before ResetConverter so that it skips the organisation
        /// conversion; InitialiseAdapter then rebuilds the service and user and re-authenticates if
        /// a password is set.
        /// </summary>
        private void ConnectionChanged()
        {
            _session = null;
            ResetConverter();
            InitialiseAdapter();
        }

        /// <summary>
        /// Rebuilds the converter from the Fhir setting and reconverts the cached organisation so
        /// it matches the new converter.
        /// </summary>
        private void ResetConverter()
        {
            Converter = InpsConverter.Create(_connectionSettings.Fhir);
            if (_session != null)
            {
                _session.ThisOrganisationAsFhir = Converter.ToOrganization(_session.ThisOrganisation);
            }
        }

        public void Login(bool doNotThrow = false)
        {
            RequestLogin(doNotThrow);
        }

        /// <summary>
        /// Makes up to three attempts. Only gateway errors whose message contains "login failed" or
        /// "username and password must be supplied" (checked case-insensitively) are retried; any
        /// other error is rethrown at once. The third failure is rethrown unless doNotThrow is set,
        /// in which case the method returns still logged out. Each failure message becomes the next
        /// prompt, so after one failed attempt and one success the user sees the gateway's message
        /// once and the loop breaks after saving the service context.
        /// </summary>
        private void RequestLogin(bool doNotThrow = false)
        {
            if (_loggedIn)
            {
                return;
            }
            string message = "Please enter your Vision 360 credentials (email and offline password)";
            for (int tryCount = 0; tryCount < 3; tryCount++)
            {
                try
                {
                    GetLoginDetails(message);
                    InitialiseGateway();
                    SaveServiceContextMru();
                }
                catch (GatewayResponseException e)
                {
                    if (!e.Message.ToLowerInvariant().Contains("login failed") &&
                        !e.Message.ToLowerInvariant().Contains("username and password must be supplied"))
                    {
                        throw;
                    }
                    if (tryCount == 2 && !doNotThrow)
                    {
                        throw;
                    }
                    message = e.Message;
                    continue;
                }
                // Reached only when the attempt did not throw.
                break;
            }
        }

        /// <summary>
        /// With no handler the stored credentials stay as they are, so InitialiseGateway retries
        /// with the configured values. The handler's AdditionalInfo becomes the service context ID,
        /// and the sorted stored IDs are offered under the label "Service context".
        /// </summary>
        private void GetLoginDetails(string message)
        {
            if (RequestLoginDetails == null)
            {
                return;
            }
            var credentials = RequestLoginDetails(message, "Service context", ServiceContextMru);
            _user.UserName = credentials.UserName;
            _user.Password = credentials.Password;
            _user.ServiceContextId = credentials.AdditionalInfo;
        }

        public string Metadata => Converter.FromMetadata(_metadata);

        public string CurrentSession
        {
            get
            {
                RequestLogin();
                return Converter.FromSession(_session);
            }
        }

        /// <summary>
        /// A "Null response" gateway error is treated as no matches and converted as an empty
        /// array; other gateway errors propagate. Unlike the name and date searches, the identifier
        /// is passed on to the converter.
        /// </summary>
        public string FindPatientByIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("A patient NHS number was not provided to FindPatient");
            }
            RequestLogin();
            IPatient[] patients;
            try
            {
                patients = _migGateway.LookupPatient(identifier);
            }
            catch (GatewayResponseException e) when (e.Message == "Null response")
            {
                patients = new IPatient[0];
            }
            return Converter.FromMatchedPatients(patients, identifier);
        }

        public string FindPatientByBirthDate(string birthdate)
        {
            DateTime searchBirthDate = DateUtils.FhirDateToDate(birthdate);
            // DateTime.MinValue is treated as a failed parse.
            if (searchBirthDate == DateTime.MinValue)
            {
                throw new ArgumentException("A valid patient birth date (yyyy-mm-dd) was not provided to FindPatient");
            }
            return DoSearch(null, null, searchBirthDate);
        }

        public string FindPatientByName(string surname, string forenames)
        {
            if (string.IsNullOrEmpty(surname) && string.IsNullOrEmpty(forenames))
            {
                throw new ArgumentException("A patient name was not provided to FindPatient");
            }
            // Passes DateTime.MinValue, the value FindPatientByBirthDate rejects, so a name search
            // carries no real birth date.
            return DoSearch(surname, forenames, DateTime.MinValue);
        }

        private string DoSearch(string surname, string forenames, DateTime dob)
        {
            RequestLogin();
            IPatient[] patients;
            try
            {
                patients = _migGateway.LookupPatient(surname, forenames, dob, null, false);
            }
            catch (GatewayResponseException e) when (e.Message == "Null response")
            {
                patients = new IPatient[0];
            }
            return Converter.FromMatchedPatients(patients, null);
        }

        public string GetPatientDemographics(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("A patient identifier was not provided to GetPatientDemographics");
            }
            // _session is read only after DoGetDemographics has logged in; when no patient
            // matches, null is passed to the converter.
            return Converter.FromPatient(DoGetDemographics(identifier), _session.ThisOrganisationAsFhir);
        }

        /// <summary>
        /// Caches whatever the lookup returns, null included, as the session's current patient. An
        /// empty identifier returns null after logging in.
        /// </summary>
        private IPatient DoGetDemographics(string identifier)
        {
            RequestLogin();
            if (string.IsNullOrEmpty(identifier))
            {
                return null;
            }
            IPatient patient = _migGateway.LookupPatient(identifier).FirstOrDefault();
            _session.SetCachedPatient(patient);
            return patient;
        }

        public string GetPatientRecord(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("A patient identifier was not provided to GetPatientRecord");
            }
            RequestLogin();
            IPatientDetail patientRecord = _migGateway.GetDetailedRecord(identifier);
            // Caches the record's patient so a later AddToPatientRecord can skip a lookup.
            _session.SetCachedPatient(patientRecord.Patient);
            return Converter.FromMedicalRecord(patientRecord, _session.ThisOrganisationAsFhir);
        }

        public string GetAttachment(string binaryId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Tries the session cache first; before any login _session is null and the
        /// null-conditional falls through to DoGetDemographics, which logs in. A null result from
        /// the converter means there is nothing to save, and the method returns silently.
        /// </summary>
        public void AddToPatientRecord(string patientId, string data, string operation = null)
        {
            IPatient patient = _session?.GetCachedPatient(patientId) ?? DoGetDemographics(patientId);

            if (patient == null)
            {
                throw new ArgumentException($"Patient {patientId} not found");
            }
            IPatientDetail patientDetail = Converter.ToMedicalRecord(patient, data, _migGateway.ObjectFactory, operation);
            if (patientDetail == null)
            {
                return;
            }
            RequestLogin();
            _migGateway.SaveEncounter(patientDetail);
        }

        public string GetOrganisation(string identifier)
        {
            RequestLogin();
            // Underscores become hyphens before comparing, so "ABC_123" matches an organisation ID
            // of "ABC-123"; a null identifier stays null and so fails the comparison unless
            // OrganisationId is also null.
            if (identifier?.Replace('_', '-') != _session.OrganisationId)
            {
                throw new ArgumentException("The provided identifier does not match the current organisation");
            }
            return Converter.FromOrganisation(_session.ThisOrganisation);
        }

        public string GetUser(string identifier)
        {
            RequestLogin();
            return Converter.FromUser(_session.GetPractitioner(identifier, false));
        }

        public string GetLocation(string identifier)
        {
            RequestLogin();
            return Converter.FromLocation(_session.GetLocation(identifier));
        }

        public string GetSchedule(string date)
        {
            IAppointment[] appointments = GetAppointmentSession(date);
            // _session is safe to read here because GetAppointmentSession logs in; the current
            // user's string form is passed with the date to the converter.
            return Converter.ToFhirSchedule(appointments, _session.CurrentUser.ToString(), date);
        }

        private IAppointment[] GetAppointmentSession(string date)
        {
            DateTime from = DateUtils.FhirDateToDate(date);
            if (from == DateTime.MinValue)
            {
                throw new ArgumentException("A valid date was not provided to GetAppointmentSession");
            }
            RequestLogin();
            // Adding 1439 minutes gives from plus 23 hours 59 minutes, so the range covers one day
            // up to its last whole minute.
            DateTime to = from.AddMinutes(1439);
            return _migGateway.GetAppointments(from, to);
        }

        public string GetSlot(string availabilityId, string date)
        {
            throw new NotImplementedException("InPS Gateway does not provide empty appointment slots");
        }

        public string GetAppointment(string availabilityId, string date)
        {
            // The first ten characters are read as a yyyy-mm-dd date and the date parameter is not
            // used, so an ID shorter than ten characters is rejected before parsing.
            if (string.IsNullOrWhiteSpace(availabilityId) || availabilityId.Length < 10)
            {
                throw new ArgumentException("Invalid availability ID provided to GetAppointment");
            }
            IAppointment[] appointments = GetAppointmentSession(availabilityId.Substring(0, 10));
            return Converter.ToFhirAppointments(appointments);
        }

        public void PostAppointment(string data)
        {
            throw new NotImplementedException("InPS Gateway cannot create new appointments");
        }

        public void PostSlot(string data)
        {
            throw new NotImplementedException("InPS Gateway cannot update slots");
        }

        /// <summary>
        /// Returns an empty string for every identifier.
        /// </summary>
        public string GetValueSet(string identifier)
        {
            return string.Empty;
        }

        private void LoadServiceContextMru()
        {
            // Reads the stored list under the file name and this class's name.
            _serviceContextMru = new List<string>(FileUtils.LoadUserData(ServiceContextMruFileName, GetType().Name));
        }

        /// <summary>
        /// Saves only after a successful login with a non-empty context ID, and skips IDs already
        /// present, so the file is rewritten only when a new ID is added. Because the
        /// ServiceContextMru getter sorts the list in place, the stored order can be sorted with
        /// the newest ID appended.
        /// </summary>
        private void SaveServiceContextMru()
        {
            if (!_loggedIn || string.IsNullOrEmpty(_user.ServiceContextId))
            {
                return;
            }
            if (_serviceContextMru.Contains(_user.ServiceContextId))
            {
                return;
            }
            _serviceContextMru.Add(_user.ServiceContextId);
            FileUtils.StoreUserData(ServiceContextMruFileName, _serviceContextMru, GetType().Name);
        }

        /// <summary>
        /// Does not check headers and does not log in.
        /// </summary>
        public string GetMetadata(NameValueCollection headers)
        {
            return Metadata;
        }

        /// <summary>
        /// CheckHeaders runs before delegating, so whatever it does to the connection settings
        /// takes effect before the login that the delegated call performs.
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

        public string GetSchedule(string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetSchedule(date);
        }

        /// <summary>
        /// Unlike the other header overloads, this one and the two Post overloads below throw
        /// without checking the headers.
        /// </summary>
        public string GetSlot(string availabilityId, string date, NameValueCollection headers)
        {
            throw new NotImplementedException("InPS Gateway does not provide empty appointment slots");
        }

        public string GetAppointment(string availabilityId, string date, NameValueCollection headers)
        {
            _connectionSettings.CheckHeaders(headers);
            return GetAppointment(availabilityId, date);
        }

        public string PostAppointment(string data, NameValueCollection headers)
        {
            throw new NotImplementedException("InPS Gateway cannot create new appointments");
        }

        public void PostSlot(string data, NameValueCollection headers)
        {
            throw new NotImplementedException("InPS Gateway cannot update slots");
        }

        /// <summary>
        /// Not supported and throws for any input, as does GetChangedPatients.
        /// </summary>
        public string GetAppointments(string patientId, NameValueCollection headers)
        {
            throw new NotImplementedException();
        }

        public string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers)
        {
            throw new NotImplementedException();
        }
    }
}
