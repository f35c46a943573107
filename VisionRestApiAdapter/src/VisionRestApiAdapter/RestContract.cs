/*
 * Defines the JSON request bodies and response shapes exchanged with a clinical REST API,
 * serialised with Newtonsoft.Json, which maps each property by its name unless a JsonProperty
 * attribute overrides it. Request bodies are patient search, patient record retrieval and staff
 * search. Responses cover search results, demographics, staff and care record entries.
 * VisionIdentifier pairs a system with a value, and VisionBase looks identifiers up by system.
 * VisionCode and VisionCoding carry coded concepts in several schemes. Some property setters
 * normalise incoming values as they are deserialised, and CareRecordItem exposes whichever of its
 * typed entries is populated through one base-typed property.
 */
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisionRestApiAdapter
{
    #region JSON Request and Response parameters

    #region Common Data Structures

    /// <summary>
    /// Identifier for a Kairos entity
    /// </summary>
    public class VisionIdentifier
    {
        /// <summary>
        /// FHIR system (e.g. NHS number) that defines identifier type
        /// </summary>
        public string system { get; set; }

        /// <summary>
        /// Value of identifier
        /// </summary>
        public string value { get; set; }

        /// <summary>
        /// Returns null instead of an identifier when value is null or empty, so callers such as
        /// VisionOrganisation.Create can end up with a null element in an identifiers array.
        /// </summary>
        public static VisionIdentifier Create(string system, string value)
        {
            return string.IsNullOrEmpty(value)
                ? null
                : new VisionIdentifier
                {
                    system = system,
                    value = value
                };
        }
    }
    #endregion

    #region Patient Search

    /// <summary>
    /// Search criteria body, also used as the patient part of GetPatientRecordBody and as the base
    /// of CareRecordPatient.
    /// </summary>
    public class PatientSearchBody
    {
        // Currently Kairos only supports one identifier
        /// <summary>
        /// Kairos identifier
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// FHIR identifiers
        /// </summary>
        public VisionIdentifier identifier { get; set; }

        /// <summary>
        /// Date of birth. Fuzzy matching is used.
        /// Date must match to within a month.
        /// </summary>
        /// <example>'1967-10-26'</example>
        public string dob { get; set; }

        /// <summary>
        /// Surname. Fuzzy matching is used
        /// </summary>
        public string surnamePart { get; set; }

        /// <summary>
        /// Forename. Fuzzy matching is used
        /// </summary>
        public string forenamePart { get; set; }

        /// <summary>
        /// True only when all five criteria are null or empty. For example, a body with only dob
        /// "1967-10-26" is not empty.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(surnamePart) && string.IsNullOrEmpty(forenamePart)
                   && string.IsNullOrEmpty(dob) && identifier == null && string.IsNullOrEmpty(id);
        }

        /// <summary>
        /// Wraps an NHS number as an identifier under Utils.AltPatientIdentifierScheme. Through
        /// VisionIdentifier.Create it returns null for a null or empty number.
        /// </summary>
        public static VisionIdentifier CreateNhsIdentifier(string nhsNumber)
        {
            return VisionIdentifier.Create(Utils.AltPatientIdentifierScheme, nhsNumber);
        }
    }
    #endregion

    #region Get Patient Record

    /// <summary>
    /// The order of the coding array is the priority order in which the service should pick code
    /// schemes.
    /// </summary>
    public class ApiCodingSystem
    {
        /// <summary>
        /// Requested coding systems
        /// Coding systems should be listed in order of highest fidelity first
        /// </summary>
        public VisionIdentifier[] coding { get; set; }
    }

    public class GetPatientRecordBody
    {
        /// <summary>
        /// Patient identifiers
        /// </summary>
        public PatientSearchBody patient { get; set; }

        /// <summary>
        /// Placeholder for filter parameters
        /// Currently not used
        /// </summary>
        public object filter { get; set; }

        /// <summary>
        /// Coding systems (in order of priority) in which to return data
        /// </summary>
        public ApiCodingSystem requestedCodingSystems { get; set; }

        /// <summary>
        /// Specify internal patient id
        /// </summary>
        /// <param name="id">Patient id</param>
        /// <param name="dob">Patient DOB in FHIR format</param>
        public GetPatientRecordBody(string id, string dob)
        {
            // The patient is identified by internal id and dob only. The name parts and identifier
            // stay null.
            patient = new PatientSearchBody
            {
                id = id,
                dob = dob
            };

            // A plain object has no public members, so Newtonsoft serialises this as an empty JSON
            // object rather than omitting the filter or sending null.
            filter = new object();

            // Read2 is listed before SNOMED, so Read2 is the preferred scheme and SNOMED the
            // fallback. Only system is set on each entry, and the value of each stays null.
            requestedCodingSystems = new ApiCodingSystem()
            {
                coding = new[]
                {
                    new VisionIdentifier { system = VisionCode.Read2Scheme },
                    new VisionIdentifier { system = VisionCode.SnomedScheme },
                }
            };
        }
    }
    #endregion

    #region Staff Search

    public class StaffSearchBody
    {
        public const string StaffIdSystem = "http://belvelia.co.uk/id/local-staff-id";

        /// <summary>
        /// Systems to which supplied identifiers belong
        /// </summary>
        public string system { get; set; }

        /// <summary>
        /// Staff identifiers to include
        /// These will only be those between start and end
        /// </summary>
        public string[] ids { get; set; }

        /// <summary>
        /// Additional data to include
        /// We are interested in staff codes
        /// </summary>
        public string[] additionalResponseData { get; set; }

        /// <summary>
        /// The ids are sent as given, with system fixed to StaffIdSystem. The
        /// additionalResponseData entry "allIdentifiers" asks for every identifier of each staff
        /// member to be returned, so callers can read them through VisionBase.GetIdentifier.
        /// </summary>
        public static StaffSearchBody Create(string[] staffIds)
        {
            return new StaffSearchBody
            {
                ids = staffIds,
                system = StaffIdSystem,
                additionalResponseData = new[] { "allIdentifiers" },
            };
        }
    }

    #endregion

    #endregion

    #region JSON Data Structures

    #region Common data types

    /// <summary>
    /// System and code container
    /// </summary>
    public class VisionCode
    {
        /// <summary>
        /// Computed once, when the type is initialised, from CodeScheme.PreferredFhirScheme. The
        /// system getter and the scheme lists in GetPatientRecordBody and CreateMulti compare
        /// against or reuse this string.
        /// </summary>
        public static readonly string Read2Scheme = CodeScheme.PreferredFhirScheme("READ2");

        public static readonly string SnomedScheme = CodeScheme.PreferredFhirScheme("SNOMED");

        public const string PickList = "http://belvelia.co.uk/picklist";

        public const string Gemscript = "urn:oid:2.16.840.1.113883.2.1.6.15";

        public const string SnomedUk = "urn:oid:2.16.840.1.113883.2.1.3.2.4.15";

        /// <summary>
        /// Backing field that keeps the system exactly as it was set. Only the getter maps it.
        /// </summary>
        private string _system;

        public string system
        {
            // Reading system turns SnomedUk into SnomedScheme, so a code built by CreateSnomedUk
            // is serialised and compared as SnomedScheme. For example, after CreateSnomedUk("123",
            // "X"), system returns SnomedScheme while _system still holds SnomedUk.
            get { return _system == SnomedUk ? SnomedScheme : _system; }
            set { _system = value; }
        }
        public string code { get; set; }
        public string display { get; set; }
        public string descriptionId { get; set; }
        public string provenance { get; set; }

        /// <summary>
        /// Builds a code in the PickList system. VisionCoding.Create(code, display) uses it for the
        /// fixed lookup values such as "SED001".
        /// </summary>
        public static VisionCode CreatePickList(string code, string display)
        {
            return Create(PickList, code, display);
        }

        public static VisionCode CreateGemScript(string code, string display)
        {
            return Create(Gemscript, code, display);
        }

        public static VisionCode CreateSnomedUk(string code, string display, string descId = null)
        {
            return Create(SnomedUk, code, display, descId);
        }

        /// <summary>
        /// Central factory used by the scheme-specific helpers. descId fills descriptionId and
        /// stays null by default.
        /// </summary>
        public static VisionCode Create(string system, string code, string display, string descId = null)
        {
            return new VisionCode()
            {
                system = system,
                code = code,
                display = display,
                descriptionId = descId
            };
        }
    }

    /// <summary>
    /// Code(s) representation of a single concept
    /// </summary>
    public class VisionCoding
    {
        /// <summary>
        /// Provenance value that marks a code derived from another scheme. CreateMulti sets it, and
        /// TranslatedCode searches for it.
        /// </summary>
        public const string Translated = "translated";

        /// <summary>
        /// Provenance value that marks the code in the entry's own scheme. NativeCode searches for
        /// it.
        /// </summary>
        public const string Native = "native";

        public const string Diagnosis = "Diagnosis";

        /// <summary>
        /// Shared pick-list instance. Every reference to ConsultationOther, OperatorEquals and
        /// QualifierNormal returns the same object rather than a new one.
        /// </summary>
        public static VisionCoding ConsultationOther = Create("COT015", "Other");

        /// <summary>
        /// Keys are lower case because Category lowercases its argument before the lookup.
        /// </summary>
        private static readonly Dictionary<string, VisionCoding> Categories = new Dictionary<string, VisionCoding>
        {
            {"symptom", Create("SED001", "Symptom")},
            {"examination", Create("SED002", "Examination")},
            {"diagnosis", Create("SED003", "Diagnosis")},
            {"intervention", Create("SED004", "Intervention")},
            {"management", Create("SED005", "Management")},
            {"administration", Create("SED006", "Administration")},
            {"presenting", Create("SED007", "Presenting complaint")}
        };

        public static VisionCoding OperatorEquals = Create("OPR003", "=");

        public static VisionCoding QualifierNormal = Create("TST003", "Normal");

        public VisionCode[] coding { get; set; }

        public string text { get; set; }

        /// <summary>
        /// Maps a category word to its pick-list coding, case-insensitively. For example,
        /// "Diagnosis" becomes "diagnosis" and yields SED003. Null, empty or unknown words return
        /// null.
        /// </summary>
        public static VisionCoding Category(string category)
        {
            if (string.IsNullOrEmpty(category))
            {
                return null;
            }

            // TryGetValue leaves visionCoding null when the key is missing, so no separate branch
            // is needed.
            Categories.TryGetValue(category.ToLowerInvariant(), out var visionCoding);
            return visionCoding;
        }

        /// <summary>
        /// Produces a coding with exactly one code in the given scheme.
        /// </summary>
        public static VisionCoding Create(string scheme, string code, string display, string descId = null)
        {
            return new VisionCoding
            {
                coding = new[] { VisionCode.Create(scheme, code, display, descId) }
            };
        }

        /// <summary>
        /// Two-argument overload that always uses the PickList scheme. It is how the fixed lookup
        /// codes in this file are built.
        /// </summary>
        public static VisionCoding Create(string code, string display)
        {
            return new VisionCoding
            {
                coding = new[] { VisionCode.CreatePickList(code, display) }
            };
        }

        /// <summary>
        /// Holds two codes for the same drug, Gemscript first and then SnomedUk, both with the same
        /// display. The second reads back with system SnomedScheme through VisionCode's getter.
        /// </summary>
        public static VisionCoding CreateDrug(string gemscript, string snomed, string display, string text = null)
        {
            return new VisionCoding
            {
                coding = new[] { VisionCode.CreateGemScript(gemscript, display), VisionCode.CreateSnomedUk(snomed,display) },
                text = text
            };
        }

        /// <summary>
        /// Display of the first code only. It is null when coding or its first element is null.
        /// </summary>
        public string FirstDisplayValue => coding?[0]?.display;

        /// <summary>
        /// Free text wins over the code display. For example, text "Chest pain" is returned even if
        /// the first display differs, and with empty text the first display is used.
        /// </summary>
        public string Description => string.IsNullOrEmpty(text) ? FirstDisplayValue : text;

        /// <summary>
        /// Empty only when there is neither text nor any code.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(text) && coding.IsNullOrEmpty();

        /// <summary>
        /// Builds a Read2 code marked Native and a SNOMED code marked Translated, with no displays.
        /// NativeCode and TranslatedCode later pick them apart by provenance.
        /// </summary>
        public static VisionCoding CreateMulti(string read2, string snomed, string text)
        {
            return new VisionCoding
            {
                coding = new[]
                {
                    new VisionCode { system = VisionCode.Read2Scheme, code = read2, provenance = Native },
                    new VisionCode { system = VisionCode.SnomedScheme, code = snomed, provenance = Translated }
                },
                text = text
            };
        }

        /// <summary>
        /// First code whose provenance is exactly Native, or null if none matches. It reads coding
        /// directly, without a null check.
        /// </summary>
        public VisionCode NativeCode
        {
            get
            {
                return coding.FirstOrDefault(careRecordCode => careRecordCode.provenance == Native);
            }
        }

    /// <summary>
    /// First code whose provenance is exactly Translated, or null if none matches. Like NativeCode,
    /// it enumerates coding directly.
    /// </summary>
    public VisionCode TranslatedCode
    {
        get
        {
            return coding.FirstOrDefault(careRecordCode => careRecordCode.provenance == Translated);
        }
    }
}

