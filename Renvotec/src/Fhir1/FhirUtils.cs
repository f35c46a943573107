using System;
using System.Collections.Generic;
using System.Linq;
using AdditionalFhirResources;
using Common;
using Hl7.Fhir.Model;

namespace Fhir1
{
    /// <summary>
    /// Static helpers that map the application's user, organisation and location data onto FHIR
    /// model objects and back again. They also read and build codings, extensions, references and
    /// quantities, and check the resource entries in a consultation bundle. Most builders return
    /// null rather than an empty object when there is nothing to put in it, so callers can assign
    /// the result straight to an optional FHIR property.
    /// </summary>
    public static class FhirUtils
    {
        /// <summary>
        /// A null user gives a null name rather than an empty HumanName. Otherwise the title,
        /// forenames and surname are passed to the string overload.
        /// </summary>
        public static HumanName CreateHumanName(IUser user)
        {
            return user == null ? null : CreateHumanName(user.Title, user.Forenames, user.Surname);
        }

        public static HumanName CreateHumanName(string title, string forenames, string surname)
        {
            // Text joins the three parts with single spaces through Utils.SeparatedStrings.
            // Prefix, Given and Family each take their own part through Utils.GetStringAsArray.
            return new HumanName
                   {
                       Text = Utils.SeparatedStrings(" ", title, forenames, surname),
                       Prefix = Utils.GetStringAsArray(title),
                       Given = Utils.GetStringAsArray(forenames),
                       Family = Utils.GetStringAsArray(surname)
                   };
        }

        public static Address CreateAddress(IOrganisation organisation)
        {
            // A null organisation gives a null address. Otherwise its fields go to the string
            // overload with the use fixed as Work.
            return organisation == null
                       ? null
                       : CreateAddress(organisation.HouseNameOrFlat, organisation.Street, organisation.Locality, organisation.Town, organisation.County, organisation.PostCode, Address.AddressUse.Work);
        }

        /// <summary>
        /// This overload does no null check, so location must not be null. Its Lines are used as
        /// they are, and its Text comes from the location's own AddressToString rather than being
        /// joined here.
        /// </summary>
        public static Address CreateAddress(IOrgLocation location)
        {
            return new Address
                   {
                       Line = location.Lines,
                       City = Utils.EmptyStringToNull(location.Town),
                       State = Utils.EmptyStringToNull(location.County),
                       Zip = Utils.EmptyStringToNull(location.Postcode),
                       Text = location.AddressToString(),
                       Use = Address.AddressUse.Work
                   };
        }

        /// <summary>
        /// Only the house name or flat, the street and the locality become address lines. Town,
        /// county and postcode go to City, State and Zip, and all six parts are joined with ", "
        /// into Text.
        /// </summary>
        public static Address CreateAddress(string houseNameOrFlat, string street, string locality, string town, string county, string postcode, Address.AddressUse use)
        {
            var line = new List<string>();
            // Null, empty and whitespace-only parts are all left out of the lines, so "  " as a
            // street adds nothing.
            if (!string.IsNullOrWhiteSpace(houseNameOrFlat))
            {
                line.Add(houseNameOrFlat);
            }

            if (!string.IsNullOrWhiteSpace(street))
            {
                line.Add(street);
            }

            if (!string.IsNullOrWhiteSpace(locality))
            {
                line.Add(locality);
            }

            // With no usable line part, Line is set to null rather than to an empty list, so the
            // address carries no empty Line element.
            if (line.Count == 0)
            {
                line = null;
            }

            return new Address
                   {
                       Use = use,
                       Text = Utils.SeparatedStrings(", ", houseNameOrFlat, street, locality, town, county, postcode),
                       Line = line,
                       City = Utils.EmptyStringToNull(town),
                       State = Utils.EmptyStringToNull(county),
                       Zip = Utils.EmptyStringToNull(postcode)
                   };
        }

        /// <summary>
        /// Returns false for an entry without a resource and for Medication, Encounter and Binary
        /// resources. It returns true for every other resource type.
        /// </summary>
        public static bool ResourcesToTransform(ResourceEntry resourceEntry)
        {
            var resource = GetResource(resourceEntry);
            if (resource == null)
            {
                return false;
            }

            return !(resource is Medication) && !(resource is Encounter) && !(resource is Binary);
        }

        public static string Dosage(this MedicationPrescription prescription)
        {
            // Only the text of the first dosage instruction is returned. The result is null when
            // the prescription, its instruction list or that list's content is missing.
            return prescription?.DosageInstruction == null || prescription.DosageInstruction.Count == 0 ? null : prescription.DosageInstruction[0].Text;
        }

        /// <summary>
        /// Returns the first entry's Medication that the prescription's medication reference points
        /// at, or null when none matches. The entries list must not be null.
        /// </summary>
        public static Medication MatchedMedication(MedicationPrescription prescription, List<ResourceEntry> entries)
        {
            var medicationEntry = entries.FirstOrDefault(r => MatchingMedication(r, prescription));
            return medicationEntry == null ? null : medicationEntry.Resource as Medication;
        }

        private static bool MatchingMedication(ResourceEntry resourceEntry, MedicationPrescription prescriptionToMatch)
        {
            var medication = GetResource(resourceEntry) as Medication;
            if (medication == null)
            {
                return false;
            }

            if (prescriptionToMatch?.Medication == null)
            {
                return false;
            }

            string reference = prescriptionToMatch.Medication.Reference;
            if (string.IsNullOrEmpty(reference))
            {
                return false;
            }

            // The reference is split on '/' and only the second segment is compared with the
            // medication id. For example, "Medication/123" matches a Medication whose Id is "123",
            // while a bare "123" gives one segment and never matches.
            var parts = reference.Split('/');
            return parts.Length > 1 && parts[1] == medication.Id;
        }

