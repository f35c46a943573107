// Stand-in for the InPS MIG gateway client (namespace InpsMigPatientGateway) and the gateway server behind it,
// which can't be had here. MigSoapWrapper's Address names a JSON data file (users with their service contexts,
// patients with their records, appointments) that stands in for the gateway: it authenticates users, looks
// patients up by NHS number or by name and birth date, returns detailed records, keeps saved encounters for the
// life of the process and lists appointments between two times.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PatientGateway;

namespace PatientGateway
{
    public class ServiceContext
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public interface IUser
    {
        string UserName { get; set; }
        string Password { get; set; }
        string ServiceContextId { get; set; }
        string ServiceContextName { get; }
        ServiceContext[] ServiceContexts { get; }
        bool IsAuthenticated { get; }
        string Title { get; }
        string Forenames { get; }
        string Surname { get; }
        bool IsClinician { get; }
        bool IsPrescriber { get; }
    }
}

namespace InpsMigPatientGateway
{
    public class GatewayResponseException : Exception
    {
        public GatewayResponseException(string message) : base(message)
        {
        }
    }

    public class GatewayUser : IUser
    {
        public string SystemType { get; set; }
        public string SystemIdentity { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ServiceContextId { get; set; }
        public string ServiceContextName { get; set; }
        public ServiceContext[] ServiceContexts { get; set; }
        public bool IsAuthenticated { get; set; }
        public string Title { get; set; }
        public string Forenames { get; set; }
        public string Surname { get; set; }
        public bool IsClinician { get; set; }
        public bool IsPrescriber { get; set; }
    }

    public interface IMigGatewayService
    {
        IUser Authenticate(IUser user);
        IPatient[] LookupPatient(IUser user, string nhsNumber);
        IPatient[] LookupPatient(IUser user, string surname, string forenames, DateTime dateOfBirth, string postcode);
        IPatientDetail GetDetailedRecord(IUser user, string nhsNumber);
        void SaveEncounter(IUser user, IPatientDetail patientDetail);
        IAppointment[] GetAppointments(IUser user, DateTime from, DateTime to);
    }

    public class MigGateway
    {
        private readonly IMigGatewayService _service;
        private readonly IUser _user;
        private IUser _authenticatedUser;

        public MigGateway(IMigGatewayService service, IUser user)
        {
            _service = service;
            _user = user;
        }

        public IObjectFactory ObjectFactory { get; } = new ObjectFactory();

        private IUser User => _authenticatedUser?.IsAuthenticated == true ? _authenticatedUser : throw new GatewayResponseException("User is not authenticated");

        public IUser Authenticate() => _authenticatedUser = _service.Authenticate(_user);

        public IPatient[] LookupPatient(string nhsNumber) => _service.LookupPatient(User, nhsNumber);

        public IPatient[] LookupPatient(string surname, string forenames, DateTime dateOfBirth, string postcode, bool includeInactive) =>
            _service.LookupPatient(User, surname, forenames, dateOfBirth, postcode);

        public IPatientDetail GetDetailedRecord(string nhsNumber) => _service.GetDetailedRecord(User, nhsNumber);

        public void SaveEncounter(IPatientDetail patientDetail) => _service.SaveEncounter(User, patientDetail);

        public IAppointment[] GetAppointments(DateTime from, DateTime to) => _service.GetAppointments(User, from, to);
    }

    /// <summary>The gateway stand-in: serves the data file named by its address.</summary>
    public class MigSoapWrapper : IMigGatewayService
    {
        private static readonly ConcurrentDictionary<string, GatewayData> Gateways = new ConcurrentDictionary<string, GatewayData>();
        private readonly GatewayData _data;

        public MigSoapWrapper(string serviceName, string address, int maxReceivedMessageSize, int timeoutSeconds)
        {
            _data = Gateways.GetOrAdd(Path.GetFullPath(address), path => JsonConvert.DeserializeObject<GatewayData>(File.ReadAllText(path)));
        }

        public IUser Authenticate(IUser user)
        {
            if (string.IsNullOrEmpty(user.UserName) || string.IsNullOrEmpty(user.Password)) throw new GatewayResponseException("Username and password must be supplied");
            var account = _data.Users.FirstOrDefault(u => string.Equals(u.UserName, user.UserName, StringComparison.OrdinalIgnoreCase) && u.Password == user.Password);
            if (account == null) throw new GatewayResponseException("Login failed");

            var context = account.ServiceContexts.FirstOrDefault(c => c.Id == user.ServiceContextId);
            return new GatewayUser
            {
                UserName = account.UserName,
                ServiceContextId = context?.Id,
                ServiceContextName = context?.Name,
                ServiceContexts = account.ServiceContexts,
                IsAuthenticated = context != null,
                Title = account.Title,
                Forenames = account.Forenames,
                Surname = account.Surname,
                IsClinician = account.IsClinician,
                IsPrescriber = account.IsPrescriber
            };
        }