/// <summary>
/// Base class for most REST entities
/// </summary>
public class VisionBase
{
    public string id { get; set; }
    public VisionIdentifier[] identifiers { get; set; }

    /// <summary>
    /// Returns the value of the first identifier whose system matches exactly, or null when there
    /// are no identifiers, no system or no match.
    /// </summary>
    public string GetIdentifier(string system)
    {
        if (identifiers.IsNullOrEmpty() || string.IsNullOrEmpty(system))
        {
            return null;
        }

        return identifiers
            .Where(visionIdentifier => visionIdentifier.system == system)
            .Select(visionIdentifier => visionIdentifier.value)
            .FirstOrDefault();
    }
}

/// <summary>
/// Organisation
/// </summary>
public class VisionOrganisation : VisionBase
{
    public string name { get; set; }

    /// <summary>
    /// Compares the organisation's identifier under Utils.AltOrgIdentifierScheme with orgCode using
    /// string equality. If the organisation has no such identifier and orgCode is null, the
    /// comparison is null == null and returns true.
    /// </summary>
    public bool IsOrgCode(string orgCode)
    {
        return GetIdentifier(Utils.AltOrgIdentifierScheme) == orgCode;
    }

    /// <summary>
    /// The code becomes both id and the AltOrgIdentifierScheme identifier, so IsOrgCode(code)
    /// matches the result. For an empty code, the identifiers array holds a single null element.
    /// </summary>
    public static VisionOrganisation Create(string code, string name)
    {
        return new VisionOrganisation()
        {
            id = code,
            identifiers = new[] { VisionIdentifier.Create(Utils.AltOrgIdentifierScheme, code) },
            name = name
        };
    }
}

