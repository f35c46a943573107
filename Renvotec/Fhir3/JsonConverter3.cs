/*
 * Serialises the clinical system's metadata, session, organisation, user and location objects into
 * STU3 resources as JSON, using FhirUtils3 builders. Null input gives an empty string from some
 * methods and null from others.
 */
using System.Collections.Generic;
using Common;
using Hl7.Fhir.Model;

namespace Fhir3
{
    /// <summary>
    /// FHIR STU3 twin of Fhir1.JsonConverter1.
    /// </summary>
    public class JsonConverter3 : IDataConverter
    {
        /// <summary>
        /// A null input returns an empty string. The statement declares FHIR version 3.0.1 and JSON
        /// as the only format.
        /// </summary>
        public string FromMetadata(IClinicalSystemMetadata metadata)
        {
            if (metadata == null) return string.Empty;
            return new CapabilityStatement
            {
                Description = "Clinical System Adapter",
                Publisher = "Example Vendor Software",
                Software = new CapabilityStatement.SoftwareComponent { Name = metadata.ClinicalSystemName, Version = metadata.ClinicalSystemVersion },
                FhirVersion = "3.0.1",
                Format = new[] { "json" }
            }.ToJson();
        }

        public string FromSession(IClinicalSystemSession session)
        {
            if (session == null) return string.Empty;
            // The active session is a Basic resource coded ACTIVESESSION. Its three extensions
            // share one base URL, differ by fragment, and point at the current user, patient and
            // organisation.
            var resource = new Basic { Code = new CodeableConcept(Utils.FhirOtherResourceTypeUrl, "ACTIVESESSION"), Extension = new List<Extension>() };
            resource.AddExtension($"{Utils.FhirExtensionActiveSessionUrl}#activeUser", FhirUtils3.ResourceReference(FhirResourceReference.Practitioner, session.CurrentUserId));
            resource.AddExtension($"{Utils.FhirExtensionActiveSessionUrl}#activePatient", FhirUtils3.ResourceReference(FhirResourceReference.Patient, session.CurrentPatientId));
            resource.AddExtension($"{Utils.FhirExtensionActiveSessionUrl}#Organization", FhirUtils3.ResourceReference(FhirResourceReference.Organization, session.OrganisationId));
            return resource.ToJson();
        }

        public string FromOrganisation(IOrganisation organisation)
        {
            // ToOrganization returns object to fit the interface, so the result is cast back
            // before serialising.
            return organisation == null ? string.Empty : ((Organization)ToOrganization(organisation)).ToJson();
        }

        /// <summary>
        /// The address list always holds one work address, even when all its parts are blank.
        /// </summary>
        public object ToOrganization(IOrganisation organisation)
        {
            return new Organization
            {
                Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcOrganization),
                Id = organisation.Identifier,
                Identifier = FhirUtils3.CreateIdentifierList(Utils.AltOrgIdentifierScheme, organisation.NationalCode),
                Name = Utils.EmptyStringToNull(organisation.Name),
                Address = new List<Address> { FhirUtils3.CreateAddress(organisation.HouseNameOrFlat, organisation.Street, organisation.Locality, organisation.Town, organisation.County, organisation.PostCode, Address.AddressUse.Work) },
                Telecom = FhirUtils3.CreateWorkTelecomList(organisation.Telephone, organisation.Email, organisation.Fax)
            };
        }

        public string FromUser(IUser user)
        {
            // A null user gives null rather than an empty string.
            return user?.ToPractitioner().ToJson();
        }

        public string FromLocation(IOrgLocation location)
        {
            // The address is built inline rather than with CreateAddress, taking its lines
            // straight from the location.
            if (location == null) return null;
            return new Location
            {
                Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcLocation),
                Id = location.Id,
                Identifier = FhirUtils3.CreateIdentifierList(Utils.SiteCodeScheme, location.Code),
                Name = location.Name,
                Description = location.Description,
                Telecom = FhirUtils3.CreateWorkTelecomList(location.Telephone, location.Email, location.Fax),
                Address = new Address
                {
                    Use = Address.AddressUse.Work,
                    Text = location.AddressToString(),
                    Line = location.Lines,
                    City = Utils.EmptyStringToNull(location.Town),
                    District = Utils.EmptyStringToNull(location.County),
                    PostalCode = Utils.EmptyStringToNull(location.Postcode)
                }
            }.ToJson();
        }
    }
}
