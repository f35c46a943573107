/*
 * Read-only view of a site or location record, with contact details and an address split into
 * lines, town, county and postcode.
 */
namespace Common
{
    /// <summary>
    /// Defines properties for non-Fhir Site/Location response text
    /// </summary>
    public interface IOrgLocation
    {
        string Id { get; }

        string Code { get; }

        string Name { get; }

        string Description { get; }

        string Telephone { get; }

        string Email { get; }

        string Fax { get; }

        string[] Lines { get; }

        string Town { get; }

        string County { get; }

        string Postcode { get; }

        /// <summary>
        /// Renders the address as one string; each implementation sets the format.
        /// </summary>
        string AddressToString();
    }
}