        public IPatient[] LookupPatient(IUser user, string nhsNumber) =>
            Found(Records(user).Where(r => r.Patient.NhsNumber == nhsNumber?.Replace(" ", string.Empty)).Select(r => r.Patient));

        public IPatient[] LookupPatient(IUser user, string surname, string forenames, DateTime dateOfBirth, string postcode) =>
            Found(Records(user).Select(r => r.Patient).Where(p =>
                StartsWith(p.Surname, surname) && StartsWith(p.Forenames, forenames) && StartsWith(p.Address.Postcode, postcode) &&
                (dateOfBirth == DateTime.MinValue || p.DateOfBirth.Date == dateOfBirth.Date)));

        public IPatientDetail GetDetailedRecord(IUser user, string nhsNumber) => Record(user, nhsNumber);

        public void SaveEncounter(IUser user, IPatientDetail patientDetail)
        {
            var record = Record(user, patientDetail.Patient?.NhsNumber);
            var entries = ((PatientRecord)patientDetail).NewEntries.Cast<Entry>().ToArray();
            lock (record)
            {
                var encounterId = entries.OfType<EncounterEntry>().Select(e => e.Id = NextId(record)).FirstOrDefault();
                foreach (var entry in entries)
                {
                    entry.Id = entry.Id ?? NextId(record);
                    entry.EncounterId = entry is EncounterEntry ? null : encounterId;
                    entry.Clinician = user.UserName;
                    FileEntry(record, entry);
                }
            }
        }

        public IAppointment[] GetAppointments(IUser user, DateTime from, DateTime to)
        {
            var appointments = _data.Appointments.Where(a => a.ServiceContext == user.ServiceContextId && a.AppointmentTime.Value >= from && a.AppointmentTime.Value <= to).ToArray();
            foreach (var appointment in appointments) appointment.Patient = Records(user).FirstOrDefault(r => r.Patient.NhsNumber == appointment.PatientNhsNumber)?.Patient;
            return appointments;
        }

        private IEnumerable<PatientRecord> Records(IUser user) => _data.Patients.Where(r => r.Patient.ServiceContext == user.ServiceContextId);

        private PatientRecord Record(IUser user, string nhsNumber) =>
            Records(user).FirstOrDefault(r => r.Patient.NhsNumber == nhsNumber) ?? throw new GatewayResponseException("Null response");

        private static IPatient[] Found(IEnumerable<IPatient> patients)
        {
            var found = patients.ToArray();
            return found.Length > 0 ? found : throw new GatewayResponseException("Null response");
        }

        private static bool StartsWith(string value, string start) => string.IsNullOrEmpty(start) || (value ?? string.Empty).StartsWith(start, StringComparison.OrdinalIgnoreCase);

        private static string NextId(PatientRecord record) => $"S{record.Saved++}";

        private static void FileEntry(PatientRecord record, Entry entry)
        {
            switch (entry)
            {
                case EncounterEntry encounter: record.Encounters.Add(encounter); break;
                case DiagnosisEntry diagnosis: record.Diagnoses.Add(diagnosis); break;
                case MeasurementEntry measurement: record.JournalEntries.Add(measurement); break;
                case BloodPressureEntry bloodPressure: record.BloodPressures.Add(bloodPressure); break;
                case ImmunisationEntry immunisation: record.Immunisations.Add(immunisation); break;
                case AcuteEntry acute: record.AcutePrescriptions.Add(acute); break;
                case AllergyEntry allergy when allergy.Drug != null: record.DrugAllergies.Add(allergy); break;
                case AllergyEntry allergy: record.NonDrugAllergies.Add(allergy); break;
                default: throw new GatewayResponseException($"Cannot save {entry.GetType().Name}");
            }
        }

        private class GatewayData
        {
            public List<UserAccount> Users { get; set; }
            public List<PatientRecord> Patients { get; set; }
            public List<Appointment> Appointments { get; set; }
        }

        private class UserAccount
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string Title { get; set; }
            public string Forenames { get; set; }
            public string Surname { get; set; }
            public bool IsClinician { get; set; }
            public bool IsPrescriber { get; set; }
            public ServiceContext[] ServiceContexts { get; set; }
        }
    }
}