        /// <summary>
        /// Finds the first Binary whose id is named by the document's Location, using the same
        /// split on '/' as the medication lookup. The entries list must not be null.
        /// </summary>
        public static Binary MatchingBinary(DocumentReference document, List<ResourceEntry> entries)
        {
            var binaryEntry = entries.FirstOrDefault(r => MatchingBinary(r, document));
            return binaryEntry == null ? null : binaryEntry.Resource as Binary;
        }

        private static bool MatchingBinary(ResourceEntry resourceEntry, DocumentReference documentToMatch)
        {
            var binary = GetResource(resourceEntry) as Binary;
            if (binary == null)
            {
                return false;
            }

            if (documentToMatch?.Location == null)
            {
                return false;
            }

            // OriginalString is the location text as given, so "Binary/abc" splits into "Binary"
            // and "abc" and matches a Binary with Id "abc".
            string reference = documentToMatch.Location.OriginalString;
            if (string.IsNullOrEmpty(reference))
            {
                return false;
            }

            var parts = reference.Split('/');
            return parts.Length > 1 && parts[1] == binary.Id;
        }

        /// <summary>
        /// A null user gives a null list. Otherwise the user's telephone, email and fax become Work
        /// contacts.
        /// </summary>
        public static List<Contact> CreateTelecomList(IUser user)
        {
            return user == null ? null : CreateWorkTelecomList(user.Telephone, user.Email, user.Fax);
        }

        public static List<Contact> CreateTelecomList(IOrganisation organisation)
        {
            return organisation == null ? null : CreateWorkTelecomList(organisation.Telephone, organisation.Email, organisation.Fax);
        }

        /// <summary>
        /// Contacts are added in the order phone, email, fax, and blank values are skipped by
        /// AddContactItem. A list that stays empty is returned as null.
        /// </summary>
        public static List<Contact> CreateWorkTelecomList(string phone, string email, string fax)
        {
            var telecomList = new List<Contact>();
            telecomList.AddPhone(phone, Contact.ContactUse.Work);
            telecomList.AddEmail(email, Contact.ContactUse.Work);
            telecomList.AddFax(fax, Contact.ContactUse.Work);

            return telecomList.Count > 0 ? telecomList : null;
        }

        /// <summary>
        /// The three phone numbers get Home, Work and Mobile use. The email is added with no use at
        /// all, and the result is null when every value is blank.
        /// </summary>
        public static List<Contact> CreateTelecomList(string home, string work, string mobile, string email)
        {
            var telecomList = new List<Contact>();
            telecomList.AddPhone(home, Contact.ContactUse.Home);
            telecomList.AddPhone(work, Contact.ContactUse.Work);
            telecomList.AddPhone(mobile, Contact.ContactUse.Mobile);
            telecomList.AddEmail(email);

            return telecomList.Count > 0 ? telecomList : null;
        }
        
        public static Coding CreateGender(string gender)
        {
            // Only the first character, upper-cased, decides the result. For example, "male" gives
            // "M" and "female" gives "F", while "indeterminate" gives "I", which is sent as "UN".
            string value = string.IsNullOrEmpty(gender) ? string.Empty : gender.Substring(0, 1).ToUpperInvariant();
            switch (value)
            {
                case "M":
                case "F":
                    return new Coding("http://hl7.org/fhir/v3/vs/AdministrativeGender", value);

                case "I":
                    return new Coding("http://hl7.org/fhir/v3/vs/AdministrativeGender", "UN");

                // Null, empty or any other first letter, such as "X" or "U", falls back to "UNK"
                // in the null-flavour system instead of an administrative gender code.
                default:
                    return new Coding("http://hl7.org/fhir/v3/NullFlavor", "UNK");
            }
        }

        public static ResourceReferenceExtended OrganisationReference(this Organization organization)
        {
            // A null organisation gives a null reference. Otherwise its identifiers, id and name
            // go to the identifier-list overload.
            return organization == null ? null : OrganisationReference(organization.Identifier, organization.Id, organization.Name);
        }

        public static ResourceReferenceExtended OrganisationReference(this List<Identifier> identifiers, string id, string name)
        {
            // The value under Utils.AltOrgIdentifierScheme is preferred, and the second system is
            // used only when the first has no match. Either way, the built identifier is labelled
            // with Utils.AltOrgIdentifierScheme.
            string value = (GetValue(identifiers, Utils.AltOrgIdentifierScheme) ?? GetValue(identifiers, "http://www.datadictionary.nhs.uk/data_dictionary/attributes/o/org/organisation_code_de.asp"));
            // The reference is the formatted Organization value, a slash and the id. The
            // Identifier is null when neither system gave a value, because CreateIdentifier
            // returns null for an empty value.
            return new ResourceReferenceExtended
                   {
                       Reference = string.Format("{0}/{1}", FhirResourceReference.Organization, id),
                       Identifier = CreateIdentifier(Utils.AltOrgIdentifierScheme, value, null),
                       Display = name
                   };
        }

        /// <summary>
        /// Builds an identifier with no system, only a value and a label, and gives null for an
        /// empty value.
        /// </summary>
        public static Identifier CreateIdentifier(string value, string description)
        {
            return string.IsNullOrEmpty(value)
                       ? null
                       : new Identifier()
                         {
                             Value = value,
                             Label = description
                         };
        }

        /// <summary>
        /// Wraps the single identifier in a list, or gives null when the scheme or value is empty.
        /// </summary>
        public static List<Identifier> CreateIdentifierList(string scheme, string value)
        {
            var identifier = CreateIdentifier(scheme, value, null);
            return identifier == null
                       ? null
                       : new List<Identifier>()
                         {
                             identifier
                         };
        }

