using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Common;
using Hl7.Fhir.Model;

namespace Fhir3
{
    /// <summary>
    /// FHIR STU3 twin of Fhir1.Fhir1Precis: turns a consultation bundle into a text comment note ($astext)
    /// or a PDF document ($aspdf).
    /// </summary>
    public static class Fhir3Precis
    {
        /// <summary>
        /// Operation names are compared after lower-casing, so "$AsText" matches too.
        /// </summary>
        private const string AsText = "$astext";
        private const string AsPdf = "$aspdf";

        /// <summary>
        /// An empty or null bundle gives a fresh empty bundle. A textLimit of 0 turns off both
        /// length checks.
        /// </summary>
        public static Bundle ApplyOperation(this Bundle bundle, string operation, int textLimit = default(int))
        {
            if (bundle?.Entry == null || bundle.Entry.Count == 0) return FhirUtils3.EmptyBundle();

            var condition = textLimit == 0 ? null : bundle.GetSingleCondition();
            // Applies only when the bundle is exactly one Condition. Example: limit 500 and a
            // 620-character note adds an Encounter and switches to $aspdf, even if the caller
            // asked for $astext or gave no operation.
            if ((condition?.Note.AsText()?.Length ?? 0) > textLimit)
            {
                bundle.AddResourceEntry(CreateEncounter(condition));
                operation = AsPdf;
            }

            // With no operation and no forced PDF, the input bundle is returned unchanged.
            if (string.IsNullOrEmpty(operation)) return bundle;
            operation = operation.ToLowerInvariant();
            if (operation != AsText && operation != AsPdf) throw new ArgumentException("Invalid operation for Post \"Patient\"");

            var precisData = CreatePrecisData(bundle);
            // Invalid precis data yields an empty bundle rather than an error.
            if (precisData.Invalid) return FhirUtils3.EmptyBundle();
            return operation == AsText ? ToCommentNote(precisData, textLimit) : ToDocument(precisData);
        }

        private static Encounter CreateEncounter(Condition condition)
        {
            // Mutates the posted condition: it is renumbered "2" so the new Encounter can take
            // "1". The encounter's end date is taken from the condition's asserted date.
            condition.Id = "2";
            return new Encounter { Id = "1", Status = Encounter.EncounterStatus.Finished, Subject = condition.Subject, Period = new Period { End = condition.AssertedDate } };
        }

        private static Bundle ToCommentNote(PrecisData precisData, int textLimit)
        {
            // Text longer than a positive limit falls back to the PDF form.
            if (textLimit > 0 && precisData.AsText.Length > textLimit) return ToDocument(precisData);

            var bundle = FhirUtils3.EmptyBundle();
            bundle.AddResourceEntry(new Condition
            {
                Id = "1",
                Subject = new ResourceReference { Reference = precisData.Patient },
                AssertedDate = DateUtils.ConvertDefaultDateToFhirDate(precisData.EncounterDate),
                Code = FhirUtils3.CreateCodeableConcept("READ2", "9b04.", "Comment note", "SNOMED", "37331000000100"),
                Note = precisData.AsText.AsAnnotationList()
            });
            return bundle;
        }

        private static Bundle ToDocument(PrecisData precisData)
        {
            var bundle = FhirUtils3.EmptyBundle();
            // The random base name plus ".pdf" serves as both the master identifier and the
            // attachment title.
            var fileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".pdf";
            var pdf = precisData.AsPdfBinary();
            var patient = new ResourceReference { Reference = precisData.Patient };

            bundle.AddResourceEntry(new Encounter
            {
                Id = "1",
                Status = Encounter.EncounterStatus.Finished,
                Subject = patient,
                Period = new Period { End = DateUtils.ConvertDefaultDateToFhirDate(precisData.EncounterDate) }
            });
            bundle.AddResourceEntry(new DocumentReference
            {
                Id = "2",
                MasterIdentifier = FhirUtils3.CreateIdentifier(null, fileName),
                Subject = patient,
                Type = FhirUtils3.CreateCodeableConcept("http://loinc.org", "55112-7", "Document summary"),
                Indexed = DateUtils.DefaultDateStringToDate(precisData.EncounterDate),
                Description = precisData.Title,
                Content = new List<DocumentReference.ContentComponent>
                {
                    new DocumentReference.ContentComponent
                    {
                        // The attachment hash is the SHA-1 of the PDF bytes.
                        Attachment = new Attachment { ContentType = "application/pdf", Data = pdf, Hash = SHA1.HashData(pdf), Title = fileName }
                    }
                }
            });
            return bundle;
        }

