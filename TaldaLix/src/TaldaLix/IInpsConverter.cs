/*
 * Declares string conversions for patient-gateway patients, medical records and appointments,
 * extending the shared data converter contract.
 */
namespace TaldaLix
{
    public interface IInpsConverter : Common.IDataConverter
    {
        string FromMatchedPatients(PatientGateway.IPatient[] matchedPatients, string checkMatchesNhsNumber);
        string FromPatient(PatientGateway.IPatient patient, object thisOrganisation);
        string FromMedicalRecord(PatientGateway.IPatientDetail patientDetail, object thisOrganisation);

        /// <summary>
        /// Unlike the other members declared here, this turns string data into a gateway object,
        /// with the factory and operation string supplied by the caller.
        /// </summary>
        PatientGateway.IPatientDetail ToMedicalRecord(
            PatientGateway.IPatient patient,
            string data,
            PatientGateway.IObjectFactory objectFactory,
            string operation);

        /// <summary>
        /// User and date arrive as plain strings.
        /// </summary>
        string ToFhirSchedule(PatientGateway.IAppointment[] appointments, string user, string date);

        string ToFhirAppointments(PatientGateway.IAppointment[] appointments);
    }
}