/// <summary>
/// Ties a patient to one organisation, carrying the patient's id local to that organisation.
/// </summary>
public class OrganisationLink
{
    public VisionOrganisation organisation { get; set; }
    public string patientIdAtOrganisation { get; set; }
}

public class PatientSearchResult : VisionBase
{
    public string title { get; set; }
    public string forename { get; set; }
    public string surname { get; set; }
    public string dob { get; set; }
    public VisionCode sex { get; set; }
    public string postcode { get; set; }
    public VisionCode regStatus { get; set; }
    public OrganisationLink[] organisationLinks { get; set; }

    /// <summary>
    /// Patient id at the first linked organisation that passes IsOrgCode(orgCode). It returns null
    /// with no links or no matching link.
    /// </summary>
    public string LocalId(string orgCode)
    {
        if (!organisationLinks.IsNullOrEmpty())
        {
            return organisationLinks
                .Where(organisationLink => organisationLink.organisation.IsOrgCode(orgCode))
                .Select(organisationLink => organisationLink.patientIdAtOrganisation)
                .FirstOrDefault();
        }

        return null;
    }
}

/// <summary>
/// When result_limit_exceeded is set, the patients array does not hold every match for the search.
/// </summary>
public class PatientSearchResults
{
    public bool result_limit_exceeded { get; set; }
    public PatientSearchResult[] patients { get; set; }

