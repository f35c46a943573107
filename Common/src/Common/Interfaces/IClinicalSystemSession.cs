using System.Security.Principal;

namespace Common
{
    /// <summary>
    /// Defines properties for a non-Fhir Session response text.
    /// </summary>
    public interface IClinicalSystemSession
    {
        /// <summary>
        /// All three ids are plain strings. Nothing here requires them to be set.
        /// </summary>
        string CurrentUserId { get; }

        string CurrentPatientId { get; }

        string OrganisationId { get; }
    }
}
