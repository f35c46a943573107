/*
 * Holds a practitioner's name, contact details, identifiers and role, and classifies a free-text
 * role and codes into a PractitionerRole. Identifiers are kept per label, and the first non-empty
 * value for a label wins. Name parts are joined with spaces and trimmed, both for display and for
 * deriving Id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common
{
  public class User : IUser
  {
    private readonly Dictionary<string, string> _identifier;

    public string Id { get; set; }

    public KeyValuePair<string, string>[] Identifiers
    {
      // ToArray builds a new array on each call, so callers cannot change the stored identifiers
      // through it.
      get { return _identifier.ToArray(); }
    }

    public string Guid { get; set; }

    public string Title { get; set; }

    public string Forenames { get; set; }

    public string Surname { get; set; }

    public string Telephone { get; set; }

    public string Email { get; set; }

    public string Fax { get; set; }

    public PractitionerRole Role { get; set; }

    public KeyValuePair<string, string>? CodedRole { get; private set; }

    public IOrganisation Organisation { get; set; }

    public User()
    {
      _identifier = new Dictionary<string, string>();
    }

    public void AddIdentifier(string label, string value)
    {
      // A value of "0" counts as no identifier; a second value for a label already present is
      // ignored, not overwritten.
      if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(value) || value == "0")
      {
        return;
      }

      if (_identifier.ContainsKey(label))
      {
        return;
      }

      _identifier.Add(label, value);
    }

    public void SetRole(string code, string description)
    {
      var codedRole = !string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(description)
        ? new KeyValuePair<string, string>(code, description)
        : (KeyValuePair<string, string>?) null;

      CodedRole = codedRole;
    }

    public void SetFirstAndMiddleNames(string firstName, string middleNames)
    {
      // A null or empty middle name leaves no trailing space, e.g. "Ann" and null give "Ann".
      Forenames = $"{firstName} {middleNames}".Trim();
    }

    public void SetIdentifierFromName()
    {
      // Title "Dr", Forenames "Ann Marie" and Surname "Lee" give Id "Dr_Ann_Marie_Lee"; an empty
      // Forenames leaves two inner spaces and so a double underscore.
      Id = ToString().Replace(' ', '_');
    }

    public override string ToString()
    {
      return $"{Title} {Forenames} {Surname}".Trim();
    }

    public static PractitionerRole GetPractitionerRole(string role, string nationalCode = null, string gmcCode = null)
    {
      var lowerCaseRole = role == null ? string.Empty : role.ToLowerInvariant();

      if (gmcCode == "0")
      {
        gmcCode = null;
      }

      // Checks run in order: a doctor role text, or a national code starting with G, S or Z, wins
      // over a nurse role. A gmcCode other than "0" makes a Doctor only when neither of those
      // matched.
      if (IsDoctor(lowerCaseRole) || IsGpCode(nationalCode))
      {
        return PractitionerRole.Doctor;
      }

      if (IsNurse(lowerCaseRole))
      {
        return PractitionerRole.Nurse;
      }

      return string.IsNullOrEmpty(gmcCode) ? PractitionerRole.None : PractitionerRole.Doctor;
    }

    private static bool IsDoctor(string role)
    {
      // This matches "gp" anywhere in the lower-cased role, so "gp registrar" counts as a doctor.
      return !string.IsNullOrWhiteSpace(role) && (role.Contains("gp") || role == "general medical practitioner");
    }

    private static bool IsGpCode(string nationalCode)
    {
      if (string.IsNullOrEmpty(nationalCode))
      {
        return false;
      }

      nationalCode = nationalCode.ToUpperInvariant();
      return nationalCode.StartsWith("G") || nationalCode.StartsWith("S") || nationalCode.StartsWith("Z");
    }

    private static bool IsNurse(string role)
    {
      return !string.IsNullOrWhiteSpace(role) && role.Contains("nurse");
    }
  }
}