    /// <summary>
    /// Keeps only patients linked to orgCode. It returns null if patients is null, and an empty
    /// array if none match. Patients without links are dropped.
    /// </summary>
    public PatientSearchResult[] patientsForOrg(string orgCode)
    {
        return patients?.Where(p => ContainsOrgCode(p.organisationLinks, orgCode)).ToArray();
    }

    /// <summary>
    /// Count greater than zero amounts to asking whether any link belongs to orgCode.
    /// </summary>
    private static bool ContainsOrgCode(ICollection<OrganisationLink> organisationLinks, string orgCode)
    {
        if (organisationLinks.IsNullOrEmpty())
        {
            return false;
        }

        return organisationLinks.Count(l => l.organisation.IsOrgCode(orgCode)) > 0;
    }
}
#endregion

#region Patient Details

public class ActiveState
{
    public bool active { get; set; }
    public string valid_from { get; set; }
    public string valid_until { get; set; }
}

public class BaseEntity
{
    public int entity_id { get; set; }
    public int entity_ty { get; set; }
}

public class PhoneNumber : BaseEntity
{
    public string _type { get; set; }
    public string number { get; set; }
}

public class Notes
{
    public string text { get; set; }
}

public class Warning : BaseEntity
{
    public string text { get; set; }
    public bool discreet { get; set; }
    public bool show { get; set; }
}