        public static Identifier CreateIdentifier(string scheme, string value, string description)
        {
            if (string.IsNullOrEmpty(scheme) || string.IsNullOrEmpty(value))
            {
                return null;
            }

            // An absolute URI is tried first. Scheme text such as "READ2" cannot be parsed as
            // absolute, so new Uri throws UriFormatException and the scheme is kept as a relative
            // URI instead.
            Uri uri;
            try
            {
                uri = new Uri(scheme);
            }
            catch (UriFormatException)
            {
                uri = new Uri(scheme, UriKind.Relative);
            }

            return new Identifier(uri, value)
                   {
                       Label = description
                   };
        }

        /// <summary>
        /// Returns the value of the first identifier whose system text equals the given system
        /// exactly, using ordinal string equality. A null collection, identifiers without a system
        /// and a missing match all give null.
        /// </summary>
        public static string GetValue(this IEnumerable<Identifier> identifiers, string system)
        {
            return identifiers?.Where(identifier => identifier.System != null && identifier.System.OriginalString == system)
                              .Select(identifier => identifier.Value)
                              .FirstOrDefault();
        }

        public static ResourceReference CreateNameValueResourceReference(FhirResourceReference name, string value, string display = null)
        {
            // The None member gives no reference. Any other member is turned into its name with
            // the "G" format, for example Medication becomes "Medication".
            return name == FhirResourceReference.None ? null : CreateNameValueResourceReference(name.ToString("G"), value, display);
        }

        private static ResourceReference CreateNameValueResourceReference(string name, string value, string display = null)
        {
            // An empty value gives null, so no reference of the form "Medication/" is ever built.
            // Otherwise the reference text is name, slash, value.
            return string.IsNullOrEmpty(value) ? null : CreateResourceReference(string.Format("{0}/{1}", name, value), display);
        }

        private static ResourceReference CreateResourceReference(string reference, string display)
        {
            return string.IsNullOrEmpty(reference) ? null : new ResourceReference { Reference = reference, Display = display };
        }

        public static ResourceReference SimpleResourceReference(string display)
        {
            // Builds a reference that carries only display text, for cases with nothing to point
            // at. An empty display gives null.
            return string.IsNullOrEmpty(display) ? null : new ResourceReference { Display = display };
        }

        public static List<CodeableConcept> CreateCodeableConceptList(string text)
        {
            var codeableConcept = CreateCodeableConcept(text);
            return codeableConcept == null
                       ? null
                       : new List<CodeableConcept>()
                         {
                             codeableConcept
                         };
        }

        public static CodeableConcept CreateCodeableConcept(string text)
        {
            // Builds a text-only concept with no codings, and gives null for empty text.
            return string.IsNullOrEmpty(text) ? null : new CodeableConcept { Text = text };
        }

        /// <summary>
        /// Without a code, the result is a text-only concept built from display, or null when
        /// display is empty as well. With a code, there is one coding and Text is the same display.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string scheme, string code, string display, UriKind uriKind = UriKind.Relative)
        {
            return string.IsNullOrEmpty(code)
                       ? CreateCodeableConcept(display)
                       : new CodeableConcept
                         {
                             Text = display,
                             Coding = new List<Coding>()
                                      {
                                          CreateCoding(scheme, code, display, uriKind)
                                      }
                         };
        }

        public static void AddCoding(this CodeableConcept codeableConcept, string scheme, string code, string display, UriKind uriKind = UriKind.Relative)
        {
            // Nothing is added when the concept or its Coding list is null or the code is empty.
            // This means a text-only concept never gains codings through this method.
            if (codeableConcept?.Coding == null || string.IsNullOrEmpty(code))
            {
                return;
            }

            codeableConcept.Coding.Add(CreateCoding(scheme, code, display, uriKind));
        }

        public static void AddGenericFhirCoding(this CodeableConcept codeableConcept, string scheme, string code, string display)
        {
            // CodeScheme.PreferredFhirScheme maps a local scheme to its preferred form. When it
            // returns the scheme unchanged there is nothing new to add, otherwise the same code is
            // added again under the returned scheme as an absolute URI.
            var overrideScheme = CodeScheme.PreferredFhirScheme(scheme);
            if (overrideScheme == scheme)
            {
                return;
            }

            AddCoding(codeableConcept, overrideScheme, code, display, UriKind.Absolute);
        }

        public static CodeableConcept CreateCodeableConcept(string scheme, string code, string value, string altScheme, string altCode, string displayTerm = null, UriKind uriKind = UriKind.Relative)
        {
            // The primary scheme and code build the concept. When they give null, a text-only
            // concept from displayTerm is used, which is itself null if displayTerm is empty.
            var codeableConcept = CreateCodeableConcept(scheme, code, value, uriKind) ?? CreateCodeableConcept(displayTerm);

            // A non-empty displayTerm replaces the Text that came from value. For example, value
            // "Asthma" with displayTerm "Asthma NOS" ends with Text "Asthma NOS".
            if (!string.IsNullOrEmpty(displayTerm))
            {
                codeableConcept.Text = displayTerm;
            }

            // The alternative coding is added only when both its scheme and its code are present.
            // It can create the concept and its Coding list if the primary parts gave nothing, and
            // it shares value as its display.
            if (!string.IsNullOrEmpty(altScheme) && !string.IsNullOrEmpty(altCode))
            {
                codeableConcept = codeableConcept ?? new CodeableConcept();
                codeableConcept.Coding = codeableConcept.Coding ?? new List<Coding>();
                codeableConcept.Coding.Add(CreateCoding(altScheme, altCode, value, uriKind));
            }

            return codeableConcept;
        }