        /// <summary>
        /// CheckEntriesAndGetEncounter throws unless there is exactly one Encounter and only
        /// allowed resource types. DocumentReference is not allowed here.
        /// </summary>
        private static PrecisData CreatePrecisData(Bundle bundle)
        {
            var precisData = new PrecisData(null);
            var resources = bundle.ToResourceList();
            var encounter = resources.CheckEntriesAndGetEncounter();
            // Uses the encounter period's end or start. If neither gives a date, the current
            // system time is used instead.
            precisData.EncounterDate = DateUtils.FhirEndOrStartToFormattedDateOrDateTime(encounter.Period?.Start, encounter.Period?.End, DateUtils.DefaultDateFormat);
            if (string.IsNullOrEmpty(precisData.EncounterDate))
            {
                precisData.EncounterDate = DateUtils.ToDefaultDateString(FhirSystemTime.Now().DateTime);
            }

            precisData.Patient = encounter.Subject?.Reference;
            // The encounter date is copied into a local so every section lambda formats item dates
            // against it.
            var date = precisData.EncounterDate;
            // Sections are added in this fixed order, each resource becoming one comma-separated
            // line.
            precisData.AddSection("Conditions/Problems", resources.OfType<Condition>().Select(c => Precis(c.AssertedDate, date, c.Code.DisplayValue(), c.Note.AsText())));
            precisData.AddSection("Observations", resources.OfType<Observation>().Select(o => Precis(o.Issued, date, o)));
            precisData.AddSection("Allergies", resources.OfType<AllergyIntolerance>().Select(a => Precis(a.AssertedDate, date, a.Code.DisplayValue(), a.Reaction?.FirstOrDefault()?.Substance.DisplayValue(), a.Note.AsText())));
            precisData.AddSection("Medication", resources.OfType<MedicationRequest>().Select(m => Precis(m, date)));
            precisData.AddSection("Immunizations", resources.OfType<Immunization>().Select(i => Precis(i.Date, date, i.VaccineCode.DisplayValue(), i.Note.AsText())));
            return precisData;
        }

        /// <summary>
        /// The date comes first, then the texts in the order given.
        /// </summary>
        private static string Precis(string fhirDate, string encounterDate, params string[] texts)
        {
            var strings = new Strings();
            strings.AddDate(DateUtils.ConvertFhirDateToDefaultDate(fhirDate), encounterDate);
            foreach (var text in texts) strings.AddText(text);
            return strings.AsCommaString();
        }

        private static string Precis(DateTimeOffset? issued, string encounterDate, Observation observation)
        {
            var strings = new Strings();
            strings.AddDate(DateUtils.ToDefaultDateString(issued), encounterDate);
            var quantity = observation.Value as Quantity;
            // A numeric value is shown as a labelled quantity; otherwise only the code's display
            // name is added.
            if (quantity?.Value != null) strings.AddQuantity(observation.Code.DisplayValue(), quantity.Value, quantity.Unit);
            else strings.AddText(observation.Code.DisplayValue());
            strings.AddText(observation.Comment);
            return strings.AsCommaString();
        }

        private static string Precis(MedicationRequest prescription, string encounterDate)
        {
            var strings = new Strings();
            strings.AddDate(DateUtils.ConvertFhirDateToDefaultDate(prescription.AuthoredOn), encounterDate);
            // The drug name comes from an inline CodeableConcept or else from a contained
            // Medication resolved by its "#id" reference.
            strings.AddText((prescription.Medication as CodeableConcept ?? prescription.ContainedMedication()).DisplayValue(), "unknown medication");
            strings.AddText(prescription.DosageInstruction?.FirstOrDefault()?.Text);
            var quantity = prescription.DispenseRequest?.Quantity;
            // The dispense quantity is added without a label.
            if (quantity?.Value != null) strings.AddQuantity(null, quantity.Value, quantity.Unit);
            return strings.AsCommaString();
        }
    }
}
