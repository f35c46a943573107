namespace Common
{
    /// <summary>
    /// Defines properties for Fhir metadata
    /// </summary>
    public interface IClinicalSystemMetadata
    {
        /// <summary>
        /// The version is held as text, so no numeric ordering is implied.
        /// </summary>
        string ClinicalSystemName { get; }

        string ClinicalSystemVersion { get; }
    }
}
