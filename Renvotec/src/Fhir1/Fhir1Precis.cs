/*
 * Turns a FHIR bundle given as JSON into one of three results: the parsed bundle itself, a
 * plain-text summary held in a comment-note Condition, or a PDF set of Encounter,
 * DocumentReference and Binary. ApplyOperation parses the JSON, picks the output from the
 * operation name and the text limit, and builds a PrecisData from the bundle's encounter and
 * entries. Each entry is rendered by a ToPrecisString overload into one comma-joined line, and the
 * lines are grouped into five sections. A text summary that would exceed the limit is switched to
 * the PDF form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Binary = Hl7.Fhir.Model.Binary;
using FhirString = Hl7.Fhir.Model.FhirString;

namespace Fhir1
{
    public static class Fhir1Precis
    {
        private const string AsText = "$astext";
        private const string AsPdf = "$aspdf";

        /// <summary>
        /// The operation is $astext or $aspdf in any letter case; null or empty returns the parsed
        /// bundle unchanged, and anything else throws ArgumentException. A textLimit of zero
        /// disables every length check.
        /// </summary>
        public static Bundle ApplyOperation(this string json, string operation, int textLimit = default(int))
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return EmptyBundle();
            }

            var bundle = FhirParser.ParseBundleFromJson(json);
            Condition condition = textLimit == 0 ? null : bundle.GetSingleCondition();
            // A long single condition forces PDF output: e.g. with textLimit 500 and 800
            // characters of notes, an encounter built from the condition is added and the
            // operation becomes $aspdf, whatever was requested. When textLimit is zero, condition
            // is null and the length compares as 0.
            if ((condition?.Notes?.Length ?? 0) > textLimit)
            {
                bundle.Entries.Add(FhirUtils.CreateResourceEntry(CreateEncounter(condition)));
                operation = AsPdf;
            }

            if (string.IsNullOrEmpty(operation))
            {
                return bundle;
            }
            // Lowercasing lets $AsText or $ASPDF match the constants too.
            operation = operation.ToLowerInvariant();
            if (operation != AsText && operation != AsPdf)
            {
                throw new ArgumentException("Invalid operation for Post \"Patient\"");
            }

            var precisData = CreatePrecisData(bundle);
            // A bundle that yields invalid data produces an empty bundle instead of an error.
            if (precisData.Invalid)
            {
                return EmptyBundle();
            }

            return operation == AsText ? precisData.ToCommentNote(textLimit) : ToDocument(precisData);
        }

        private static Bundle ToDocument(PrecisData precisData)
        {
            Bundle bundle = EmptyBundle();
            // The random name without its extension becomes the Binary Id, the document's master
            // identifier with .pdf added, and the target of its Location, which ties the three
            // entries together.
            string randomFile = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());

            // Ids 1 and 2 are fixed in every document bundle; only the Binary carries the random
            // name.
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(CreateEncounter(precisData, "1")));
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(CreateDocumentReference(precisData, "2", randomFile)));
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(CreateBinary(precisData, randomFile)));

            return bundle;
        }

        private static Encounter CreateEncounter(Condition condition)
        {
            // Renumbering the condition to 2 keeps it from clashing with the encounter's Id 1.
            condition.Id = "2";
            // The encounter takes its subject and end date from the condition, the two fields
            // CreatePrecisData reads from an encounter.
            return new Encounter
            {
                Id = "1",
                Status = Encounter.EncounterState.Finished,
                Class = Encounter.EncounterClass.Ambulatory,
                Subject = condition.Subject,
                Period = new Period
                {
                    End = condition.DateAsserted
                }
            };
        }

        private static Encounter CreateEncounter(PrecisData precisData, string id)
        {
            return new Encounter
            {
                Id = id,
                Status = Encounter.EncounterState.Finished,
                Class = Encounter.EncounterClass.Ambulatory,
                Subject = new ResourceReference{Reference = precisData.Patient},
                Period = new Period
                {
                    End = DateUtils.ConvertDefaultDateToFhirDate(precisData.EncounterDate)
                }
            };
        }

        private static DocumentReference CreateDocumentReference(PrecisData precisData, string id, string binaryId)
        {
            return new DocumentReference
            {
                Id = id, 
                MasterIdentifier = FhirUtils.CreateIdentifier(binaryId, binaryId+".pdf"),
                Subject = new ResourceReference{Reference = precisData.Patient},
                Type = CreateDocumentType(), 
                Indexed = DateUtils.DefaultDateStringToDate(precisData.EncounterDate), 
                Description = precisData.Title,
                MimeType = "application/pdf",
                Location = Utils.ResourceReferenceAsUri(binaryId, FhirResourceReference.Binary)
            };
        }

        private static CodeableConcept CreateDocumentType()
        {
            return FhirUtils.CreateCodeableConcept("http://loinc.org/", "55112-7", "Document summary", UriKind.Absolute);
        }

        private static Binary CreateBinary(PrecisData precisData, string id)
        {
            // The PDF bytes come from PrecisData, stored under the same random name the
            // DocumentReference points at.
            return new Binary
            {
                Id = id, 
                ContentType = "application/pdf",
                Content = precisData.AsPdfBinary()
            };
        }

        private static Bundle ToCommentNote(this PrecisData precisData, int textLimit)
        {
            // A positive limit that the rendered text exceeds turns the comment note into the PDF
            // set, e.g. limit 500 with 620 characters of text.
            if (textLimit > 0 && precisData.AsText.Length > textLimit)
            {
                return ToDocument(precisData);
            }

            Bundle bundle = EmptyBundle();

            // The summary travels as the Notes of a single Condition, coded as a READ2 and SNOMED
            // comment note, dated at the encounter and pointing at the same patient.
            bundle.Entries.Add(FhirUtils.CreateResourceEntry(new Condition
            {
                Id = "1",
                Subject = new ResourceReference{Reference = precisData.Patient},
                DateAsserted = DateUtils.ConvertDefaultDateToFhirDate(precisData.EncounterDate),
                Code = FhirUtils.CreateCodeableConcept("READ2", "9b04.",
                    "Comment note", "SNOMED", "37331000000100", "Comment note"),
                Notes = precisData.AsText
            }));

            return bundle;
        }

        private static Bundle EmptyBundle()
        {
            // Every output bundle shares this title and fixed Id, with the current time as its
            // timestamp.
            return new Bundle("Patient medical record", FhirSystemTime.Now())
            {
                Id = new Uri("http://galrifen.com/medicalrecord")
            };
        }

        private static PrecisData CreatePrecisData(Bundle bundle)
        {
            var precisData = new PrecisData(bundle.Title);
            // With no entries only the title is set, leaving encounter date and patient unset.
            if (bundle.Entries == null || bundle.Entries.Count == 0)
            {
                return precisData;
            }

            // Cast throws if any entry is not a ResourceEntry.
            var entries = bundle.Entries.Cast<ResourceEntry>().ToList();
            Encounter encounter = entries.CheckEntriesAndGetEncounter();
            // The encounter period is formatted in the default date format; when that gives null
            // or empty text, the current date is used instead.
            precisData.EncounterDate = encounter.Period.ToDateOrDateTimeString(DateUtils.DefaultDateFormat);
            if (string.IsNullOrEmpty(precisData.EncounterDate))
            {
                precisData.EncounterDate = DateUtils.ToDefaultDateString(FhirSystemTime.Now().DateTime);
            }

            // The patient is the encounter's subject reference and stays null when the encounter
            // has no subject.
            precisData.Patient = encounter.Subject?.Reference;
            entries.ToPrecis(precisData);
            return precisData;
        }

        private static void ToPrecis(this List<ResourceEntry> entries, PrecisData precisData)
        {
            // Sections are added in this fixed order, and each receives every entry, not only
            // those of its own type.
            precisData.AddSection("Conditions/Problems", entries.Conditions(precisData.EncounterDate));
            precisData.AddSection("Observations", entries.Observations(precisData.EncounterDate));
            precisData.AddSection("Allergies", entries.Allergies(precisData.EncounterDate));
            precisData.AddSection("Medication", entries.Medication(precisData.EncounterDate));
            precisData.AddSection("Immunizations", entries.Immunisations(precisData.EncounterDate));
        }

        private static IEnumerable<string> Conditions(this IEnumerable<ResourceEntry> entries, string date)
        {
            // Entries of other resource types cast to null and ToPrecisString returns null for
            // them, so each section's sequence carries nulls for them; the Select is lazy and runs
            // only when enumerated.
            return entries.Select(e => e.Resource as Condition).Select(c => c.ToPrecisString(date));
        }

        private static IEnumerable<string> Observations(this IEnumerable<ResourceEntry> entries, string date)
        {
          return  entries.Select(e => e.Resource as Observation).Select(o => o.ToPrecisString(date));
        }

        private static IEnumerable<string> Allergies(this IEnumerable<ResourceEntry> entries, string date)
        {
            return entries.Select(e => e.Resource as AllergyIntolerance).Select(a => a.ToPrecisString(date));
        }

        private static IEnumerable<string> Medication(this IEnumerable<ResourceEntry> entries, string date)
        {
            return entries.Select(e => e.Resource as MedicationPrescription).Select(m => m.ToPrecisString(date));
        }

        private static IEnumerable<string> Immunisations(this IEnumerable<ResourceEntry> entries, string date)
        {
            return entries.Select(e => e.Resource as Immunization).Select(i => i.ToPrecisString(date));
        }

        /// <summary>
        /// Each overload returns null for a null resource and otherwise joins its parts with
        /// commas: the date, passed with the encounter date to AddDate, then the content fields,
        /// then extension text.
        /// </summary>
        public static string ToPrecisString(this Condition condition, string encounterDate = null)
        {
            if (condition == null)
            {
                return null;
            }

            var strings = new Strings();
            strings.AddDate(DateUtils.ConvertFhirDateToDefaultDate(condition.DateAsserted), encounterDate);
            strings.AddText((condition.Code).DisplayValue());
            strings.AddText(condition.Notes);
            strings.AddExtensions(condition);
            return strings.AsCommaString();
        }

        public static string ToPrecisString(this Observation observation, string encounterDate = null)
        {
            if (observation == null)
            {
                return null;
            }

            var strings = new Strings();
            strings.AddDate(DateUtils.ToDefaultDateString(observation.Issued), encounterDate);
            // A value that is not a Quantity counts as null, so only the name's display text is
            // added; a Quantity with no value adds nothing, not even the name.
            strings.AddQuantity(observation.Value as Quantity, observation.Name.DisplayValue());
            strings.AddResourceReference(observation.Specimen);
            strings.AddText(observation.Comments);
            strings.AddExtensions(observation);
            return strings.AsCommaString();
        }

        public static string ToPrecisString(this AllergyIntolerance allergy, string encounterDate = null)
        {
            if (allergy == null)
            {
                return null;
            }

            var strings = new Strings();
            strings.AddDate(DateUtils.ConvertFhirDateToDefaultDate(allergy.RecordedDate), encounterDate);
            strings.AddResourceReference(allergy.Substance);
            strings.AddExtensions(allergy);
            return strings.AsCommaString();
        }

        public static string ToPrecisString(this Immunization immunization, string encounterDate = null)
        {
            if (immunization == null)
            {
                return null;
            }

            var strings = new Strings();
            strings.AddDate(DateUtils.ConvertFhirDateToDefaultDate(immunization.Date), encounterDate);
            strings.AddText(immunization.VaccineType.DisplayValue());
            strings.AddExtensions(immunization);
            return strings.AsCommaString();
        }

        public static string ToPrecisString(this MedicationPrescription prescription, string encounterDate = null)
        {
            if (prescription == null)
            {
                return null;
            }

            var strings = new Strings();
            strings.AddDate(DateUtils.ConvertFhirDateToDefaultDate(prescription.DateWritten), encounterDate);
            // A missing medication reference shows as unknown medication.
            strings.AddResourceReference(prescription.Medication, "unknown medication");
            if (prescription.DosageInstruction != null && prescription.DosageInstruction.Count > 0)
            {
                // Only the first dosage instruction's text is used.
                strings.AddText(prescription.DosageInstruction[0].Text);
            }
            if (prescription.Dispense != null)
            {
                // The dispensed quantity is added without a label.
                strings.AddQuantity(prescription.Dispense.Quantity);
            }
            strings.AddExtensions(prescription);
            return strings.AsCommaString();
        }

        private static void AddExtensions(this Strings strings, IExtendable extendable)
        {
            // The active-problem flag adds the word Active; the code-list display goes through
            // AddTextIfNew, while notes and prescription type go through AddText.
            if (extendable.GetBooleanExtension("http://fhir.mireto.com/activeProblem"))
            {
                strings.AddText("Active");
            }
            string codeList = FhirUtils.GetCodeableConceptExtension(extendable, "http://fhir.mireto.com/codeList").DisplayValue();
            strings.AddTextIfNew(codeList);
            strings.AddText(FhirUtils.GetStringExtension(extendable, "http://fhir.mireto.com/notes"));
            strings.AddText(FhirUtils.GetStringExtension(extendable, "http://fhir.mireto.com/prescriptionType"));
        }

        private static void AddResourceReference(this Strings strings, ResourceReference reference, string defaultText = null)
        {
            if (reference == null)
            {
                strings.AddText(defaultText);
                return;
            }
            // Prefers the display text and falls back to the raw reference when the display is
            // blank; a null reference adds the default text, which may itself be null.
            strings.AddText(string.IsNullOrWhiteSpace(reference.Display) ? reference.Reference : reference.Display);  
        }

        private static void AddQuantity(this Strings strings, Quantity quantity, string displayText = null)
        { 
            if (quantity == null)
            {
                strings.AddText(displayText);
                return; 
            }

            decimal? value;
            string unit;
            // A quantity with no value adds nothing, not even the display text, unlike a null
            // quantity, which adds the display text alone.
            if (!quantity.TryGetValue(out value, out unit))
            {
                // Quantity has no value - ignore                                  
                return;
            }
            // Otherwise label, value and unit go to the Strings method of the same name, e.g.
            // label Weight with value 70 and unit kg.
            strings.AddQuantity(displayText, value, unit);
        }
    }
}