        public static CodeableConcept CreateCodeableConceptWithPreferredScheme(string scheme, string code, string term, string mapScheme, string mapCode, UriKind uriKind = UriKind.Relative)
        {
            // No displayTerm is passed, so Text stays the term from the primary coding. A null
            // result means there was neither a primary code, a term nor an alternative code.
            var codeConcept = CreateCodeableConcept(scheme, code, term, mapScheme, mapCode, null, uriKind);

            if (codeConcept == null)
            {
                return null;
            }

            // Preferred-scheme copies are appended for the primary and the mapped coding, after
            // the codings they copy.
            AddGenericFhirCoding(codeConcept, scheme, code, term);
            AddGenericFhirCoding(codeConcept, mapScheme, mapCode, term);

            return codeConcept;
        }

        public static Hl7.Fhir.Model.Coding CreateCoding(string scheme, string code, string display, UriKind uriKind = UriKind.Relative)
        {
            // The scheme must not be null, since new Uri throws for it. With the default relative
            // kind, any text such as "SNOMED" is accepted as is.
            return new Hl7.Fhir.Model.Coding(new Uri(scheme, uriKind), code) { Display = display };
        }

        public static ResourceReference MedicationReference(this Medication medication)
        {
            // A medication without a Code gives no reference. Otherwise it is "Medication/{Id}"
            // with the code text as display, and it is null when Id is empty.
            return medication?.Code == null ? null : CreateNameValueResourceReference(FhirResourceReference.Medication, medication.Id, medication.Code?.Text);
        }

        public static Condition GetSingleCondition(this Bundle bundle)
        {
            // Gives the Condition only when the bundle holds exactly one entry and that entry is a
            // Condition. The single entry must be a ResourceEntry, or the cast throws
            // InvalidCastException.
            return bundle.Entries.Count == 1 ? ((ResourceEntry)bundle.Entries[0]).Resource as Condition : null;
        }

        /// <summary>
        /// A null or empty list passes without any check. The allowedTypes list passed in is
        /// changed in place: Encounter is added to it when absent, so later users of the same list
        /// will also allow Encounter.
        /// </summary>
        public static void CheckConsultationList(this List<Hl7.Fhir.Model.Resource> resources, List<Type> allowedTypes)
        {
            if (resources == null || resources.Count == 0)
            {
                return;
            }

            // as the list limits the resources we need to add encounter
            if (!allowedTypes.Contains(typeof(Encounter)))
            {
                allowedTypes.Add(typeof(Encounter));
            }

            // Types are compared by exact runtime type, so a subclass of an allowed type is not
            // accepted. Every resource must be non-null, because GetType is called on each one.
            var entryTypes = resources.Select(resource => resource.GetType()).ToArray();
            // Zero or more than one Encounter throws. For example, a list holding a Condition and
            // an Observation but no Encounter is rejected here, before the type check.
            if (entryTypes.Count(entryType => entryType == typeof(Encounter)) != 1)
            {
                throw new ArgumentException("Posting a consultation bundle requires exactly one Encounter resource");
            }

            // Every disallowed type is named once, in order of first appearance. For example, two
            // Patient entries and one Location entry give "Patient, Location" in the exception
            // message.
            string disallowedTypes = string.Join(", ", entryTypes.Distinct()
                                                                 .Where(entryType => !allowedTypes.Contains(entryType))
                                                                 .Select(entryType => entryType.Name));
            if (!string.IsNullOrEmpty(disallowedTypes))
            {
                throw new ArgumentException($"Posting does not support a bundle containing {disallowedTypes} entries");
            }
        }

        public static string ToDateOrDateTimeString(this Period period, string format)
        {
            // A null period gives an empty string rather than null. The end or start choice and
            // the formatting are left to DateUtils.
            return period == null ? string.Empty : DateUtils.FhirEndOrStartToFormattedDateOrDateTime(period.Start, period.End, format);
        }

        public static ResourceEntry CreateResourceEntry(Hl7.Fhir.Model.Resource resource, string entryId = null)
        {
            // The entry id is a relative URI built from entryId when given, otherwise from the
            // resource's own Id.
            var entry = ResourceEntry.Create(resource);
            entry.Id = new Uri(entryId ?? resource.Id, UriKind.Relative);
            return entry;
        }

        public static void AddExtension(this IExtendable resource, KeyValuePair<string, string> extension, bool allowBlanks = false)
        {
            // Blank values are skipped unless allowBlanks is set. The key is parsed with new
            // Uri(string), so it must be an absolute URI or UriFormatException is thrown.
            if (!string.IsNullOrEmpty(extension.Value) | allowBlanks)
            {
                resource.AddExtension(new Uri(extension.Key), new FhirString(extension.Value));
            }
        }

        public static void AddExtensions(this IExtendable resource, params KeyValuePair<string, string>[] extensions)
        {
            if (extensions == null || extensions.Length == 0)
            {
                return;
            }

            // Every pair is added with allowBlanks set, so a pair with an empty or null value
            // still becomes an extension holding that value.
            foreach (var extension in extensions)
            {
                resource.AddExtension(extension, true);
            }
        }

        public static void AddExtension(this IExtendable resource, string extensionUrl, Element value)
        {
            // A null value adds nothing. This lets callers pass the result of a builder that
            // returns null for empty input.
            if (value == null)
                return;

            resource.AddExtension(new Uri(extensionUrl), value);
        }

        public static bool GetBooleanExtension(this IExtendable resource, string extensionUrl)
        {
            // A missing extension, an extension of another type and an unset boolean all read as
            // false.
            var value = GetExtension(resource, extensionUrl) as FhirBoolean;
            return value != null && value.Value == true;
        }

        public static CodeableConcept GetCodeableConceptExtension(this IExtendable resource, string extensionUrl)
        {
            return GetExtension(resource, extensionUrl) as CodeableConcept;
        }

        public static int? GetIntegerExtension(this IExtendable resource, string extensionUrl)
        {
            // Gives null when the extension is missing or is not an Integer.
            return (GetExtension(resource, extensionUrl) as Integer)?.Value;
        }

