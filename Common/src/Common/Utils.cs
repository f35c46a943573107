/*
 * Gathers shared constants and static helpers. The constants are URLs for FHIR extensions,
 * profiles, code systems and identifier schemes. The helpers include a registry of bundle profile
 * URLs built from assembly names, null-tolerant parsing and string helpers that return null rather
 * than empty values, and XML serialisation. There is also an encoding of a resource id together
 * with a patient id into one path-safe string, which DecodePatientAndId splits back apart. The
 * profile registry is static state shared by all callers: AsMainProfile and AsCinicalSystemProfile
 * set it and GetProfiles reads it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Common
{
  public static class Utils
  {
    public enum PrescriptionType
    {
      RepeatMaster,
      RepeatIssue,
      Acute
    }

    private const string BaseFhirUrl = "http://fhir.vendor.example/";
    /// <summary>
    /// These extension URLs are BaseFhirUrl with a name appended, so changing BaseFhirUrl moves all
    /// of them together.
    /// </summary>
    public const string CodeListExtension = BaseFhirUrl + "codeList";
    public const string DrugListExtension = BaseFhirUrl + "drugList";
    public const string ReviewExtension = BaseFhirUrl + "review";
    public const string NotesExtension = BaseFhirUrl + "notes";
    public const string DocumentNameExtension = BaseFhirUrl + "documentName";
    public const string PatientTypeExtension = BaseFhirUrl + "currentPatientType";
    public const string RegistrationStatusExtension = BaseFhirUrl + "currentRegistrationStatus";
    public const string RegistrationPeriodExtension = BaseFhirUrl + "currentRegistrationPeriod";
    public const string PrescriptionTypeExtension = BaseFhirUrl + "prescriptionType";
    public const string PrescriptionLastIssueExtension = BaseFhirUrl + "lastIssueDate";
    public const string ObservationGroupExtension = BaseFhirUrl + "observationGroup";
    public const string ProblemStatusExtension = BaseFhirUrl + "problemStatus";
    public const string AllergyTypeExtension = BaseFhirUrl + "allergyType";
    public const string AnnotationExtension = BaseFhirUrl + "annotation";
    public const string SlotIdenfifierExtension = BaseFhirUrl + "slotIdentifier";
    public const string ActiveProblemExtension = BaseFhirUrl + "activeProblem";
    public const string AppointmentStatus = BaseFhirUrl + "appointmentStatus";
    public const string AsTextExtension = BaseFhirUrl + "asText";
    public const string Unkown = "Unknown";
    public const string BundleProfile = BaseFhirUrl + "bundle/";
    public const string FhirOtherResourceTypeUrl = "https://platform.example/fhir/other-resource-type";
    public const string FhirExtensionActiveSessionUrl = "http://platform.example/fhir-extensions/activeSession";
    public const string DiagnosticServicesCodeSystem = "http://hl7.org/fhir/v2/0074";
    public const string ObservationInterpretationCodeSystem = "http://hl7.org/fhir/v2/0078";
    public const string ObservationInterpretationCodeSystem3 = "http://hl7.org/fhir/STU3/valueset-observation-interpretation.html";
    public const string CareConnectGpcRegistrationDetailsExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-RegistrationDetails-1";
    public const string CareConnectRegistrationTypeCodeSystem = "https://fhir.nhs.uk/STU3/CodeSystem/CareConnect-RegistrationType-1";
    public const string CareConnectGpcDateRecordedExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-DateRecorded-1";
    public const string CareConnectGpcNhsNumberVerificationScheme = "https://fhir.nhs.uk/STU3/CodeSystem/CareConnect-NHSNumberVerificationStatus-1";
    public const string CareConnectGpcNhsNumberVerificationExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-NHSNumberVerificationStatus-1";
    public const string CareConnectGpcRepeatInfoExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-MedicationRepeatInformation-1";
    public const string CareConnectGpcPrescriptionTypeExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-CareConnect-GPC-PrescriptionType-1";
    public const string CareConnectGpcPrescriptionTypeScheme = "https://fhir.nhs.uk/STU3/CodeSystem/CareConnect-PrescriptionType-1";
    public const string AssociatedEncounterExtension = "http://hl7.org/fhir/StructureDefinition/encounter-associatedEncounter";

    public const string CareConnectGpcOrganization = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Organization-1";
    public const string CareConnectGpcPractitioner = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Practitioner-1";
    public const string CareConnectGpcPatient = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Patient-1";
    public const string CareConnectGpcCondition = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Condition-1";
    public const string CareConnectGpcObservation = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Observation-1";
    public const string CareConnectGpcImmunization = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Immunization-1";
    public const string CareConnectGpcMedication = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Medication-1";
    public const string CareConnectGpcMedicationRequest = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-MedicationRequest-1";
    public const string CareConnectGpcLocation = "https://fhir.nhs.uk/STU3/StructureDefinition/CareConnect-GPC-Location-1";

    public const string ParticipationTypeScheme = "http://hl7.org/fhir/v3/ParticipationType";

    public const string DrugAllergyTypeDisplay = "Drug allergy";
    public const string NonDrugAllergyTypeDisplay = "Non drug allergy";

    public const string PatientIdentifierScheme = "https://fhir.nhs.uk/Id/nhs-number";
    public const string AltPatientIdentifierScheme = "http://fhir.nhs.net/Id/nhs-number";
    public const string OldNhsIdentifierScheme = "http://www.datadictionary.nhs.uk/data_dictionary/attributes/n/nhs/nhs_number_de.asp";
    public const string OldChiIdentifierScheme = "https://www.datadictionary.nhs.uk/data_dictionary/attributes/c/com/community_health_index_number_de.asp";

    public const string SiteCodeScheme = "https://fhir.nhs.uk/Id/ods-site-code";
    public const string AltOrgIdentifierScheme = "http://fhir.nhs.net/Id/ods-organization-code";

    #region Profiles
    /// <summary>
    /// Maps a profile name to one bundle profile URL. TryAdd keeps the first registration, so a
    /// later one for the same name is ignored. The concurrent dictionary lets registration and
    /// lookup run from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ClinicalSystemProfiles = new ConcurrentDictionary<string, string>();
    private static string _mainProfile;

    public static void AsMainProfile(this AssemblyName assemblyName)
    {
      if (assemblyName == null)
      {
        return;
      }

      // Unlike the clinical system profiles, a later call replaces the main profile.
      _mainProfile = assemblyName.ToProfile();
    }

    public static void AsCinicalSystemProfile(this AssemblyName assemblyName, string profileName)
    {
      if (assemblyName == null || string.IsNullOrEmpty(profileName))
      {
        return;
      }

      ClinicalSystemProfiles.TryAdd(profileName, assemblyName.ToProfile());
    }

    public static void ClearProfiles()
    {
      _mainProfile = null;
      ClinicalSystemProfiles.Clear();
    }

    private static string ToProfile(this AssemblyName assemblyName)
    {
      return $"{BundleProfile}{assemblyName.Name}_{assemblyName.Version.ToString(2)}";
    }

    /// <summary>
    /// The main profile, when set, always comes first, followed by at most one clinical system
    /// profile matched by profileName; an unknown name returns the main profile alone.
    /// </summary>
    public static List<string> GetProfiles(string profileName = null)
    {
      var profiles = new List<string>();

      if (_mainProfile != null)
      {
        profiles.Add(_mainProfile);
      }

      if (string.IsNullOrEmpty(profileName))
      {
        return profiles;
      }

      string value;

      if (ClinicalSystemProfiles.TryGetValue(profileName, out value))
      {
        profiles.Add(value);
      }

      return profiles;
    }
    #endregion Profiles

    #region Type Conversions
    public static int? NullableInt(string intStr)
    {
      if (string.IsNullOrWhiteSpace(intStr))
      {
        return null;
      }

      int value;

      // int.TryParse uses the current culture and fails on overflow, so "42" gives 42 while "abc"
      // or "99999999999" give null.
      if (!int.TryParse(intStr, out value))
      {
        return null;
      }

      return value;
    }

    public static decimal? NullableDecimal(string decStr)
    {
      if (string.IsNullOrWhiteSpace(decStr))
      {
        return null;
      }

      decimal value;

      // decimal.TryParse reads the number with the current culture, so which decimal separator is
      // accepted depends on it; a failed parse gives null.
      if (!decimal.TryParse(decStr, out value))
      {
        return null;
      }

      return value;
    }

    public static string ToNonZeroString(this int? value)
    {
      // Both null and 0 give null, so 5 becomes "5" but 0 becomes null.
      if (!value.IsNonZero())
      {
        return null;
      }

      return value.ToString();
    }

    public static bool IsNonZero(this int? value)
    {
      return value.HasValue && value.Value != 0;
    }
    #endregion Type Conversions

    #region Strings
    public static string CreateGuid()
    {
      return Guid.NewGuid().ToString();
    }

    public static string PrefixWithNewLine(this string str)
    {
      if (string.IsNullOrWhiteSpace(str))
      {
        return null;
      }

      // Leading CR and LF characters are removed before exactly one Environment.NewLine is
      // prepended, so repeated calls do not stack blank lines; blank input gives null.
      return Environment.NewLine + str.TrimStart('\n', '\r');
    }

    public static string ToMaxLength(this string str, int length)
    {
      if (str == null || str.Length <= length)
      {
        return str;
      }

      return str.Substring(0, length);
    }

    public static string AddLabel(this string value, string label)
    {
      // "5".AddLabel("Dose") gives "Dose: 5"; an empty or null value gives null rather than a bare
      // label.
      return !string.IsNullOrEmpty(value) ? $"{label}: {value}" : null;
    }

    public static IEnumerable<string> GetStringAsArray(this string item)
    {
      return string.IsNullOrWhiteSpace(item) ? null : new[] {item};
    }

    public static string SeparatedStrings(string separator, params string[] list)
    {
      // Only null and empty entries are dropped, so whitespace-only strings still appear between
      // separators; with no items left the result is an empty string.
      var items = list.Where(s => !string.IsNullOrEmpty(s));
      return string.Join(separator, items);
    }

    public static string CommaStrings(params string[] list)
    {
      var comma = SeparatedStrings(", ", list);
      // Unlike SeparatedStrings, an all-empty list gives null instead of an empty string.
      return !string.IsNullOrEmpty(comma) ? comma : null;
    }

    public static string EmptyStringToNull(this string item)
    {
      return string.IsNullOrWhiteSpace(item) ? null : item;
    }

    public static string UpperCaseOrNull(this string item)
    {
      return string.IsNullOrWhiteSpace(item) ? null : item.ToUpperInvariant();
    }

    public static T DeserialiseXml<T>(string xml)
    {
      var stringReader = new StringReader(xml);
      var settings = new XmlReaderSettings();
      // CloseInput makes disposing the XmlReader also close the StringReader; malformed XML, or
      // XML that does not match T, makes Deserialize throw.
      settings.CloseInput = true;

      using (var xmlReader = XmlReader.Create(stringReader, settings))
      {
        var serializer = new XmlSerializer(typeof (T));
        return (T) serializer.Deserialize(xmlReader);
      }
    }

    public static string SerialiseObjectToXml(object obj)
    {
      if (obj == null)
      {
        return null;
      }

      using (var writer = new StringWriter())
      {
        // The runtime type is used, not the declared one, and writing through a StringWriter gives
        // an XML declaration with encoding utf-16.
        var serializer = new XmlSerializer(obj.GetType());
        serializer.Serialize(writer, obj);
        writer.Flush();
        return writer.ToString();
      }
    }

    public static string GetValueOrNull(this Dictionary<string, string> dictionary, string key)
    {
      if (dictionary == null || string.IsNullOrEmpty(key))
      {
        return null;
      }

      string value;
      // On a missing key TryGetValue leaves value null, and that null is returned.
      dictionary.TryGetValue(key, out value);
      return value;
    }

    public static bool IsExactType<T>(this object obj)
    {
      // The runtime type is compared exactly, so an instance of a subclass of T gives false.
      return obj != null && obj.GetType() == typeof (T);
    }

    public static bool IsNullOrEmpty<T>(this ICollection<T> list)
    {
      return (list?.Count ?? 0) == 0;
    }

    public static void AddItem<T>(this ICollection<T> list, T item)
    {
      // Add item if not NULL
      if (item == null)
      {
        return;
      }

      // For a non-nullable value type T the null test above is never true, so values such as 0 are
      // always added.
      list.Add(item);
    }

    public static bool MatchesNhsNumber(this string s, string nhsNumber)
    {
      // A null nhsNumber matches anything. Otherwise only spaces are removed from s before an
      // exact compare, so "123 456 7890" matches "1234567890", but a null s does not.
      return nhsNumber == null || s?.Replace(" ", string.Empty) == nhsNumber;
    }

    public static string FirstWord(this string s)
    {
      if (string.IsNullOrWhiteSpace(s))
      {
        return null;
      }

      // Only a space counts as a separator, not a tab, and a string with a leading space gives an
      // empty first word.
      var separatorIndex = s.IndexOf(" ", StringComparison.Ordinal);
      return separatorIndex > -1 ? s.Substring(0, separatorIndex) : s; // If no separator everything is a word!
    }

    public static int ItemCount(this ICollection collection)
    {
      return collection?.Count ?? 0;
    }

    public static int ToInt(this decimal? decimalValue)
    {
      const int intMax = int.MaxValue;
      const int intMin = int.MinValue;

      if (!decimalValue.HasValue)
      {
        return 0;
      }

      // Values at or beyond the int range are clamped, e.g. 30000000000 gives int.MaxValue. Inside
      // the range decimal.ToInt32 truncates toward zero, so 2.7 gives 2 and -2.7 gives -2.
      if (decimalValue >= intMax)
      {
        return int.MaxValue;
      }

      if (decimalValue <= intMin)
      {
        return int.MinValue;
      }

      return decimal.ToInt32(decimalValue.Value);
    }

    /// <summary>
    ///   Tries to get the nth element of a given atray.
    /// </summary>
    /// <typeparam name="T">The type of the array element.</typeparam>
    /// <param name="array">The array.</param>
    /// <param name="index">The array index of the element to retrieve.</param>
    /// <returns>The nth element of a given array or default(T) if any errors.</returns>
    public static T TryGetElement<T>(this T[] array, int index)
    {
      if (array == null || index < 0 || index >= array.Length)
      {
        return default(T);
      }

      return array[index];
    }

    public static bool IsValidRole(KeyValuePair<string, string>? role, out string key, out string value)
    {
      key = null;
      value = null;

      // The out values stay null unless the role is present and both its key and its value are
      // non-empty.
      if (role == null)
      {
        return false;
      }

      if (string.IsNullOrEmpty(role.Value.Key) || string.IsNullOrEmpty(role.Value.Value))
      {
        return false;
      }

      key = role.Value.Key;
      value = role.Value.Value;
      return true;
    }

    public static string OrDefaultComment(this string text, string defaultComment = "_")
    {
      // Null or empty text is replaced by defaultComment, which is "_" unless given;
      // whitespace-only text is kept.
      return !string.IsNullOrEmpty(text) ? text : defaultComment;
    }

    /// <summary>
    ///   Joins the non-null or empty strings between commas. If empty, returns NULL.
    /// </summary>
    /// <param name="arr">array of strings</param>
    /// <returns>all non-empty strings joined between commas or NULL</returns>
    public static string JoinStrings(params string[] arr)
    {
      // An array counts here as an ICollection<string>, so a null or zero-length argument returns
      // null before any joining.
      if (arr.IsNullOrEmpty())
      {
        return null;
      }

      var result = string.Join(", ", arr.Where(s => !string.IsNullOrEmpty(s)));
      return !string.IsNullOrEmpty(result) ? result : null;
    }

    public static string StripGuid(this string guid)
    {
      // "{AB-CD}" gives "ABCD": only braces at the ends are trimmed, while hyphens anywhere are
      // removed.
      return string.IsNullOrEmpty(guid)
        ? guid
        : guid.Trim('{', '}').Replace("-", string.Empty);
    }

    /// <summary>
    /// Produces patientId, then '-', then the id in URL-safe Base64. patientId should contain no
    /// '-', because DecodePatientAndId takes everything before the first '-' as the patient id.
    /// </summary>
    public static string EncodeWithPatientId(this string id, string patientId)
    {
      Guid guid;
      var isGuid = Guid.TryParse(id, out guid);
      // A parsable GUID is encoded from its 16 binary bytes, in Guid.ToByteArray order, rather
      // than from its text, which shortens the result; any other id is encoded from its UTF-8
      // bytes.
      var idBytes = isGuid ? guid.ToByteArray() : Encoding.UTF8.GetBytes(id);
      // Swapping '+' and '/' for '-' and '_' gives the URL-safe Base64 alphabet, so the result
      // fits a path segment; a '-' this adds is harmless because the decoder splits only at the
      // first '-'. Sixteen bytes encode to 24 characters ending in "==", so a GUID becomes 22
      // characters after trimming, while a 16-byte text id keeps "==" as the marker the decoder
      // checks.
      var pathSegmentId = Convert.ToBase64String(idBytes).Replace('+', '-').Replace('/', '_');
      // a text id as long as a GUID keeps its padding, so that it decodes as text
      return $"{patientId}-{(isGuid || idBytes.Length != 16 ? pathSegmentId.TrimEnd('=') : pathSegmentId)}";
    }

    /// <summary>
    /// Reverses EncodeWithPatientId and returns { patientId, id }. Null input is treated as empty
    /// and gives two empty strings. Input with no '-' gives an empty patient id and the input
    /// unchanged as the id.
    /// </summary>
    public static string[] DecodePatientAndId(this string encodedStr)
    {
      if (encodedStr == null)
      {
        encodedStr = string.Empty;
      }

      var result = encodedStr.Split(new[] {'-'}, 2);
      if (result.Length == 1) // If not found, return no patientId and original as ID
      {
        return new[] {string.Empty, result[0]};
      }

      var base64 = result[1].Replace('-', '+').Replace('_', '/');
      // The padded flag must be read before padding is restored below, because a trailing '=' in
      // the input is the only sign that a 16-byte id was text rather than a GUID.
      var padded = base64.EndsWith("=");
      if (base64.Length % 4 != 0)
      {
        // Restores the padding EncodeWithPatientId trimmed, e.g. a 22-character GUID encoding gets
        // "==" added to make 24 characters.
        base64 += new string('=', 4 - (base64.Length % 4));
      }

      // This call sits outside the try, so a suffix that is not valid Base64 throws a
      // FormatException to the caller.
      var bytes = Convert.FromBase64String(base64);

      try
      {
        // new Guid(bytes) throws unless there are exactly 16 bytes, so any other length falls to
        // the catch and decodes as UTF-8 text. An unpadded 16-byte id comes back as an upper-case
        // braced GUID, not necessarily in the form it was given.
        var guid = new Guid(bytes);
        result[1] = padded ? Encoding.UTF8.GetString(bytes) : guid.ToString("B").ToUpper();
      }
      catch (Exception)
      {
        result[1] = Encoding.UTF8.GetString(bytes);
      }

      return result;
    }

    public static string BinaryJson(string id, string base64, string contentType = "application/binary")
    {
      // The id, content type and Base64 are inserted verbatim with no JSON escaping, so they must
      // not contain quotes or backslashes.
      return @"{""resourceType"":""Binary"",""id"":""%ID%"",""contentType"":""%MIME%"",""content"":""%BASE64%""}"
        .Replace("%ID%", id).Replace("%MIME%", contentType).Replace("%BASE64%", base64);
    }

    public static Uri ResourceReferenceAsUri(this string value, FhirResourceReference resourceType)
    {
      // The result is a relative Uri of the form type/id, e.g. Patient/123 when resourceType
      // prints as Patient.
      return new Uri(ResourceReferenceAsString(value, resourceType), UriKind.Relative);
    }

    public static string ResourceReferenceAsString(this string value, FhirResourceReference resourceType)
    {
      return $"{resourceType}/{value}";
    }
    #endregion Strings
  }
}
