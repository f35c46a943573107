/*
 * Translates role codes into readable role names. Doctor, nurse and miscellaneous codes sit in
 * separate tables, and Role merges all three. Lookup maps each LookupType to its table. KeyExists
 * and Get both resolve the table through GetLookup, so an unmapped type behaves like an empty
 * table. Get never throws for a missing key and returns "Unknown" followed by the type name
 * instead.
 */
using System.Collections.Generic;
using System.Linq;

namespace VisionRestApiAdapter
{
    public static class Picklist
    {
        /// <summary>
        /// DoctorRole and NurseRole select subsets, while Role covers every code.
        /// </summary>
        public enum LookupType
        {
            DoctorRole,
            NurseRole,
            Role
        }

        /// <summary>
        /// Fallback for LookupType values missing from Lookup, such as an out-of-range cast
        /// integer, so callers get false or "Unknown" instead of an exception.
        /// </summary>
        private static readonly Dictionary<string, string> EmptyDictionary = new Dictionary<string, string>();

        private static readonly Dictionary<string, string> DoctorRole = new Dictionary<string, string>
        {
            {"ROL001", "Senior Partner"},
            {"ROL002", "Partner"},
            {"ROL003", "Assistant"},
            {"ROL004", "Associate"},
            {"ROL005", "Non-commercial local rota of less than 10 GPs"},
            {"ROL006", "Commercial Deputising service"},
            {"ROL007", "Locum"},
            {"ROL008", "GP Registrar"},
            {"ROL009", "Consultant"},
            {"ROL010", "Sole Practitioner"},
            {"ROL050", "GP Retainer"}
        };

        private static readonly Dictionary<string, string> NurseRole = new Dictionary<string, string>
        {
            {"ROL011", "Practice Nurse"},
            {"ROL012", "Health Visitor"},
            {"ROL013", "Community Nurse"},
            {"ROL014", "Midwife"},
            {"ROL015", "Community Psychiatric Nurse"},
            {"ROL034", "Hospital Nurse"},
            {"ROL036", "School Nurse"},
            {"ROL038", "Contact Tracing Nurse"}
        };

        /// <summary>
        /// No LookupType selects this table directly; it is reachable only through Role.
        /// </summary>
        private static readonly Dictionary<string, string> MiscRole = new Dictionary<string, string>
        {
            {"ROL016", "Social Worker"},
            {"ROL017", "Pharmacist"},
            {"ROL018", "Dispenser"},
            {"ROL019", "Non-qualified Dispenser"},
            {"ROL020", "Practice Manager"},
            {"ROL021", "Fund Manager"},
            {"ROL022", "Business Manager"},
            {"ROL023", "Administrator"},
            {"ROL024", "Secretary"},
            {"ROL025", "Receptionist"},
            {"ROL026", "Physiotherapist"},
            {"ROL027", "Chiropodist"},
            {"ROL028", "Dentist"},
            {"ROL029", "Dietician"},
            {"ROL030", "Counsellor"},
            {"ROL031", "Osteopath"},
            {"ROL032", "Maintenance staff"},
            {"ROL033", "Other Health Care Professional"},
            {"ROL035", "Community Medical Officer"},
            {"ROL037", "Health Education Officer"},
            {"ROL039", "Stomatherapist"},
            {"ROL040", "Computer Manager"},
            {"ROL041", "Interpreter/Link Worker"},
            {"ROL042", "Chiropractor"},
            {"ROL043", "Acupuncturist"},
            {"ROL044", "Homeopath"},
            {"ROL045", "Mental Handicap Nurse"},
            {"ROL046", "Carer"},
            {"ROL047", "Salaried Partner"},
            {"ROL048", "Occupational Therapist"},
            {"ROL049", "Speech Therapist"},
            {"ROL051", "Phlebotomist"},
            {"ROL200", "Other Medical & Dental"},
            {"ROL201", "Other Students"},
            {"ROL202", "Other Nursing & Midwifery"},
            {"ROL203", "Other Allied Health Professionals"},
            {"ROL204", "Other Professional Scientific & Technical"},
            {"ROL205", "Other Healthcare Scientists"},
            {"ROL206", "Other Additional Clinical Services"},
            {"ROL207", "Other Admin & Clerical"}
        };

        /// <summary>
        /// Static initializers run in textual order, so this line must follow the three tables, or
        /// it would read null fields. ToDictionary throws on a duplicate key, so codes must stay
        /// unique across all three tables.
        /// </summary>
        private static readonly Dictionary<string, string> Role = DoctorRole.Concat(NurseRole).Concat(MiscRole).ToDictionary(k => k.Key, v => v.Value);

        /// <summary>
        /// Declared after Role for the same initializer-order reason.
        /// </summary>
        private static readonly Dictionary<LookupType, Dictionary<string, string>> Lookup = new Dictionary<LookupType, Dictionary<string, string>>
        {
            {LookupType.DoctorRole, DoctorRole},
            {LookupType.NurseRole, NurseRole},
            {LookupType.Role, Role}
        };

        /// <summary>
        /// A null key throws ArgumentNullException from ContainsKey.
        /// </summary>
        public static bool KeyExists(LookupType lookupType, string key) => GetLookup(lookupType).ContainsKey(key);

        /// <summary>
        /// Get(DoctorRole, "ROL011") returns "Unknown DoctorRole" because that code is in the nurse
        /// table, while Get(Role, "ROL011") returns "Practice Nurse".
        /// </summary>
        public static string Get(LookupType lookupType, string key) => GetLookup(lookupType).TryGetValue(key, out string result) ? result : $"Unknown {lookupType}";

        private static Dictionary<string, string> GetLookup(LookupType lookupType) => Lookup.TryGetValue(lookupType, out Dictionary<string, string> result) ? result : EmptyDictionary;
    }
}