        public static string GetStringExtension(this IExtendable resource, string extensionUrl)
        {
            // A null URL gives null here instead of reaching new Uri, which would throw.
            return extensionUrl == null ? null : (GetExtension(resource, extensionUrl) as FhirString)?.Value;
        }

        public static string GetSnomedDescriptionId(this Coding coding)
        {
            // The description id is looked up in two places. The first is an Id nested under the
            // "descriptionId" extension inside the SNOMED description extension, and the second is
            // an Id directly on the coding under any of the listed URLs.
            var extension = GetExtension(coding, CodeScheme.SnomedDescriptionIdExtension);
            return (extension?.GetIdExtension("descriptionId")) ?? coding.GetIdExtension(CodeScheme.SnomedDescriptionIdExtensionUrls);
        }

        public static string GetIdExtension(this IExtendable extendable, string extensionUrl)
        {
            // Gives null when the extension is missing or its value is not an Id.
            var value = GetExtension(extendable, extensionUrl) as Id;
            return value?.Value;
        }

        public static string GetIdExtension(this IExtendable extendable, string[] extensionUrl)
        {
            var value = GetExtension(extendable, extensionUrl) as Id;
            return value?.Value;
        }

        /// <summary>
        /// A null target, a target without extensions and a null URL list all give null.
        /// </summary>
        public static Element GetExtension(this IExtendable resource, string[] extensionUrl)
        {
            if (resource?.Extension == null || extensionUrl == null)
            {
                return null;
            }

            return resource.GetFirstExtensionFromList(extensionUrl);
        }

        private static Element GetFirstExtensionFromList(this IExtendable resource, string[] extensionUrl)
        {
            // URLs are tried in the order given, and the first one whose extension has a non-null
            // value wins. Each URL must parse as an absolute URI.
            return extensionUrl.Select(url => resource.GetExtension(new Uri(url))?.Value).FirstOrDefault(value => value != null);
        }

        public static Element GetExtension(this IExtendable resource, string extensionUrl)
        {
            // No extensions gives null. A non-null URL that is not absolute still throws when new
            // Uri parses it.
            if (resource?.Extension == null)
            {
                return null;
            }

            return resource.GetExtension(new Uri(extensionUrl))?.Value;
        }

        /// <summary>
        /// Text is preferred, and the first coding's Display is used only when Text is empty. For
        /// example, a concept with Text "" and one coding with Display "Fever" gives "Fever".
        /// </summary>
        public static string DisplayValue(this CodeableConcept code)
        {
            if (!string.IsNullOrEmpty(code?.Text))
            {
                return code.Text;
            }

            return code == null || code.IsNotCoded() ? null : code.Coding[0].Display;
        }

        public static string DisplayValue(this List<CodeableConcept> list)
        {
            // Only the first concept in the list is consulted, and a null or empty list gives
            // null.
            return Utils.IsNullOrEmpty(list) ? null : list.FirstOrDefault().DisplayValue();
        }

        public static void CheckIsCoded(this CodeableConcept code)
        {
            // A null concept counts as not coded, so it throws as well.
            if (code.IsNotCoded())
            {
                throw new ArgumentException("Entry is not coded");
            }
        }

        public static bool IsNotCoded(this CodeableConcept code)
        {
            return code?.Coding == null || code.Coding.Count == 0;
        }

        public static ResourceEntry FindObservation(this IReadOnlyCollection<ResourceEntry> resourceEntries, string readCode)
        {
            // The coding system is fixed to "READ2", and a null or empty list or code gives null.
            // The first entry whose Observation carries that code is returned as the whole entry.
            return resourceEntries == null || resourceEntries.Count == 0 || string.IsNullOrEmpty(readCode)
                       ? null
                       : resourceEntries.FirstOrDefault(e => e.IsCodedObservation("READ2", readCode));
        }

        public static bool IsCodedObservation(this ResourceEntry resourceEntry, string system, string code)
        {
            // Entries that are not Observations turn into null here, and HasCode treats that null
            // as no match.
            return (GetResource(resourceEntry) as Observation).HasCode(system, code);
        }

        public static bool HasCode(this Observation observation, string system, string code)
        {
            // Codings without a system or a code are ignored. Scheme equivalence is left to
            // CodeScheme.MatchesScheme, while codes must match exactly.
            return observation != null && !observation.Name.IsNotCoded() && observation.Name.Coding.Where(IsValidCode).Any(coding => coding.MatchesCode(system, code));
        }

        public static Coding FindPreferredScheme(this CodeableConcept codeableConcept, string scheme)
        {
            // The coding under the preferred FHIR form of the scheme is looked for first. Only
            // when it is absent is a coding under the scheme text itself used, and a concept
            // without codings gives null.
            return codeableConcept?.Coding == null
                       ? null
                       : codeableConcept.Coding.Find(c => c.System?.OriginalString == CodeScheme.PreferredFhirScheme(scheme)) ?? codeableConcept.Coding.Find(c => c.System?.OriginalString == scheme);
        }

        private static bool IsValidCode(Coding coding)
        {
            return coding?.System != null && !string.IsNullOrEmpty(coding.Code);
        }

        public static bool MatchesCode(this Coding coding, string system, string code)
        {
            return IsValidCode(coding) && CodeScheme.MatchesScheme(coding.System, system) && coding.Code == code;
        }

        public static bool StartsWithCode(this Coding coding, string system, string code)
        {
            // This is a prefix match. For example, code "H33" matches a stored "H33.." but not
            // "H3".
            return IsValidCode(coding) && CodeScheme.MatchesScheme(coding.System, system) && coding.Code.StartsWith(code);
        }

        public static void AddEmail(this ICollection<Contact> contacts, string email, Contact.ContactUse? use = null)
        {
            contacts.AddContactItem(email, Contact.ContactSystem.Email, use);
        }