public class PatientDemographics : BaseEntity
{
    public string title { get; set; }
    public string forename1 { get; set; }
    public string[] middlenames { get; set; }
    public string surname { get; set; }
    public string sex { get; set; }
    public string dob { get; set; }
    /// <summary>
    /// Backing field holding the number already stripped of spaces.
    /// </summary>
    private string _nhsNumber;

    /// <summary>
    /// Nhs Number stored all together in one string
    /// </summary>
    public string nhs_no
    {
        get { return _nhsNumber; }
        // Normalises on every set, including deserialisation. For example, "123 456 7890" is
        // stored as "1234567890", and an empty string becomes null.
        set { _nhsNumber = string.IsNullOrEmpty(value) ? null : value.Replace(" ", string.Empty); }
    }
    public string chi_no { get; set; }
    public string registeredgp { get; set; }
    public string registeredgp_id { get; set; }
    public ActiveState registeredgp_active { get; set; }
    public string usualgp { get; set; }
    public string usualgp_id { get; set; }
    public ActiveState usualgp_active { get; set; }
    public string registrationstatus { get; set; }
    public string registeredorganisationname { get; set; }
    public PhoneNumber[] phone_numbers { get; set; }
    public bool isRestricted { get; set; }
    public Notes notes { get; set; }

    /// <summary>
    /// Joins the first forename with the middle names. For example, "Anne" with ["Mary", "Jo"]
    /// gives "Anne Mary Jo". With no middle names the format gives "Anne " and Trim removes the
    /// trailing space.
    /// </summary>
    public string CombinedForenames()
    {
        var middle = middlenames.IsNullOrEmpty()
            ? null
            : string.Join(" ", middlenames);
        return string.Format("{0} {1}", forename1, middle).Trim();
    }

    /// <summary>
    /// The usual GP id is preferred. The registered GP id is used only when the usual one is null
    /// or empty.
    /// </summary>
    public string Gp()
    {
        return !string.IsNullOrEmpty(usualgp_id) ? usualgp_id : registeredgp_id;
    }
}

public class PatientDetails
{
    public PatientDemographics patient { get; set; }
}

public class PatientDetailsResponse
{
    public PatientDetails patient_details { get; set; }
}
#endregion

#region Staff Details

public class Staff : VisionBase
{
    public VisionCoding title { get; set; }
    public string forename { get; set; }
    public string surname { get; set; }
    public VisionCoding sex { get; set; }
    public string mnemonic { get; set; }
    public string role { get; set; }
    public bool active { get; set; }
    public string valid_from { get; set; }
}

public class StaffSearchResults
{
    public string system { get; set; }
    public Staff[] staff { get; set; }
}
#endregion

#region Care Record

/// <summary>
/// Search criteria extended with the highest global sequence number.
/// </summary>
public class CareRecordPatient : PatientSearchBody
{
    public string max_global_seq { get; set; }
}

public class Source
{
    public string supplierSystem { get; set; }
}

/// <summary>
/// Base class for all Care Record Entities
/// </summary>
public class CareRecordEntity : BaseEntity
{
    /// <summary>
    /// Backing field for id after hyphen substitution.
    /// </summary>
    private string _id;

    /// <summary>
    /// Id of care record item
    /// Always with underscore replaced by '-'
    /// </summary>
    public string id
    {
        get { return _id; }
        // Every underscore becomes a hyphen on set. For example, "12_34" is stored as "12-34", and
        // an empty string becomes null.
        set { _id = string.IsNullOrEmpty(value) ? null : value.Replace('_', '-'); }
    }
    public string aud_dt { get; set; }
    public int global_seq { get; set; }
    public int master_id { get; set; }
    public int? authoriser { get; set; }
    public int? clinician { get; set; }
    public string ClinicianAsString => clinician.ToNonZeroString();
    public string eventdate { get; set; }
    public VisionCoding category { get; set; }

