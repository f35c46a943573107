/*
 * Builds and reads STU3 resources for the adapters: bundles, identifiers, names, addresses,
 * contacts, references, codes, extensions and clinical items. Most builders return null for empty
 * input rather than an empty object, and the list builders go through AsList so that a null item
 * becomes a null list. Coded values pass through CodeScheme.PreferredFhirScheme when created, and
 * FindPreferredScheme searches with the same mapping. Fhir3Precis and JsonConverter3 build their
 * outputs from these helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Fhir3
{
    /// <summary>
    /// FHIR STU3 twin of Fhir1.FhirUtils: builds and reads STU3 resources for the adapters.
    /// </summary>
    public static class FhirUtils3
    {
        #region Bundles
        /// <summary>
        /// Each call gets a new GUID id and the current FHIR system time. The bundle type is always
        /// Collection.
        /// </summary>
        public static Bundle EmptyBundle(string profileName = null)
        {
            return new Bundle
            {
                Id = Utils.CreateGuid(),
                Meta = new Meta { Profile = Utils.GetProfiles(profileName) },
                Type = Bundle.BundleType.Collection,
                Timestamp = FhirSystemTime.Now()
            };
        }

        /// <summary>
        /// A null resource is ignored, so callers can pass optional results straight in.
        /// </summary>
        public static void AddResourceEntry(this Bundle bundle, Resource resource, string fullUrl = null)
        {
            if (resource == null) return;
            bundle.Entry.Add(new Bundle.EntryComponent { FullUrl = fullUrl, Resource = resource });
        }

        public static string ToJson(this Resource resource) => new FhirJsonSerializer().SerializeToString(resource);

        /// <summary>
        /// Blank or whitespace JSON gives an empty bundle; anything else goes to FhirJsonParser,
        /// whose parse errors propagate.
        /// </summary>
        public static Bundle ToBundle(this string json) => string.IsNullOrWhiteSpace(json) ? EmptyBundle() : new FhirJsonParser().Parse<Bundle>(json);

        /// <summary>
        /// Entries whose resource is not a DomainResource, including null resources, are dropped.
        /// </summary>
        public static List<DomainResource> ToResourceList(this Bundle bundle) => bundle.Entry.Select(e => e.Resource).OfType<DomainResource>().ToList();

        /// <summary>
        /// Returns a Condition only when the bundle has exactly one entry and that entry is a
        /// Condition; otherwise null.
        /// </summary>
        public static Condition GetSingleCondition(this Bundle bundle) => bundle.Entry.Count == 1 ? bundle.Entry[0].Resource as Condition : null;

        /// <summary>
        /// Validates a consultation bundle and returns its Encounter. The encounter count is
        /// checked before the type list, using exact runtime types. Example: Encounter, Condition,
        /// Patient, Patient fails with "...containing Patient entries", each name listed once.
        /// </summary>
        public static Encounter CheckEntriesAndGetEncounter(this List<DomainResource> resources, bool allowDocuments = false)
        {
            var allowedTypes = new List<Type> { typeof(Encounter), typeof(Condition), typeof(MedicationRequest), typeof(Medication), typeof(Observation), typeof(AllergyIntolerance), typeof(Immunization) };
            if (allowDocuments) allowedTypes.Add(typeof(DocumentReference));

            var entryTypes = resources.Select(resource => resource.GetType()).ToArray();
            if (entryTypes.Count(entryType => entryType == typeof(Encounter)) != 1)
                throw new ArgumentException("Posting a consultation bundle requires exactly one Encounter resource");

            var disallowedTypes = string.Join(", ", entryTypes.Distinct().Where(entryType => !allowedTypes.Contains(entryType)).Select(entryType => entryType.Name));
            if (!string.IsNullOrEmpty(disallowedTypes))
                throw new ArgumentException($"Posting does not support a bundle containing {disallowedTypes} entries");

            // Single cannot fail here because the count was checked above.
            return resources.OfType<Encounter>().Single();
        }
        #endregion

        #region Identifiers, names, addresses and contacts
        public static Meta MetaProfile(string profile) => new Meta { Profile = new[] { profile } };

        /// <summary>
        /// No identifier is made for an empty value. The label becomes the Type text, and Type is
        /// null when the label is empty.
        /// </summary>
        public static Identifier CreateIdentifier(string system, string value, string label = null) =>
            string.IsNullOrEmpty(value) ? null : new Identifier(system, value) { Type = CreateCodeableConcept(label) };

        public static List<Identifier> CreateIdentifierList(string system, string value, string label = null) => AsList(CreateIdentifier(system, value, label));

        public static List<Identifier> CreateBasicIdentifierList(string system, string value) => CreateIdentifierList(system, value);

        /// <summary>
        /// The verification extension is attached only when an NHS identifier was created. Unlike
        /// AsList, this returns an empty list, not null, when both values are empty.
        /// </summary>
        public static List<Identifier> CreatePatientIdentifiers(string nhsNumber, string localId, string localIdSystem)
        {
            var nhs = CreateIdentifier(Utils.PatientIdentifierScheme, nhsNumber);
            nhs?.TryAddExtensionAsCodeableConcept(Utils.CareConnectGpcNhsNumberVerificationExtension, Utils.CareConnectGpcNhsNumberVerificationScheme, "01", "Number present and verified");
            return new[] { nhs, CreateIdentifier(localIdSystem, localId) }.Where(identifier => identifier != null).ToList();
        }

        /// <summary>
        /// Text joins the non-name parts with spaces; Prefix and Given come from
        /// Utils.GetStringAsArray.
        /// </summary>
        public static HumanName CreateHumanName(string title, string forenames, string surname)
        {
            return new HumanName
            {
                Use = HumanName.NameUse.Official,
                Text = Utils.SeparatedStrings(" ", title, forenames, surname),
                Prefix = Utils.GetStringAsArray(title),
                Given = Utils.GetStringAsArray(forenames),
                Family = Utils.EmptyStringToNull(surname)
            };
        }

        public static List<HumanName> CreateHumanNameList(string title, string forenames, string surname) => AsList(CreateHumanName(title, forenames, surname));

        public static AdministrativeGender? CreateGender(string gender)
        {
            // Only the first letter counts, case-insensitively: "female" is Female and
            // "Indeterminate" is Other. Null, empty or any other letter gives Unknown.
            switch (string.IsNullOrEmpty(gender) ? string.Empty : gender.Substring(0, 1).ToUpperInvariant())
            {
                case "M": return AdministrativeGender.Male;
                case "F": return AdministrativeGender.Female;
                case "I": return AdministrativeGender.Other;
                default: return AdministrativeGender.Unknown;
            }
        }

        public static Address CreateAddress(string houseNameOrFlat, string street, string locality, string town, string county, string postcode, Address.AddressUse use = Address.AddressUse.Home)
        {
            // Only the first three parts become address lines, and blank ones are skipped. Text
            // still joins all six parts.
            var lines = new[] { houseNameOrFlat, street, locality }.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            return new Address
            {
                Use = use,
                Text = Utils.SeparatedStrings(", ", houseNameOrFlat, street, locality, town, county, postcode),
                Line = lines.Count == 0 ? null : lines,
                City = Utils.EmptyStringToNull(town),
                District = Utils.EmptyStringToNull(county),
                PostalCode = Utils.EmptyStringToNull(postcode)
            };
        }

        /// <summary>
        /// Blank values are skipped. The email entry has no use, and the method returns null rather
        /// than an empty list when nothing is added.
        /// </summary>
        public static List<ContactPoint> CreateTelecomList(string home, string work, string mobile, string email)
        {
            var telecom = new List<ContactPoint>();
            telecom.AddContactPoint(home, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Home);
            telecom.AddContactPoint(work, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Work);
            telecom.AddContactPoint(mobile, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Mobile);
            telecom.AddContactPoint(email, ContactPoint.ContactPointSystem.Email, null);
            return telecom.Count > 0 ? telecom : null;
        }

        /// <summary>
        /// Every entry is marked Work; returns null when all three values are blank.
        /// </summary>
        public static List<ContactPoint> CreateWorkTelecomList(string phone, string email, string fax)
        {
            var telecom = new List<ContactPoint>();
            telecom.AddContactPoint(phone, ContactPoint.ContactPointSystem.Phone, ContactPoint.ContactPointUse.Work);
            telecom.AddContactPoint(email, ContactPoint.ContactPointSystem.Email, ContactPoint.ContactPointUse.Work);
            telecom.AddContactPoint(fax, ContactPoint.ContactPointSystem.Fax, ContactPoint.ContactPointUse.Work);
            return telecom.Count > 0 ? telecom : null;
        }

        private static void AddContactPoint(this List<ContactPoint> telecom, string value, ContactPoint.ContactPointSystem system, ContactPoint.ContactPointUse? use)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            telecom.Add(new ContactPoint { System = system, Value = value, Use = use });
        }
        #endregion

        #region References
        /// <summary>
        /// Null when the id is empty or the type is None. The reference string is built by
        /// ResourceReferenceAsString.
        /// </summary>
        public static ResourceReference ResourceReference(FhirResourceReference resourceType, string id, string display = null) =>
            string.IsNullOrEmpty(id) || resourceType == FhirResourceReference.None ? null : new ResourceReference { Reference = id.ResourceReferenceAsString(resourceType), Display = display };

        public static ResourceReference SimpleResourceReference(string display) => string.IsNullOrEmpty(display) ? null : new ResourceReference { Display = display };

        public static List<ResourceReference> SimpleResourceReferenceAsList(string display) => AsList(SimpleResourceReference(display));

        /// <summary>
        /// A plain identifier is turned into a Slot reference list.
        /// </summary>
        public static List<ResourceReference> IdentifierAsResourceReferenceList(string identifier) => AsList(ResourceReference(FhirResourceReference.Slot, identifier));

        /// <summary>
        /// Carries the organisation's id reference, its first identifier and its name.
        /// </summary>
        public static ResourceReference OrganisationReference(Organization organization) =>
            organization == null ? null : new ResourceReference { Reference = organization.Id.ResourceReferenceAsString(FhirResourceReference.Organization), Identifier = organization.Identifier?.FirstOrDefault(), Display = organization.Name };

        /// <summary>
        /// The "#id" form points at a contained resource; ContainedMedication strips the "#" to
        /// resolve it.
        /// </summary>
        public static ResourceReference AsContainedReference(this Resource resource) => new ResourceReference { Reference = "#" + resource.Id };

        public static MedicationRequest.RequesterComponent AsRequesterComponent(this ResourceReference agent) => agent == null ? null : new MedicationRequest.RequesterComponent { Agent = agent };
        #endregion

        #region Codes
        public static Coding CreateCoding(string system, string code, string display) => new Coding(CodeScheme.PreferredFhirScheme(system), code, display);

        /// <summary>
        /// Null for empty text. With coded set, a Coding holding only the display is added, with no
        /// system or code.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(this string text, bool coded = false)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var codeableConcept = new CodeableConcept { Text = text };
            if (coded) codeableConcept.Coding.Add(new Coding { Display = text });
            return codeableConcept;
        }

        /// <summary>
        /// Without a code this falls back to a text-only concept, which is itself null when the
        /// display is also empty.
        /// </summary>
        public static CodeableConcept CreateCodeableConcept(string system, string code, string display)
        {
            if (string.IsNullOrEmpty(code)) return CreateCodeableConcept(display);
            return new CodeableConcept { Text = display, Coding = new List<Coding> { CreateCoding(system, code, display) } };
        }

        public static CodeableConcept CreateCodeableConcept(string system, string code, string display, string translatedSystem, string translatedCode)
        {
            // The translation is added only when a primary concept exists, and it reuses the same
            // display text.
            var codeableConcept = CreateCodeableConcept(system, code, display);
            codeableConcept?.AddCoding(translatedSystem, translatedCode, display);
            return codeableConcept;
        }

        public static List<CodeableConcept> CreateCodeableConceptList(this string text, bool coded = false) => AsList(CreateCodeableConcept(text, coded));

        public static void AddCoding(this CodeableConcept codeableConcept, string system, string code, string display)
        {
            // A null concept or an empty code is ignored.
            if (codeableConcept == null || string.IsNullOrEmpty(code)) return;
            codeableConcept.Coding.Add(CreateCoding(system, code, display));
        }

        /// <summary>
        /// Prefers the concept's Text, then the first coding's display; null when neither is
        /// present.
        /// </summary>
        public static string DisplayValue(this CodeableConcept codeableConcept) =>
            !string.IsNullOrEmpty(codeableConcept?.Text) ? codeableConcept.Text : codeableConcept?.Coding?.FirstOrDefault()?.Display;

        public static string FirstDisplayValue(this List<CodeableConcept> list) => list?.FirstOrDefault().DisplayValue();

        public static void CheckIsCoded(this CodeableConcept codeableConcept)
        {
            if (codeableConcept?.Coding == null || codeableConcept.Coding.Count == 0) throw new ArgumentException("Entry is not coded");
        }

        /// <summary>
        /// Looks first for a coding whose system is the mapped scheme, then for one whose system
        /// equals the scheme string exactly.
        /// </summary>
        public static Coding FindPreferredScheme(this CodeableConcept codeableConcept, string scheme) =>
            codeableConcept?.Coding?.Find(c => c.System == CodeScheme.PreferredFhirScheme(scheme)) ?? codeableConcept?.Coding?.Find(c => c.System == scheme);

        public static string GetSnomedDescriptionId(this Coding coding)
        {
            // Uses the first extension whose URL is in the known description-id list. Its nested
            // "descriptionId" value wins over its own value, and a value that is not an Id gives
            // null.
            var extension = coding?.Extension?.FirstOrDefault(e => CodeScheme.SnomedDescriptionIdExtensionUrls.Contains(e.Url));
            return ((extension?.GetExtension("descriptionId")?.Value ?? extension?.Value) as Id)?.Value;
        }

        public static CodeableConcept SeverityToCodeableConcept(bool isSevere, string altSystem, string altCode, string altDisplay)
        {
            // SNOMED severe or mild, plus an alternative coding when altCode is non-empty.
            var severity = CreateCodeableConcept("SNOMED", isSevere ? "24484000" : "255604002", isSevere ? "Severe" : "Mild");
            severity.AddCoding(altSystem, altCode, altDisplay);
            return severity;
        }

        /// <summary>
        /// Non-abnormal results get no interpretation at all (null), not a "normal" code.
        /// </summary>
        public static CodeableConcept ToAbnormalCode(bool abnormal) => abnormal ? CreateCodeableConcept(Utils.ObservationInterpretationCodeSystem3, "A", "Abnormal") : null;
        #endregion

        #region Extensions
        public static void TryAddExtension(this IExtendable extendable, string url, string value)
        {
            // An empty string adds nothing.
            if (!string.IsNullOrEmpty(value)) extendable.AddExtension(url, new FhirString(value));
        }

        public static void TryAddExtension(this IExtendable extendable, string url, int value, bool allowZero)
        {
            // Zero is skipped unless allowZero is set.
            if (value != 0 || allowZero) extendable.AddExtension(url, new Integer(value));
        }

        public static void TryAddExtensionAsCodeableConcept(this IExtendable extendable, string url, string system, string code, string display)
        {
            // Nothing is added when the code is empty.
            if (!string.IsNullOrEmpty(code)) extendable.AddExtension(url, CreateCodeableConcept(system, code, display));
        }

        public static string GetStringExtension(this IExtendable extendable, string url) => (extendable?.GetExtension(url)?.Value as FhirString)?.Value;

        public static void AddAssociatedEncounter(this IExtendable extendable, string encounterId) =>
            extendable.AddExtension(Utils.AssociatedEncounterExtension, ResourceReference(FhirResourceReference.Encounter, encounterId));

        /// <summary>
        /// Builds a complex extension whose sub-extensions are type, status and period, then
        /// appends it. The period is null when both dates are empty.
        /// </summary>
        public static void AddCareConnectRegistrationExtension(IExtendable extendable, string registrationStart, string registrationType, CodeableConcept registrationStatus, string registrationEnd)
        {
            var details = new Extension(Utils.CareConnectGpcRegistrationDetailsExtension, null) { Extension = new List<Extension>() };
            details.AddExtension("registrationType", CreateCodeableConcept(Utils.CareConnectRegistrationTypeCodeSystem, registrationType, registrationType));
            details.AddExtension("registrationStatus", registrationStatus);
            details.AddExtension("registrationPeriod", registrationStart.CreatePeriod(registrationEnd));
            AddExtension(extendable, details);
        }

        public static void AddCareConnectRepeatInfoExtension(this MedicationRequest request, int? repeatsAllowed, int repeatsIssued, DateTime authorisationExpiry)
        {
            var repeatInformation = new Extension(Utils.CareConnectGpcRepeatInfoExtension, null) { Extension = new List<Extension>() };
            // Allowed repeats are written only when known, issued repeats always, and the expiry
            // only when it is not DateTime.MinValue.
            if (repeatsAllowed.HasValue) repeatInformation.AddExtension("numberOfRepeatPrescriptionsAllowed", new Integer(repeatsAllowed));
            repeatInformation.AddExtension("numberOfRepeatPrescriptionsIssued", new Integer(repeatsIssued));
            if (authorisationExpiry != DateTime.MinValue) repeatInformation.AddExtension("authorisationExpiryDate", new FhirDateTime(authorisationExpiry));
            AddExtension(request, repeatInformation);
        }

        public static void AddPrescriptionTypeExtension(this MedicationRequest request)
        {
            // Reads the Intent, so it must run after Intent is set: Plan means repeat, and
            // anything else, including unset, means acute.
            var isRepeat = request.Intent == MedicationRequest.MedicationRequestIntent.Plan;
            request.AddExtension(Utils.CareConnectGpcPrescriptionTypeExtension, CreateCodeableConcept(Utils.CareConnectGpcPrescriptionTypeScheme, isRepeat ? "repeat" : "acute", isRepeat ? "Repeat" : "Acute"));
        }

        /// <summary>
        /// Creates the extension list on demand and appends, leaving any existing extension with
        /// the same URL in place.
        /// </summary>
        private static void AddExtension(IExtendable extendable, Extension extension)
        {
            if (extendable.Extension == null) extendable.Extension = new List<Extension>();
            extendable.Extension.Add(extension);
        }
        #endregion

        #region Clinical items
        public static void AppendId(this Resource resource, string addition)
        {
            if (resource == null || string.IsNullOrEmpty(addition)) return;
            // Example: id "12" with addition "-a" becomes "12-a". A null resource or empty
            // addition leaves the id as it is.
            resource.Id = $"{resource.Id}{addition}";
        }

        /// <summary>
        /// Null when both ends are empty; a single empty end becomes null.
        /// </summary>
        public static Period CreatePeriod(this string start, string end) =>
            string.IsNullOrEmpty(start) && string.IsNullOrEmpty(end) ? null : new Period { Start = Utils.EmptyStringToNull(start), End = Utils.EmptyStringToNull(end) };

        /// <summary>
        /// A null component is ignored, and the component list is created on first use.
        /// </summary>
        public static void AddComponent(this Observation observation, Observation.ComponentComponent component)
        {
            if (component == null) return;
            if (observation.Component == null) observation.Component = new List<Observation.ComponentComponent>();
            observation.Component.Add(component);
        }

        public static Quantity.QuantityComparator? ToQuantityComparator(this string op)
        {
            // Spaces are removed before matching, so " < = " reads as "<=". "=" or anything
            // unrecognised gives null.
            switch (op?.Trim().Replace(" ", string.Empty))
            {
                case "<": return Quantity.QuantityComparator.LessThan;
                case "<=": return Quantity.QuantityComparator.LessOrEqual;
                case ">=": return Quantity.QuantityComparator.GreaterOrEqual;
                case ">": return Quantity.QuantityComparator.GreaterThan;
                default: return null;
            }
        }

        /// <summary>
        /// The ref arguments are overwritten only when a value exists; on false they keep what the
        /// caller passed.
        /// </summary>
        public static bool TryGetValue(this Quantity quantity, ref decimal? value, ref string unit)
        {
            if (quantity?.Value == null) return false;
            value = quantity.Value;
            unit = quantity.Unit;
            return true;
        }

        public static SimpleQuantity ToSimpleQuanity(this decimal? value) => value.HasValue ? new SimpleQuantity { Value = value } : null;

        /// <summary>
        /// Null for empty text, so an absent note yields no annotation list.
        /// </summary>
        public static List<Annotation> AsAnnotationList(this string text, string elementId = null) =>
            string.IsNullOrEmpty(text) ? null : new List<Annotation> { new Annotation { ElementId = elementId, Text = text } };

        /// <summary>
        /// Empty texts are dropped. Joined gives one annotation from Utils.JoinStrings, otherwise
        /// one per text; null when nothing remains.
        /// </summary>
        public static List<Annotation> AsAnnotationList(this IEnumerable<string> texts, bool joined)
        {
            var notes = texts.Where(text => !string.IsNullOrEmpty(text)).ToArray();
            if (notes.Length == 0) return null;
            return joined ? Utils.JoinStrings(notes).AsAnnotationList() : notes.Select(text => new Annotation { Text = text }).ToList();
        }

        /// <summary>
        /// Joins note texts with newlines by default. Null for a null or empty list, or when the
        /// joined text is empty.
        /// </summary>
        public static string AsText(this List<Annotation> notes, string separator = "\n") =>
            notes.IsNullOrEmpty() ? null : Utils.SeparatedStrings(separator, notes.Select(note => note.Text).ToArray()).EmptyStringToNull();

        /// <summary>
        /// Category is set only for drug allergies, but the allergy-type extension is always added.
        /// </summary>
        public static void AddAllergyType(this AllergyIntolerance allergy, bool isMedication)
        {
            if (isMedication) allergy.Category = new List<AllergyIntolerance.AllergyIntoleranceCategory?> { AllergyIntolerance.AllergyIntoleranceCategory.Medication };
            allergy.AddExtension(Utils.AllergyTypeExtension, CreateCodeableConcept(isMedication ? Utils.DrugAllergyTypeDisplay : Utils.NonDrugAllergyTypeDisplay));
        }

        /// <summary>
        /// A null category list counts as not a drug allergy.
        /// </summary>
        public static bool IsDrugAllergy(this AllergyIntolerance allergy) => allergy.Category?.Contains(AllergyIntolerance.AllergyIntoleranceCategory.Medication) == true;

        public static List<CodeableConcept> DrugAllergyConcept() => CreateCodeableConceptList(Utils.DrugAllergyTypeDisplay);

        public static Medication ToMedication(this CodeableConcept code, string id) =>
            code == null ? null : new Medication { Meta = MetaProfile(Utils.CareConnectGpcMedication), Id = id, Code = code };

        /// <summary>
        /// Matches the reference id against contained Medication resources; null when none matches.
        /// </summary>
        public static CodeableConcept ContainedMedication(this MedicationRequest request)
        {
            var id = (request.Medication as ResourceReference)?.Reference?.TrimStart('#');
            return request.Contained.OfType<Medication>().FirstOrDefault(medication => medication.Id == id)?.Code;
        }

        /// <summary>
        /// A document is invalid when its first attachment carries no data.
        /// </summary>
        public static bool Invalid(this DocumentReference document) => document.Content?.FirstOrDefault()?.Attachment?.Data == null;

        public static Practitioner ToPractitioner(this IUser user)
        {
            // The user id comes first, then one identifier per entry labelled with its key;
            // identifiers with empty values are dropped.
            var identifiers = new[] { CreateIdentifier(null, user.Id) }.Concat(user.Identifiers.Select(kvp => CreateIdentifier(null, kvp.Value, kvp.Key)));
            return new Practitioner
            {
                Meta = MetaProfile(Utils.CareConnectGpcPractitioner),
                Id = user.Id,
                Identifier = identifiers.Where(identifier => identifier != null).ToList(),
                Name = CreateHumanNameList(user.Title, user.Forenames, user.Surname),
                Telecom = CreateWorkTelecomList(user.Telephone, user.Email, user.Fax)
            };
        }
        #endregion

        /// <summary>
        /// A null item gives a null list, never an empty one.
        /// </summary>
        private static List<T> AsList<T>(T item) where T : class => item == null ? null : new List<T> { item };
    }
}
