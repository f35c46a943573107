/*
 * Contract for turning patient search results, demographics or a care record into FHIR text, and
 * for parsing FHIR text into a VisionWrite payload.
 */
using Common;

namespace VisionRestApiAdapter
{
    public interface IVisionConverter : IDataConverter
    {
        string ToFhir(PatientSearchResults patientSearchResults, ClinicalSystemSession session);
        string ToFhir(PatientDemographics patient, ClinicalSystemSession session);
        string ToFhir(PatientDemographics patient, CareRecord careRecord, ClinicalSystemSession session);
        VisionWrite FromFhir(string fhir, PatientDemographics patient, string operation);
    }
}
