using System;

namespace Common
{
    public static class CodeScheme
    {
        public const string CodingSystemRead2 = "READ2";
        public const string CodingSystemCtv3 = "CTV3";
        public const string CodingSystemSnomed = "SNOMED";
        public const string CodingSystemMultilex = "Multilex";
        public const string CodingSystemEmisDrug = "EMISDRUGNAME";
        public const string CodingSystemTppSnomed = "Snomed"; // Tpp use a different value to the other clinical systems
        public const string CodingSystemTppDmd = "Dmd"; // Tpp use a different value to the other clinical systems

        // For Tpp data extraction
        public const string SchemeParticipantType = "http://hl7.org/fhir/v3/ParticipationType";

        public const string SnomedDescriptionIdExtension = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-coding-sctdescid";
        private const string SnomedDescriptionIdExtensionCore = "http://hl7.org/fhir/StructureDefinition/coding-sctdescid";
        private const string SnomedDescriptionIdExtensionBp = "http://hl7.org/fhir/StructureDefinition/Coding-snomedct-descriptionid";
        private const string SnomedDescriptionIdExtensionDstu2 = "https://fhir.hl7.org.uk/StructureDefinition/Extension-coding-sctdescid"; 
        public const string SnomedDescriptionIdExtensionStu3 = "https://fhir.nhs.uk/STU3/StructureDefinition/Extension-coding-sctdescid";

        private const string CodingSystemFhirRead2 = "http://read.info/readv2";
        private const string CodingSystemFhirCtv3 = "http://read.info/ctv3";
        private const string CodingSystemFhirSnomed = "http://snomed.info/sct";

        public static readonly string[] SnomedDescriptionIdExtensionUrls = new[]
        {
            SnomedDescriptionIdExtensionDstu2,
            SnomedDescriptionIdExtensionBp,
            SnomedDescriptionIdExtensionCore,
            SnomedDescriptionIdExtensionStu3
        };

        /// <summary>
        /// Matching is case-insensitive, so "snomed" and the TPP "Snomed" both map to the SNOMED
        /// URI. Unknown schemes are returned unchanged, and null gives null.
        /// </summary>
        public static string PreferredFhirScheme(string scheme)
        {
            switch (scheme?.ToUpperInvariant())
            {
                case CodingSystemRead2:
                    return CodingSystemFhirRead2;
                case CodingSystemCtv3:
                    return CodingSystemFhirCtv3;
                case CodingSystemSnomed:
                    return CodingSystemFhirSnomed;
            }
            return scheme;
        }
 
        public static string WriteBackScheme(Uri schemeUri)
        {
            return schemeUri == null ? null : WriteBackScheme(schemeUri.OriginalString);
        }

        /// <summary>
        /// Exact, case-sensitive reverse of PreferredFhirScheme. Any other string is returned
        /// unchanged.
        /// </summary>
        public static string WriteBackScheme(string scheme)
        {
            switch (scheme)
            {
                case CodingSystemFhirRead2:
                    return CodingSystemRead2;
                case CodingSystemFhirCtv3:
                    return CodingSystemCtv3;
                case CodingSystemFhirSnomed:
                    return CodingSystemSnomed;
                default:
                    return scheme;
            }
        }

        /// <summary>
        /// The native name and the FHIR URI of READ2, CTV3 and SNOMED match each other in either
        /// direction. The comparison is case-sensitive.
        /// </summary>
        public static bool MatchesScheme(this string value, string scheme)
        {
            // preferred coding system is always FHIR compliant, while vendor may use proprietary
            // or deprecated values, so cater for any of those clinical vendor specific system names
            if (null == value) return false;
            switch (scheme)
            {
                case CodingSystemFhirRead2:
                case CodingSystemRead2:
                    return value == CodingSystemFhirRead2 || value == CodingSystemRead2;
                case CodingSystemFhirCtv3:
                case CodingSystemCtv3:
                    return value == CodingSystemFhirCtv3  || value == CodingSystemCtv3;
                case CodingSystemFhirSnomed:
                case CodingSystemSnomed:
                    return value == CodingSystemFhirSnomed || value == CodingSystemSnomed;
                default:
                    return scheme == value;
            }
        }
        
        public static bool MatchesScheme(this Uri value, string scheme)
        {
            return value != null && value.OriginalString.MatchesScheme(scheme);
        }

        // EMIS emisCodeID e.g. "39815-10"
        //      the code with a dot per hierarchy level stripped out (up to 5 digits)
        //      plus a hyphen
        //      plus a two digit number that indicates the degree of similarity with the "native term"
        //      there are 81 rows for each code, plus an added row for the stripped code
        //          e.g. show all 39815-00 to 39815-80 rows
        // EMIS SNOMED termId e.g. "39815-10", we know these are SNOMED codes due to the source scheme configuration
        public static string EmisCodeToReadCode(this string termId)
        {
            // Worked examples: "39815-10" gives "39815" + (10+10) = "3981520", and "398-05" gives
            // "398.." + 15 = "398..15".
            if (string.IsNullOrEmpty(termId)) return null;
            var split = termId.Split('-');
            // Codes shorter than 5 characters are padded with dots to the 5-character Read form.
            // Longer codes are left as they are.
            var prefix = split[0].PadRight(5, '.'); 
            var noExactMatch = $"{prefix}00"; // Exact match
            if (split.Length == 1)
            {
                // We shouldn't even see this, because the index matcher adds it as the exact match and doesn't
                // include any of the similar matches, but it's still possible
                return prefix.Length == 5 ? noExactMatch : prefix;
            }

            if (!int.TryParse(split[1], out int suffix)) return noExactMatch; // Exact match
            if (suffix > 80) return noExactMatch; // more than 80 imply some user defined mismatches rather than ordered similarity
            // Suffixes 0 to 80 become 10 to 90, so the result always has exactly two suffix
            // digits.
            suffix += 10; // Emis adds 10 to the Read v2 code to get the suffix
            return prefix + suffix.ToString("D");
        }

        /// <summary>
        /// Inverse of EmisCodeToReadCode. "3981520" gives "39815-10" and "398..15" gives "398-05".
        /// </summary>
        public static string ReadCodeToEmisCode(this string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // A plain Read code such as "398.." comes back as "398".
            if (code.Length < 6) return code.TrimEnd('.'); // No suffix, there are no other EMIS similarity codes
            if (code.Length > 7) return code;

            // Get the suffix after the 5-char code
            var prefix = code.Substring(5);
            // Get the 5-char code with the full stop (.) removed
            var stripCode = code.Substring(0, 5).TrimEnd('.');
            if (!int.TryParse(prefix, out int suffix)) return stripCode; // No integer suffix
            // A "-00" EMIS code encodes as suffix 10 and comes back here as the bare code. For
            // example, "39815-00" round-trips to "39815".
            if (suffix < 11) return stripCode; // Not a valid EMIS code suffix, which is formed from adding 10 to a 2-char Read V2 rank, making 10 min
            // Remove the Read v2 rank adjustment
            suffix -= 10;
            return $"{stripCode}-{suffix:D2}";

        }
    }        
}
