/*
 * Turns clinical-system objects (metadata, session, organisation, user, location) into FHIR
 * resources and serializes each one to a JSON string. A session becomes an Other resource whose
 * extensions reference the current user, patient and organisation, and any blank ID is left out. A
 * null input gives an empty string from some methods and null from others. ToOrganization and
 * FromOrgLocation build the resource objects without serializing them, so other code can reuse
 * them.
 */
using System;
using System.Collections.Generic;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir1
{
    public class JsonConverter1 : IDataConverter
    {
        public IClinicalSystemAdapter ClinicalSystemAdapter { get; set; }

        public string FromMetadata(IClinicalSystemMetadata metadata)
        {
            if (metadata == null) return string.Empty;
            // The conformance statement says JSON is the only format and takes its software name
            // and version from the metadata.
            var conformance = new Conformance
            {
                Description = "Clinical System Adapter",
                Publisher = "Example Vendor Software",
                Software = new Conformance.ConformanceSoftwareComponent()
                {
                    Name = metadata.ClinicalSystemName,
                    Version = metadata.ClinicalSystemVersion,
                },
                Format = new[] { "json" }
            };

            return FhirSerializer.SerializeResourceToJson(conformance);
        }

        public string FromSession(IClinicalSystemSession session)
        {
            if (session == null) return string.Empty;

            var resource = new Other()
            {
                Code = new CodeableConcept("https://vendor.example/fhir/other-resource-type", "ACTIVESESSION"),
                Extension = ActiveSessionResourceList(session)
            };
            return FhirSerializer.SerializeResourceToJson(resource);
        }

        static List<Extension> ActiveSessionResourceList(IClinicalSystemSession session)
        {
            var uri = new Uri("http://vendor.example/fhir-extensions/activeSession");
            var resources = new List<Extension>
            {
                ResourceExtension(uri, "#activeUser", FhirResourceReference.Practitioner, session.CurrentUserId),
                ResourceExtension(uri, "#activePatient", FhirResourceReference.Patient, session.CurrentPatientId),
                ResourceExtension(uri, "#Organization", FhirResourceReference.Organization, session.OrganisationId),
            };
            // ResourceExtension returns null for a blank ID, so a session with only a user ID
            // gives a one-item list, and a session with no IDs gives an empty list.
            resources.RemoveAll(item => item == null);
            return resources;
        }

        static Extension ResourceExtension(Uri uri, string urifragment, FhirResourceReference name, string value)
        {
            // An ID that is only whitespace counts as missing, the same as null or empty.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return new Extension
            {
                Url = new Uri(uri, urifragment),
                Value = FhirUtils.CreateNameValueResourceReference(name, value)
            };
        }


        public string FromOrganisation(IOrganisation organisation)
        {
            if (organisation == null) return string.Empty;
            // ToOrganization is declared to return object, so its result is cast back to
            // Organization before it is serialized.
            var resource = ToOrganization(organisation) as Organization;
            return FhirSerializer.SerializeResourceToJson(resource);
        }

        public object ToOrganization(IOrganisation organisation)
        {
            // This method has no null guard, so callers must pass a non-null organisation. A blank
            // name is stored as null rather than as empty text.
            return new Organization()
            {
                Id = organisation.Identifier,
                Identifier = FhirUtils.CreateIdentifierList(
                    "http://www.datadictionary.nhs.uk/data_dictionary/attributes/o/org/organisation_code_de.asp",
                    organisation.NationalCode),
                Name = string.IsNullOrWhiteSpace(organisation.Name) ? null : organisation.Name,
                Address = new List<Address>{FhirUtils.CreateAddress(organisation)},
                Telecom = FhirUtils.CreateTelecomList(organisation),
            };
        }

        public string FromUser(IUser user)
        {
            // Unlike FromSession and FromOrganisation, a null user gives null here, not an empty
            // string.
            if (user == null) return null;
            var resource = FhirUtils.ToPractitioner(user);
            return FhirSerializer.SerializeResourceToJson(resource);
        }

        public string FromLocation(IOrgLocation location)
        {
            var fhirLocation = FromOrgLocation(location);
            // FromOrgLocation already returns null for a null location, and this check makes the
            // method return null instead of serializing nothing.
            if (location == null) return null;
            return FhirSerializer.SerializeResourceToJson(fhirLocation);
        }

        public static Location FromOrgLocation(IOrgLocation location)
        {
            if (location == null) return null;
            return new Location()
            {
                Id = location.Id,
                Identifier = NationalCodeIdentifier(location.Code),
                Name = location.Name,
                Description = location.Description,
                Telecom = FhirUtils.CreateWorkTelecomList(location.Telephone, location.Email, location.Fax),
                Address = FhirUtils.CreateAddress(location)
            };
        }

        static Identifier NationalCodeIdentifier(string code)
        {
            // Only null or empty skips the identifier. A code that is only whitespace still
            // produces one.
            if (string.IsNullOrEmpty(code)) return null;
            return  FhirUtils.CreateIdentifier(code, "NationalCode");
        }
    }
}
