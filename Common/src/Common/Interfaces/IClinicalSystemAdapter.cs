using System.Collections.Specialized;
using com.mireto.pyrusium.contracts;

namespace Common
{
    /// <summary>
    /// Methods return raw response text. Parsing is left to the caller.
    /// </summary>
    public interface IClinicalSystemAdapter
    {
        /// <summary>
        /// Retrieves the metadata response text.
        /// </summary>
        string Metadata { get; }

        /// <summary>
        /// Retrieves the current session response text.
        /// </summary>
        /// <remarks>
        /// Allows us to say what clinical system user is logged in
        /// Can't rely of the logged in "Organization" being there
        /// </remarks>
        string CurrentSession { get; }

        /// <summary>
        /// Each lookup takes its criteria as plain strings and returns the response text unparsed.
        /// </summary>
        string FindPatientByIdentifier(string identifier);

        string FindPatientByBirthDate(string birthdate);

        string FindPatientByName(string surname, string forenames);

        /// <summary>
        /// Fetches the patient demographics response text.
        /// </summary>
        /// <remarks>
        /// For Fhir specific endpoints, this returns a Patient Fhir resource. 
        /// For non-Fhir specific endpoints, we convert the patient's record to an Xml string.
        /// </remarks>
        string GetPatientDemographics(string patientId);

        /// <summary>
        /// Converts and fetches the patient record response text.
        /// </summary>
        string GetPatientRecord(string patientId);

        /// <summary>
        /// Retrieves the response text for a Fhir Binary (Attachment) resource.
        /// </summary>
        string GetAttachment(string binaryId);

        /// <summary>
        /// Adds to the patient record.
        /// </summary>
        /// <param name="operation">For Fhir specific PUT endpoints, we also pass operation to distinguish between Replace (e.g. for an Observation resource) and Append (e.g. for a Byte[] such as a fhir Binary/Media attachments)</param>
        void AddToPatientRecord(string patientId, string data, string operation = null);

        /// <summary>
        /// Retrieves the organisation response text.
        /// </summary>
        /// <remarks>
        /// For Fhir specific endpoints, this returns an Organization Fhir resource. 
        /// For non-Fhir specific endpoints, we convert an IOrganisation to an Xml string.
        /// </remarks>
        string GetOrganisation(string identifier);

        /// <summary>
        /// Retrieves the user response text.
        /// </summary>
        /// <remarks>
        /// For Fhir specific endpoints, this returns a Practitioner Fhir resource. 
        /// For non-Fhir specific endpoints, we convert an IUser to an Xml string.
        /// </remarks>
        string GetUser(string identifier);

        /// <summary>
        /// Retrieves the site response text.
        /// </summary>
        /// <remarks>
        /// For Fhir specific endpoints, this returns a Location Fhir resource. 
        /// For non-Fhir specific endpoints, we convert an IOrgLocation to an Xml string.
        /// </remarks>
        string GetLocation(string identifier);

        /// <summary>
        /// Retrieves the list of allowable values for a coded code response text.
        /// </summary>
        /// <remarks>
        /// For Fhir specific endpoints, this returns a ValueSet Fhir resource. 
        /// For non-Fhir specific endpoints, we convert the result to an Xml string.
        /// </remarks>
        string GetValueSet(string identifier);

        /// <summary>
        /// Called when login is required. Responds with a <see cref="LoginCredentials"/> object.
        /// </summary>
        event LoginDetails RequestLoginDetails;
    }

    /// <summary>
    /// Header-passing form of IClinicalSystemAdapter. Metadata and CurrentSession become methods so
    /// headers can be supplied.
    /// </summary>
    public interface IClinicalSystemAdapter2
    {
        string GetMetadata(NameValueCollection headers);

        string GetCurrentSession(NameValueCollection headers);

        string FindPatientByIdentifier(string identifier, NameValueCollection headers);

        string FindPatientByBirthDate(string birthdate, NameValueCollection headers);

        string FindPatientByName(string surname, string forenames, NameValueCollection headers);

        string GetPatientDemographics(string patientId, NameValueCollection headers);

        string GetPatientRecord(string patientId, NameValueCollection headers);

        string GetAttachment(string binaryId, NameValueCollection headers);

        /// <summary>
        /// Unlike the first interface, operation has no default here, so callers must pass it, even
        /// as null.
        /// </summary>
        void AddToPatientRecord(string patientId, string data, string operation, NameValueCollection headers);

        string GetOrganisation(string identifier, NameValueCollection headers);

        string GetUser(string identifier, NameValueCollection headers);

        string GetLocation(string identifier, NameValueCollection headers);

        string GetValueSet(string identifier, NameValueCollection headers);

        /// <summary>
        /// lastUpdated is passed as a string, with no format enforced by this signature.
        /// demographicsOnly narrows what the response holds.
        /// </summary>
        string GetChangedPatients(string lastUpdated, bool demographicsOnly, NameValueCollection headers);

        /// <summary>
        /// LoginDetails returns a value. With several subscribers, raising the event yields only
        /// the last handler's credentials.
        /// </summary>
        event LoginDetails RequestLoginDetails;
    }
}