        public static void AddPhone(this ICollection<Contact> contacts, string telephone, Contact.ContactUse? use = null)
        {
            contacts.AddContactItem(telephone, Contact.ContactSystem.Phone, use);
        }

        public static void AddFax(this ICollection<Contact> contacts, string fax, Contact.ContactUse? use = null)
        {
            contacts.AddContactItem(fax, Contact.ContactSystem.Fax, use);
        }

        private static void AddContactItem(this ICollection<Contact> contacts, string value, Contact.ContactSystem system, Contact.ContactUse? use = null)
        {
            // Null, empty and whitespace-only values add nothing, which keeps contact lists free
            // of blank entries.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            contacts.Add(new Contact
                           {
                               System = system,
                               Value = value,
                               Use = use
                           });
        }

        public static Encounter CheckEntriesAndGetEncounter(this List<ResourceEntry> resourceEntries, bool allowDocuments = false)
        {

            // Documents and binaries are allowed only on request. Encounter is added by
            // CheckConsultationList itself, and any other type, such as Patient, makes the check
            // throw.
            var allowedTypes = new List<Type>(new[]
                                              {
                                                  typeof(Condition), typeof(MedicationPrescription), typeof(Medication), typeof(Observation), typeof(AllergyIntolerance), typeof(Immunization)
                                              });

            if (allowDocuments)
            {
                allowedTypes.Add(typeof(DocumentReference));
                allowedTypes.Add(typeof(Binary));
            }

            // Every entry must have a resource, because a null resource makes the type check throw
            // NullReferenceException.
            var resources = resourceEntries.Select(GetResource).ToList();
            CheckConsultationList(resources, allowedTypes);

            var encounter = resources.FirstOrDefault(resource => resource.GetType() == typeof(Encounter)) as Encounter;
            // After a successful check this fails only for an empty entry list, which
            // CheckConsultationList accepts without looking for an Encounter.
            if (encounter == null)
            {
                throw new ArgumentException("Encounter resource not found");
            }

            return encounter;
        }

        public static Hl7.Fhir.Model.Resource GetResource(this ResourceEntry resourceEntry)
        {
            return resourceEntry?.Resource;
        }

        public static bool TryGetValue(this ResourceEntry rescourceEntry, out decimal? value, out string units)
        {
            // An entry whose resource is not an Observation becomes null, which ends in false with
            // both outputs null.
            return (rescourceEntry.GetResource() as Observation).TryGetValue(out value, out units);
        }

        public static bool TryGetValue(this Observation observation, out decimal? value, out string units)
        {
            // Only Quantity values are read, so an Observation holding any other kind of value
            // returns false.
            return (observation?.Value as Quantity).TryGetValue(out value, out units);
        }

        public static bool TryGetValue(this MedicationPrescription.MedicationPrescriptionDispenseComponent dispense, out decimal? value, out string units)
        {
            return TryGetValue(dispense?.Quantity, out value, out units);
        }

        public static bool TryGetValue(this Quantity quantity, out decimal? value, out string units)
        {
            // Any missing link in the chain, including a Quantity without a value, sets both
            // outputs to null and returns false. Units can still be null when true is returned.
            if (quantity?.Value == null)
            {
                value = null;
                units = null;
                return false;
            }
            else
            {
                value = quantity.Value;
                units = quantity.Units;

                return value != null;
            }
        }

        public static string AsString(this Quantity quantity, string textExtension)
        {
            if (quantity == null)
            {
                return null;
            }

            // Text held in the given extension is preferred. Otherwise the value and units are
            // joined with a space, so 5.5 with "mg" gives "5.5 mg", and missing units give "5.5 "
            // with a trailing space.
            string output = GetStringExtension(quantity, textExtension);
            return string.IsNullOrEmpty(output) ? string.Join(" ", quantity.Value, quantity.Units) : output;
        }

        public static void AppendId(this Hl7.Fhir.Model.Resource resource, string addition)
        {
            if (string.IsNullOrEmpty(addition) || resource == null)
            {
                return;
            }

            // The addition is appended to the existing Id. For example, Id "abc" with "-1" becomes
            // "abc-1", and a null Id with "-1" becomes "-1".
            resource.Id = string.Format("{0}{1}", resource.Id, addition);
        }

        public static bool IsRepeatMaster(this IExtendable resource)
        {
            // The stored text must equal the enum member name exactly, with case included.
            return GetStringExtension(resource, "http://fhir.mireto.com/prescriptionType") == Utils.PrescriptionType.RepeatMaster.ToString();
        }

        public static bool HasCode(this IEnumerable<CodeableConcept> codes, string scheme, string code)
        {
            // A null sequence and concepts without codings count as no match. The comparison with
            // true turns the null from the null-conditional into false.
            return codes?.Select(codeableConcept => codeableConcept.Coding)
                        .Where(coding => coding != null)
                        .Any(coding => coding.Any(coding1 => coding1.MatchesCode(scheme, code))) == true;
        }

        public static string ReferenceId(this ResourceReference resourceReference)
        {
            if (resourceReference == null || string.IsNullOrEmpty(resourceReference.Reference))
            {
                return null;
            }

            // Only the second '/' segment is returned. For example, "Practitioner/42" gives "42",
            // while a bare "42" gives null.
            var split = resourceReference.Reference.Split('/');
            return split.Length > 1 ? split[1] : null;
        }
        
        public static CodeableConcept Severity(bool isSevere, string altSystem, string altCode, string altDescription)
        {
            return new CodeableConcept
                   {
                       Coding = new List<Coding>()
                                {
                                    new Coding { System = new Uri("SNOMED", UriKind.Relative), Code = isSevere ? "24484000" : "255604002", Display = isSevere ? "Severe" : "Mild" },
                                    new Coding { System = new Uri(altSystem), Code = altCode, Display = altDescription }
                                }
                   };
        }

