using com.mireto.pyrusium.contracts;

namespace Common
{
    /// <summary>
    /// Defines a method for converting a non-Fhir clinical system to another format.
    /// </summary>
    public interface IDataConverter
    {
        string FromMetadata(IClinicalSystemMetadata metadata);

        string FromSession(IClinicalSystemSession session);

        string FromOrganisation(IOrganisation organsiation);

        string FromUser(IUser user);

        string FromLocation(IOrgLocation location);

        /// <summary>
        /// Unlike the other members this returns object, so callers must cast the result.
        /// </summary>
        object ToOrganization(IOrganisation organisation);
    }
}
