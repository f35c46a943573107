/*
 * Read-only view of an organisation record: a name, an address split from house name or flat down
 * to postcode, and telephone, email and fax contacts.
 */
using System;

namespace Common
{
    /// <summary>
    /// Defines properties for non-Fhir Organisation response text
    /// </summary>
    public interface IOrganisation
    {
        /// <summary>
        /// NationalCode, Identifier and Guid are separate members, and implementations decide how
        /// they relate.
        /// </summary>
        string NationalCode { get; }

        string Identifier { get; }

        string Guid { get; }

        string Name { get; }

        string HouseNameOrFlat { get; }

        string Street { get; }

        string Locality { get; }

        string Town { get; }

        string County { get; }

        string PostCode { get; }

        string Telephone { get; }

        string Email { get; }

        string Fax { get; }
    }
}