        public static Practitioner ToPractitioner(this IUser user)
        {
            // The user must not be null, since its Id is read directly. The same Id is also added
            // as a secondary identifier by GetFhirIdentifier.
            return new Practitioner
                   {
                       Id = user.Id,
                       Identifier = GetFhirIdentifier(user.Id, user.Identifiers),
                       Name = CreateHumanName(user),
                       Organization = GetFhirOrganisationResourceReference(user.Organisation),
                       Role = GetFhirRole(user.Role, user.CodedRole),
                       Telecom = CreateTelecomList(user)
                   };
        }

        private static List<Identifier> GetFhirIdentifier(string userId, IEnumerable<KeyValuePair<string, string>> identifiers)
        {
            var fhirIdentifiers = new List<Identifier>();

            // The user id becomes a secondary identifier with no system. Each key and value pair
            // follows it, with the pair's value as the identifier value and its key as the label.
            if (!string.IsNullOrEmpty(userId))
            {
                fhirIdentifiers.Add(new Identifier { Use = Identifier.IdentifierUse.Secondary, Value = userId });
            }

            if (identifiers != null)
            {
                fhirIdentifiers.AddRange(identifiers.Select(kvp => FhirUtils.CreateIdentifier(kvp.Value, kvp.Key)));
            }

            // A list that stays empty is returned as null.
            return fhirIdentifiers.Count == 0 ? null : fhirIdentifiers;
        }

        private static ResourceReference GetFhirOrganisationResourceReference(IOrganisation organisation)
        {
            // The organisation's national code is used as the id in the reference, not any
            // internal id, and a blank or missing code gives null.
            return string.IsNullOrWhiteSpace(organisation?.NationalCode)
                       ? null
                       : new ResourceReference
                         {
                             Reference = string.Format("{0}/{1}", FhirResourceReference.Organization, organisation.NationalCode)
                         };
        }

        private static List<CodeableConcept> GetFhirRole(PractitionerRole role, KeyValuePair<string, string>? altRole)
        {
            // The alternative role is passed by ref because it may create the concept when the
            // enum role gave none.
            var codeableConcept = PractitionerRoleAsCodeableConcept(role);
            AddAdditionalRoleCoding(ref codeableConcept, altRole);
            return codeableConcept == null
                       ? null
                       : new List<CodeableConcept>()
                         {
                             codeableConcept
                         };
        }

        private static CodeableConcept PractitionerRoleAsCodeableConcept(PractitionerRole role)
        {
            if (role == PractitionerRole.None)
            {
                return null;
            }

            // The enum name gives both values. For example, a member named Nurse gives code
            // "nurse" and display "Nurse".
            string display = role.ToString();
            return CreateCodeableConcept("http://hl7.org/fhir/practitioner-role", display.ToLowerInvariant(), display, UriKind.Absolute);
        }

        private static void AddAdditionalRoleCoding(ref CodeableConcept codeableConcept, KeyValuePair<string, string>? role)
        {
            if (!Utils.IsValidRole(role, out var code, out var display))
            {
                return;
            }

            // Without an enum role, the alternative role alone forms the concept under the
            // relative "Role" scheme.
            if (codeableConcept == null)
            {
                codeableConcept = CreateCodeableConcept("Role", code, display, UriKind.Relative);
                return;
            }

            // With both roles present, the alternative coding is appended and its display replaces
            // the Text taken from the enum role.
            codeableConcept.AddCoding("Role", code, display);
            codeableConcept.Text = display;
        }

        public static Period CreatePeriod(string fhirDate, bool isStart)
        {
            // Only one end of the period is set, and the value is stored even when it is null or
            // empty.
            return isStart ? new Period { Start = fhirDate } : new Period { End = fhirDate };
        }

        public static Period CreatePeriod(string fhirStart, string fhirEnd)
        {
            // Empty strings are made null so that a period with neither end is returned as null
            // rather than as an empty Period.
            if (string.IsNullOrEmpty(fhirStart))
            {
                fhirStart = null;
            }

            if (string.IsNullOrEmpty(fhirEnd))
            {
                fhirEnd = null;
            }

            return fhirStart == null && fhirEnd == null ? null : new Period { Start = fhirStart, End = fhirEnd };
        }

        public static Period CreatePeriodFromDefaultDateFormat(string date, bool isStart = false)
        {
            // Unlike CreatePeriod with two strings, this always returns a Period, whatever the
            // date conversion yields.
            var fhirDate = DateUtils.ConvertDefaultDateToFhirDate(date);
            return isStart ? new Period { Start = fhirDate } : new Period { End = fhirDate };
        }

        public static Period CreatePeriodFromDefaultLongDateFormat(string date, bool isStart = false)
        {
            var fhirDate = DateUtils.ConvertLongDateTimeToFhirDate(date);
            return isStart ? new Period { Start = fhirDate } : new Period { End = fhirDate };
        }

        public static string FindParticipant(this List<AppointmentParticipantComponent> participants, string participantRole)
        {
            // The id is the second segment of the first matching actor's reference. There is no
            // match when participants is null or no participant has the role.
            return participants.FindActor(participantRole)?.ReferenceId();
        }

        public static ResourceReference FindActor(this List<AppointmentParticipantComponent> participants, string participantRole)
        {
            // Roles are matched in Utils.ParticipationTypeScheme, and the first matching
            // participant in list order wins, even if its Actor is null.
            return participants?.Where(appointmentParticipantComponent => appointmentParticipantComponent.Type.HasCode(Utils.ParticipationTypeScheme, participantRole))
                               .Select(appointmentParticipantComponent => appointmentParticipantComponent.Actor)
                               .FirstOrDefault();
        }

