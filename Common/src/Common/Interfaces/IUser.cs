/*
 * Read-only view of a clinical system user, with name, contact details, role and owning
 * organisation.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Defines properties for non-Fhir User response text
    /// </summary>
    public interface IUser
    {
        string Id { get; }

        /// <summary>
        /// Identifiers are key-value pairs, so one user can carry several.
        /// </summary>
        KeyValuePair<string, string>[] Identifiers { get; }

        string Guid { get; }

        string Title { get; }

        string Forenames { get; }

        string Surname { get; }

        string Telephone { get; }

        string Email { get; }

        string Fax { get; }

        PractitionerRole Role { get; }

        /// <summary>
        /// Nullable, so a user may have no coded role alongside the Role enum.
        /// </summary>
        KeyValuePair<string, string>? CodedRole { get; }

        IOrganisation Organisation { get; }
    }
}