    /// <summary>
    /// Matches against the first display value of category. A null category gives false unless
    /// categoryDescription is also null.
    /// </summary>
    public bool IsCategory(string categoryDescription)
    {
        return category?.FirstDisplayValue == categoryDescription;
    }
}

public class CareRecordConsultation : CareRecordEntity
{
    public string start_time { get; set; }
    public string end_time { get; set; }
    public string duration { get; set; }
    public string appoint_no { get; set; }
    public string descript { get; set; }
}

public class BaseCareRecordItem : CareRecordEntity
{
    public int? consult_id { get; set; }
    public string ConsultIdAsString => consult_id.ToNonZeroString();
    public int topic { get; set; }
    public string _tag { get; set; }
}

public class CareRecordCodedEntry : BaseCareRecordItem
{
    public VisionCoding code { get; set; }
    public string notes { get; set; }
    public VisionCoding episode { get; set; }
    public string privateval { get; set; }
    public string inpractice { get; set; }
    public string inactive { get; set; }

    /// <summary>
    /// Only the exact upper-case string "TRUE" marks an entry inactive. Null, "FALSE" or "true" all
    /// count as active.
    /// </summary>
    public bool IsActive
    {
        get { return inactive != "TRUE"; }
    }
}

public class CareRecordCodedEntryWithValue : CareRecordCodedEntry
{
    /// <summary>
    /// Declared as object because the JSON value may be a scalar or a nested coding object.
    /// Newtonsoft fills an object property with a JObject for JSON objects and with a primitive
    /// value otherwise.
    /// </summary>
    public object value { get; set; }
    public decimal? valueAsDecimal
    {
        get
        {
            // A JObject holds a coding rather than a number, so it is left to valueAsVisionCoding.
            if (value == null || value is JObject)
            {
                return null;
            }

            try
            {
                // Convert.ToDecimal handles numeric primitives and numeric strings. For example,
                // 12.5 or "12.5" both give 12.5m. Any conversion error falls through to null
                // instead of propagating.
                return Convert.ToDecimal(value);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Converts the value to a coding only when it arrived as a JSON object. Scalars and null give
    /// null.
    /// </summary>
    public VisionCoding valueAsVisionCoding => (value as JObject)?.ToObject<VisionCoding>();
    public VisionCoding unit { get; set; }
    public VisionCoding opratrval { get; set; }
    public VisionCoding qualifier { get; set; }
    public decimal? start_rnge { get; set; }
    public decimal? end_rnge { get; set; }
}

public class CareRecordBp : CareRecordCodedEntry
{
    public decimal? diastolic { get; set; }
    public decimal? systolic { get; set; }
    public string event_time { get; set; }
    public VisionCoding laterality { get; set; }
    public VisionCoding posture { get; set; }
    public VisionCoding cuff { get; set; }
}

public class CareRecordAllergy : CareRecordCodedEntry
{
    public VisionCoding drug_code { get; set; }
    public VisionCoding reaction_type { get; set; }
    public VisionCoding severity { get; set; }
    public VisionCoding certainty { get; set; }
    public VisionCoding reaction { get; set; }
}

public class CareRecordFreeText : CareRecordCodedEntry
{
    public string subject { get; set; }
    public VisionCoding texttype { get; set; }
    /// <summary>
    /// Maps the property to the JSON name "readonly", which is a C# keyword and so cannot be used
    /// as the property name.
    /// </summary>
    [JsonProperty(PropertyName = "readonly")]
    public string read_only { get; set; }

    /// <summary>
    /// Builds a free-text clinical note: subject "Note", the TXT001 pick-list text type and
    /// read_only "FALSE". Identity and consultation fields are left unset.
    /// </summary>
    public static CareRecordFreeText Create(string eventDate, string notes)
    {
        return new CareRecordFreeText
        {
            eventdate = eventDate,
            subject = "Note",
            notes = notes,
            texttype = VisionCoding.Create(
                "TXT001", "Clinical note"),
            read_only = "FALSE"
        };
    }
}

public class CareRecordImmunisation : CareRecordCodedEntry
{
    public string immstype { get; set; }
    public string stage { get; set; }
    public VisionCoding status { get; set; }
    public string compound { get; set; }
    public VisionCoding source { get; set; }
    public string batch { get; set; }
    public VisionCoding reason { get; set; }
    public string reasonText { get; set; }
    public VisionCoding method { get; set; }
    public VisionCoding site { get; set; }
    public string duedate { get; set; }
}

public class CareRecordMedicationReview : CareRecordCodedEntry
{
    public string due_date { get; set; }
    public int? clinician2 { get; set; }
    public string Clinician2AsString => clinician2.ToNonZeroString();
    public string review_dat { get; set; }
    public string next_revie { get; set; }
}

public class CareRecordReferral : CareRecordCodedEntry
{
    public VisionCoding base_type { get; set; }
    public string actiondate { get; set; }
    public VisionCoding attendance { get; set; }
    public VisionCoding urgency { get; set; }
    public VisionCoding inpatient { get; set; }
    public VisionCoding nhsspec { get; set; }
    public VisionCoding source { get; set; }
    public VisionCoding status { get; set; }
}

public class CareRecordRequest : CareRecordReferral
{
}

public class CareRecordBaseTherapy : CareRecordCodedEntry
{
    public VisionCoding drug_code { get; set; }
    public string form { get; set; }
    public int? numberdays { get; set; }
    public string print_date { get; set; }
    public int? numberpack { get; set; }
    public string packsize { get; set; }
    public VisionCoding practadmin { get; set; }
    public int? precribno { get; set; }
    public string PrecribnoAsString => precribno.ToNonZeroString();
    public string dosage { get; set; }
    public decimal? dailyquant { get; set; }
    public decimal? quantity { get; set; }
    public decimal? strength { get; set; }
    public string read_code { get; set; }
    public int? sign_gp { get; set; }
    public string sign_gpAsString => sign_gp.ToNonZeroString();
}

public class CareRecordRepeat : CareRecordBaseTherapy
{
    public int max_issues { get; set; }
    public int? min_days { get; set; }
    public int? max_days { get; set; }
    public string last_issue { get; set; }
    public int? parent_id { get; set; }
    public string repeat_ty { get; set; }
    public string intervl { get; set; }
    public int num_issues { get; set; }
    public string until_date { get; set; }

    /// <summary>
    /// Completed when until_date passes IsExpired(61), or when CourseCompleted decides so from the
    /// issue counts and last issue date.
    /// </summary>
    public bool IsCompleted()
    {
        return until_date.IsExpired(61) || CourseCompleted();
    }

    private bool CourseCompleted()
    {
        // The starting point is issue count against the maximum. For example, 6 of 6 issues gives
        // true.
        var courseCompleted = num_issues >= max_issues;
        var lastIssueDateTimeOffset = last_issue.FhirDateToDateTimeOffset();
        if (!lastIssueDateTimeOffset.HasValue)
        {
            // Without a parseable last issue date, the decision rests on the counts alone.
            return courseCompleted;
        }

        // A full course whose last issue does not yet pass IsExpired(61) is still treated as
        // running. So 6 of 6 with a recent last issue gives false.
        if (courseCompleted && !lastIssueDateTimeOffset.IsExpired(61))
        {
            courseCompleted = false;
        }

        // An unfinished course whose last issue passes IsExpired(366) is treated as finished. So 2
        // of 6 with a last issue that old gives true.
        if (!courseCompleted && lastIssueDateTimeOffset.IsExpired(366))
        {
            courseCompleted = true;
        }
        return courseCompleted;
    }
}

public class CareRecordTherapy : CareRecordBaseTherapy
{
    public string issue_ty { get; set; }
    public string batch { get; set; }
    public int? issue_no { get; set; }
    public int? repeat_id { get; set; }
    /// <summary>
    /// Derived from repeat_id alone: a value passing IsNonZero means the therapy is an issue of a
    /// repeat, otherwise it is acute.
    /// </summary>
    public Utils.PrescriptionType prescriptionType => repeat_id.IsNonZero() ? Utils.PrescriptionType.RepeatIssue : Utils.PrescriptionType.Acute;

    public bool IsCompleted()
    {
        // Repeat issues always count as completed, whatever their dates.
        if (prescriptionType == Utils.PrescriptionType.RepeatIssue)
        {
            return true;
        }

        // An acute therapy is completed when it is marked inactive or its eventdate passes
        // IsExpired(61).
        return !IsActive || eventdate.IsExpired(61);
    }
}

public class CareRecordRecall : CareRecordCodedEntry
{
    public VisionCoding code2 { get; set; }
    public string recalldate { get; set; }
    public string enddate { get; set; }
    public string recalladv { get; set; }
    public VisionCoding status { get; set; }
    public int? superseded { get; set; }
    public string validfrom { get; set; }
    public string validuntil { get; set; }
}

#region Attachments

public class AttachmentData
{
    public string binary_data { get; set; }
    public string checksum { get; set; }

    /// <summary>
    /// Base64-encodes the bytes for the JSON body. Convert.ToBase64String throws on null data, and
    /// the hash string is stored unchanged.
    /// </summary>
    public static AttachmentData Create(byte[] data, string hash)
    {
        return new AttachmentData { binary_data = Convert.ToBase64String(data), checksum = hash };
    }
}

public class AttachmentRecord
{
    public VisionCoding category { get; set; }

    public AttachmentData data { get; set; }

    public string filename { get; set; }

    public VisionCoding mediatype { get; set; }

    public VisionCoding objecttype { get; set; }

    [JsonProperty(PropertyName = "readonly")]
    public string read_only { get; set; }

    public string thirdparty { get; set; }

    public string notes { get; set; }

    /// <summary>
    /// Base64-encodes the byte hash, using null for an empty hash, then delegates to the string
    /// overload. A literal null hash argument would make the two overloads ambiguous at compile
    /// time.
    /// </summary>
    public static AttachmentRecord Create(string name, byte[] data, byte[] hash, string description)
    {
        var base64Hash = hash.IsNullOrEmpty() ? null : Convert.ToBase64String(hash);
        return Create(name, data, base64Hash, description);
    }

    public static AttachmentRecord Create(string name, byte[] data, string hash, string description)
    {
        // The media type is always the MMT011 "Other Attachment" pick-list code. Category, object
        // type, read_only and thirdparty are left null.
        return new AttachmentRecord
        {
            mediatype = VisionCoding.Create(
                "MMT011",
                "Other Attachment"),
            filename = name,
            data = AttachmentData.Create(data, hash),
            notes = description
        };
    }
}

public class AttachmentItem
{
    public AttachmentRecord attachment { get; set; }
}
#endregion

/// <summary>
/// Wrapper in which each care record entry arrives under a property named for its kind.
/// </summary>
public class CareRecordItem
{
    public CareRecordCodedEntryWithValue codedEntry { get; set; }
    public CareRecordBp bp { get; set; }
    public CareRecordAllergy allergy { get; set; }
    public CareRecordFreeText freetext { get; set; }
    public CareRecordImmunisation immunisation { get; set; }
    public CareRecordMedicationReview medicationReview { get; set; }
    public CareRecordReferral referral { get; set; }
    public CareRecordRepeat repeat { get; set; }
    public CareRecordRequest request { get; set; }
    public CareRecordTherapy therapy { get; set; }
    public CareRecordRecall recall { get; set; }

    /// <summary>
    /// The base-typed view of whichever entry is set, for code that only needs the common fields.
    /// </summary>
    public CareRecordCodedEntry Item
    {
        get
        {
            // Returns the first non-null entry in this order, or null if none is set. If several
            // are populated, the earlier one in the chain wins. The casts give the whole ?? chain
            // the common base type.
            return (CareRecordCodedEntry)codedEntry
                ?? (CareRecordCodedEntry)repeat
                ?? (CareRecordCodedEntry)therapy
                ?? (CareRecordCodedEntry)medicationReview
                ?? (CareRecordCodedEntry)bp
                ?? (CareRecordCodedEntry)allergy
                ?? (CareRecordCodedEntry)freetext
                ?? (CareRecordCodedEntry)immunisation
                ?? (CareRecordCodedEntry)referral
                ?? (CareRecordCodedEntry)request
                ?? (CareRecordCodedEntry)recall;
        }
    }
}

/// <summary>
/// Problem entry whose members reference other entities by their entity_id and entity_ty pair.
/// </summary>
public class CareRecordProblemItem : CareRecordEntity
{
    public VisionCoding code { get; set; }
    public string open { get; set; }
    public string enddate { get; set; }
    public string mnemonic { get; set; }
    public int? primary_ty { get; set; }
    public BaseEntity[] members { get; set; }
}

public class CareRecordProblem
{
    public CareRecordProblemItem problem { get; set; }
}
#endregion

#endregion
}