        public static int Duration(Instant start, Instant end)
        {
            // A missing start or end gives zero minutes rather than an error.
            if (start?.Value == null || end?.Value == null)
            {
                return 0;
            }

            // The cast to int truncates toward zero. For example, 10:00 to 11:29:59 gives 89, and
            // an end before the start gives a negative count.
            TimeSpan duration = end.Value.Value - start.Value.Value;
            return (int)duration.TotalMinutes;
        }

        public static DateTime ToLocal(this Instant instant)
        {
            // A missing instant gives DateTime.MinValue, which callers must handle as meaning no
            // value.
            DateTime? local = instant?.Value?.LocalDateTime;
            return local ?? DateTime.MinValue;
        }

        public static Coding GetCodeType(this CodeableConcept codeableConcept, string codeType, string id)
        {
            // The lookup follows FindPreferredScheme, so a coding under the preferred FHIR scheme
            // wins over one under codeType itself. The id is used only in the exception message.
            var coding = codeableConcept.FindPreferredScheme(codeType);
            if (coding == null)
            {
                throw new ArgumentException($"Entry {id} is not coded as {codeType}");
            }
            return coding;
        }

        public static OrgLocation AsOrgLocation(this Location location)
        {
            if (location == null)
            {
                return null;
            }

            // Each contact field takes the first Work contact of its system, and a null Telecom
            // list leaves all three fields null. Address parts are copied back to lines, town,
            // county and postcode.
            return new OrgLocation
                              {
                                  Id = location.Id,
                                  Code = location.Identifier?.Value,
                                  Name = location.Name,
                                  Description = location.Description,
                                  Telephone = location.Telecom.GetContact(Contact.ContactSystem.Phone, Contact.ContactUse.Work),
                                  Email = location.Telecom.GetContact(Contact.ContactSystem.Email, Contact.ContactUse.Work),
                                  Fax = location.Telecom.GetContact(Contact.ContactSystem.Fax, Contact.ContactUse.Work),
                                  Lines = location.Address?.Line?.ToArray(),
                                  Town = location.Address?.City,
                                  County = location.Address?.State,
                                  Postcode = location.Address?.Zip
                              };
        }

        private static string GetContact(this IEnumerable<Contact> contacts, Contact.ContactSystem system, Contact.ContactUse use)
        {
            return contacts?.Where(c => c.System == system)
                           .Where(c => c.Use == use)
                           .Select(c => c.Value)
                           .FirstOrDefault();
        }

        public static T GetFirstContainedOfType<T>(this Hl7.Fhir.Model.Resource resource) where T : Hl7.Fhir.Model.Resource
        {
            // Gives null when the resource is null, has no contained resources or has none of type
            // T.
            return resource == null ? default(T) : resource.Contained?
                                                           .OfType<T>()
                                                           .FirstOrDefault();
        }

        public static void AddAssociatedEncounter(this IExtendable extendable, string encounterId)
        {
            if (extendable != null)
            {
                // An empty encounter id gives a null reference, which the Element overload of
                // AddExtension skips, so no extension is added.
                extendable.AddExtension(Utils.AssociatedEncounterExtension, CreateNameValueResourceReference(FhirResourceReference.Encounter, encounterId));
            }
        }

        public static Quantity CreateQuantity(decimal? value, string units, string comparator)
        {
            // A missing value gives no quantity at all, even if units or a comparator are given.
            return value.HasValue ? new Quantity { Value = value, Units = units, Comparator = ToQuantityComparator(comparator) } : null;
        }

        private static Quantity.QuantityCompararator? ToQuantityComparator(this string op)
        {
            if (string.IsNullOrEmpty(op))
            {
                return null;
            }

            // Surrounding and inner spaces are removed first, so "< =" is read as "<=". An "=" or
            // any other text gives no comparator.
            switch (op.Trim().Replace(" ", string.Empty))
            {
                case "<":
                    return Quantity.QuantityCompararator.LessThan;
                case "<=":
                    return Quantity.QuantityCompararator.LessOrEqual;
                case ">=":
                    return Quantity.QuantityCompararator.GreaterOrEqual;
                case ">":
                    return Quantity.QuantityCompararator.GreaterThan;

                default:
                    return null;
            }
        }

        public static Quantity ToQuanity(this decimal? value, string units = null)
        {
            // A missing value gives null, and the units are kept as given, including null.
            return value.HasValue ? new Quantity() { Value = value, Units = units } : null;
        }

        /// <summary>
        ///     Fill display value for each entry.Resource.Encounter.Participant[0].Individual
        /// </summary>
        public static void AddPractitionerNameToEncounter(this IList<BundleEntry> entries)
        {
            // Practitioners are keyed by Id, so two practitioners sharing an Id, or one with a
            // null Id, make ToDictionary throw. Entries that are not ResourceEntry objects are
            // skipped.
            var practitioners = entries.Where(e => (e as ResourceEntry)?.Resource is Practitioner).Cast<ResourceEntry>().Select(e => e.Resource as Practitioner).ToDictionary(r => r.Id);
            foreach (var encounter in entries.Where(e => (e as ResourceEntry)?.Resource is Encounter).Cast<ResourceEntry>().Select(e => e.Resource as Encounter))
            {
                if (encounter.Participant == null || encounter.Participant.Count == 0)
                {
                    continue;
                }

                // Only the first participant is filled in. An encounter whose individual reference
                // names no known practitioner keeps its existing display.
                string practitionerId = encounter.Participant[0].Individual?.ReferenceId();
                if (!string.IsNullOrEmpty(practitionerId) && practitioners.ContainsKey(practitionerId))
                {
                    encounter.Participant[0].Individual.Display = practitioners[practitionerId].Name?.Text;
                }
            }
        }
    }
}
