/*
 * Turns one patient's record entries (encounters, diagnoses, problems, measurements,
 * immunisations, blood pressures, medications, allergies, smoking, operations, alcohol and plain
 * values) into FHIR resources wrapped as bundle entries. Each Add override builds a resource
 * through the matching EntryResource overload, wraps it with FhirUtils.CreateResourceEntry and
 * appends it to the inherited Entries list. Init stores a patient reference that every resource
 * uses as its subject or patient, so Init must have run before any Add method. Static helpers map
 * read codes, clinicians, dates, quantities, priorities and allergy enums onto FHIR types.
 */
namespace TaldaLix.Fhir1
{
    using System;
    using System.Collections.Generic;
    using Common;
    using global::Fhir1;
    using Hl7.Fhir.Model;
    using PatientGateway;

    /// <summary>
    /// Fills the base class's entry list with BundleEntry-based entries, one or more per record
    /// item depending on its kind.
    /// </summary>
    public class Fhir1Entries : FhirEntries<BundleEntry>
    {
        /// <summary>
        /// Patient reference built once from the NHS number and shared by every resource this
        /// instance creates.
        /// </summary>
        private ResourceReference _patientReference;

        public Fhir1Entries(IPatientDetail patientDetail) : base(patientDetail)
        {
        }

        protected override void Init(IPatientDetail patientDetail)
        {
            // The null-conditional chain passes a null NHS number when patientDetail or its
            // Patient is missing, rather than throwing here.
            _patientReference = FhirUtils.CreateNameValueResourceReference(
                FhirResourceReference.Patient,
                patientDetail?.Patient?.NhsNumber);
        }

        protected override void AddEncounter(IEncounter encounter)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(encounter)));
        }

        protected override void AddDiagnosis(IDiagnosis diagnosis)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(diagnosis)));
        }

        protected override void AddProblem(IProblem problem)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(problem)));
        }

        protected override void AddMeasurement(IMeasurement measurement)
        {
            // The argument's static type is IMeasurement, so overload resolution picks the
            // measurement overload, which adds the numeric value on top of the common observation
            // fields.
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(measurement)));
        }

        protected override void AddImmunisation(IImmunisation immunisation)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(immunisation)));
        }
        
        protected override void AddBloodPressure(IBloodPressure bloodPressure)
        {
            // The parent's code is built straight from the read code, without the extra generic
            // coding that the CodeableConcept helper adds; it is null when the blood pressure has
            // no read code.
            CodeableConcept codeableConceptCode =
                bloodPressure.ReadCode == null
                    ? null
                    : FhirUtils.CreateCodeableConcept(
                        "READ2",
                        bloodPressure.ReadCode.Code,
                        bloodPressure.ReadCode.Description,
                        UriKind.Relative);

            // Represent systolic and diastolic reading by individual value items and one parent.
            ResourceEntry entrySystolic = ValueEntry(bloodPressure, "mm Hg", bloodPressure.Systolic, ReadCodedItem.Create("2469.00", "Systolic blood pressure"), ".1");
            // Both child observations are built from the same blood pressure entry and start with
            // the same Id, so the ".1" and ".2" suffixes passed through to AppendId keep them
            // apart.
            ResourceEntry entryDiastolic = ValueEntry(bloodPressure, "mm Hg", bloodPressure.Diastolic, ReadCodedItem.Create("246A.00", "Diastolic blood pressure"), ".2");

            // The parent observation is created from the two child entries, so both children must
            // exist before this call.
            ResourceEntry entry = BloodPressureLink.CreateBloodPressureParentobservation(entrySystolic, entryDiastolic, codeableConceptCode);

            // The parent is added ahead of its systolic and diastolic children.
            Entries.Add(entry);
            Entries.Add(entrySystolic);
            Entries.Add(entryDiastolic);
        }

        protected override void AddMedication(IMedication prescription)
        {
            // The medication resource is built first because the prescription references it; it is
            // null when the medication has no Drug.
            Medication medicationEntry = MedicationResource(prescription);
            MedicationPrescription medicationPrescription = EntryResource(prescription, medicationEntry);
            // The cast yields null for medications that are not IPrescription, and Prescriber then
            // returns a null prescriber.
            medicationPrescription.Prescriber = Prescriber(prescription as IPrescription);
            medicationPrescription.Status = Status(prescription);

            // The prescription entry is added before the medication entry it points to.
            Entries.Add(FhirUtils.CreateResourceEntry(medicationPrescription));
            Entries.Add(FhirUtils.CreateResourceEntry(medicationEntry));
        }

        protected override void AddNonDrugAllergy(INonDrugAllergy nonDrugAllergy)
        {
            AllergyIntolerance resource = EntryResource(nonDrugAllergy);
            // The substance is a text-only reference taken from the read code's description and is
            // left null when there is none.
            resource.Substance = SimpleResourceReference(nonDrugAllergy.ReadCode);
            Entries.Add(FhirUtils.CreateResourceEntry(resource));
        }

        protected override void AddDrugAllergy(IDrugAllergy drugAllergy)
        {
            AllergyIntolerance resource = EntryResource(drugAllergy);
            // The substance text comes from the drug's description and falls back to the allergy's
            // Text when that description is empty.
            resource.Substance = SimpleResourceReference(drugAllergy.Drug, drugAllergy.Text);
            // The drug's coded concept, carrying both read and SNOMED codings, is kept as an
            // extension because the substance holds only text.
            FhirUtils.AddExtension(resource, "http://fhir.records.example/drugList", CodeableConcept(drugAllergy.Drug));
            Entries.Add(FhirUtils.CreateResourceEntry(resource));
        }

        protected override void AddSmoking(ISmoking smoking)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(smoking)));
        }

        protected override void AddOperation(IOperation operation)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(operation)));
        }

        protected override void AddAlcohol(IAlcohol alcohol)
        {
            Entries.Add(FhirUtils.CreateResourceEntry(EntryResource(alcohol)));
        }

        protected override void AddValue(IObservation obs, string units, double value, ReadCodedItem readCode = null)
        {
            // Entry point for a single numeric reading of any observation; no id suffix is
            // applied.
            Entries.Add(ValueEntry(obs, units, value, readCode));
        }

        /// <summary>
        /// Builds an observation entry carrying a quantity; an optional read code replaces the
        /// observation's own name, and an optional suffix separates several values derived from one
        /// record item.
        /// </summary>
        private ResourceEntry ValueEntry(
            IObservation observation,
            string units,
            double value,
            ReadCodedItem readCode = null,
            string appendToId = null)
        {
            Observation entryResource = EntryResource(observation);

            if (readCode != null)
            {
                entryResource.Name = CodeableConcept(readCode);
            }

            // Called even when appendToId is null, leaving the outcome in that case to AppendId.
            FhirUtils.AppendId(entryResource, appendToId);
            // CreateQuantity returns null for a zero value with no units, so such an entry has no
            // Value.
            entryResource.Value = CreateQuantity(value, units);
            return FhirUtils.CreateResourceEntry(entryResource);
        }

        /// <summary>
        /// Every encounter is written as finished and ambulatory whatever the source data; the read
        /// code becomes the encounter's reason.
        /// </summary>
        private Encounter EntryResource(IEncounter encounter)
        {
            return new Encounter
            {
                Id = encounter.Id,
                Type = FhirUtils.CreateCodeableConceptList(encounter.EncounterType),
                Status = Encounter.EncounterState.Finished,
                Class = Encounter.EncounterClass.Ambulatory,
                Subject = _patientReference,
                Period = EncounterPeriod(encounter),
                Participant = EncounterParticipant(encounter),
                Reason = CodeableConcept(encounter.ReadCode)
            };
        }

        /// <summary>
        /// Diagnoses become observations; an empty text is replaced with the default comment "_",
        /// where generic observations use "-".
        /// </summary>
        private Observation EntryResource(IDiagnosis diagnosis)
        {
            Observation resource = new Observation
            {
                Id = diagnosis.Id,
                Performer = ClinicianAsResourceReferenceList(diagnosis),
                Name = CodeableConcept(diagnosis.ReadCode),
                Issued = InpsConverter.FhirDateTimeOffset(diagnosis.EventDate),
                Subject = _patientReference,
                Comments = Utils.OrDefaultComment(diagnosis.Text, "_"),
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown,
            };

            // The priority extension is only added for positive priorities, so zero or negative
            // priorities leave no trace.
            if (diagnosis.Priority > 0)
            {
                FhirUtils.AddExtension(resource, "http://www.mig.example/MIG/Record/Priority", new Integer(diagnosis.Priority));
            }

            FhirUtils.AddAssociatedEncounter(resource, diagnosis.EncounterId);
            return resource;
        }

        /// <summary>
        /// Problems become conditions; the encounter is linked directly through Encounter here
        /// instead of through AddAssociatedEncounter.
        /// </summary>
        private Condition EntryResource(IProblem problem)
        {
            // Severity comes from PriorityToCodeableConcept, so priorities below 1 give no
            // severity.
            Condition resource = new Condition
            {
                Id = problem.Id,
                Asserter = ClinicianAsResourceReference(problem),
                Code = CodeableConcept(problem.ReadCode),
                DateAsserted = InpsConverter.FhirDateString(problem.EventDate),
                Subject = _patientReference,
                Notes = problem.Text,
                Severity = PriorityToCodeableConcept(problem.Priority),
                Encounter = FhirUtils.CreateNameValueResourceReference(
                    FhirResourceReference.Encounter,
                    problem.EncounterId)
            };

            // Only active problems get the flag; inactive ones carry no extension at all rather
            // than a false value.
            if (!problem.Inactive)
            {
                FhirUtils.AddExtension(resource, "http://fhir.records.example/activeProblem", new FhirBoolean(true));
            }

            // The problem name extension is skipped when the name is null or empty.
            if (!string.IsNullOrEmpty(problem.ProblemName))
            {
                FhirUtils.AddExtension(resource, new KeyValuePair<string, string>("http://www.mig.example/MIG/Record/ProblemName", problem.ProblemName), false);
            }

            return resource;
        }

        private Observation EntryResource(IMeasurement measurement)
        {
            // Cast to IObservation so the shared observation overload runs, instead of this method
            // calling itself.
            Observation resource = EntryResource(measurement as IObservation);
            // Example: Value 5.2 with Measure "kg" gives a quantity of 5.2 kg; a value of 0 with
            // an empty Measure leaves Value null.
            resource.Value = CreateQuantity(measurement.Value, measurement.Measure);
            return resource;
        }

        private Immunization EntryResource(IImmunisation immunisation)
        {
            // Refusal and reported flags are always false; an empty batch becomes a null lot
            // number, and site and route are created from free-text values.
            var resource = new Immunization
            {
                Id = immunisation.Id,
                Date = InpsConverter.FhirDateString(immunisation.EventDate),
                Performer = ClinicianAsResourceReference(immunisation),
                VaccineType = CodeableConcept(immunisation.ReadCode),
                Subject = _patientReference,
                RefusedIndicator = false,
                Reported = false,
                LotNumber = string.IsNullOrEmpty(immunisation.Batch) ? null : immunisation.Batch,
                Site = FhirUtils.CreateCodeableConcept(immunisation.Site),
                Route = FhirUtils.CreateCodeableConcept(immunisation.Method),
                Explanation = ReasonAsExplanation(immunisation.Reason)
            };

            // The notes extension is requested even when Text is empty; the final false argument
            // is passed through to AddExtension unchanged.
            FhirUtils.AddExtension(resource, new KeyValuePair<string, string>("http://fhir.records.example/notes", immunisation.Text), false);
            FhirUtils.AddAssociatedEncounter(resource, immunisation.EncounterId);

            return resource;
        }

        /// <summary>
        /// Shared base for every observation-type entry: code, performer, issue time, subject,
        /// comment, fixed final status and unknown reliability.
        /// </summary>
        private Observation EntryResource(IObservation observation)
        {
            // Blood pressure readings get no placeholder comment, while every other observation
            // falls back to "-" when its text is empty.
            string noCommentsValue = observation is IBloodPressure ? null : "-";

            Observation resource = new Observation
            {
                Id = observation.Id,
                Name = CodeableConcept(observation.ReadCode),
                Performer = ClinicianAsResourceReferenceList(observation),
                Issued = InpsConverter.FhirDateTimeOffset(observation.EventDate),
                Subject = _patientReference,
                Comments = Utils.OrDefaultComment(observation.Text, noCommentsValue),
                Status = Observation.ObservationStatus.Final,
                Reliability = Observation.ObservationReliability.Unknown
            };

            // As with diagnoses, the priority extension is only added for positive priorities.
            if (observation.Priority > 0)
            {
                FhirUtils.AddExtension(resource, "http://www.mig.example/MIG/Record/Priority", new Integer(observation.Priority));
            }

            FhirUtils.AddAssociatedEncounter(resource, observation.EncounterId);
            return resource;
        }

        private MedicationPrescription EntryResource(IMedication medication, Medication medicationResource)
        {
            // The start date is converted once and used both as the written date and as the start
            // of the dispense validity period.
            string startDate = InpsConverter.FhirDateString(medication.EventDate);
            var resource = new MedicationPrescription
            {
                Id = medication.Id,
                DateWritten = startDate,
                Patient = _patientReference,
                Medication = FhirUtils.MedicationReference(medicationResource),
                DosageInstruction = DosageInstruction(medication),
                Dispense = DispenseInformation(medication, startDate),
                Encounter = FhirUtils.CreateNameValueResourceReference(
                    FhirResourceReference.Encounter,
                    medication.EncounterId)
            };

            // Both extension helpers return without adding anything when the medication is not of
            // a kind they handle.
            AddPrescriptionTypeExtension(resource, medication);
            AddLastIssueExtension(resource, medication);

            return resource;
        }

        /// <summary>
        /// Builds the fields shared by drug and non-drug allergies; callers then set the substance.
        /// </summary>
        private AllergyIntolerance EntryResource(IAllergy allergy)
        {
            AllergyIntolerance resource = new AllergyIntolerance
            {
                Id = allergy.Id,
                Status = AllergyIntoleranceStatus(allergy),
                RecordedDate = InpsConverter.FhirDateString(allergy.EventDate),
                Recorder = ClinicianAsResourceReference(allergy),
                Subject = _patientReference,
                SensitivityType_ = AllergyIntoleranceSensitivityType(allergy),
                Reaction = SimpleResourceReferenceList(allergy.ReactionReadCode),
                Criticality_ = AllergyIntoleranceCriticality(allergy)
            };

            // The allergy's read code is stored as a code list extension rather than in a code
            // field.
            FhirUtils.AddExtension(resource, "http://fhir.records.example/codeList", CodeableConcept(allergy.ReadCode));

            FhirUtils.AddExtension(resource, new KeyValuePair<string, string>("http://fhir.records.example/notes", allergy.Text), false);
            FhirUtils.AddAssociatedEncounter(resource, allergy.EncounterId);
            return resource;
        }

        /// <summary>
        /// Smoking observations only get an amount when the status is not Absolute and the smoking
        /// type is neither CannotSay nor Unknown.
        /// </summary>
        private Observation EntryResource(ISmoking smoking)
        {
            Observation result = EntryResource(smoking as IObservation);

            if (smoking.Status == SmokingStatus.Absolute || smoking.Smokes == SmokingType.CannotSay || smoking.Smokes == SmokingType.Unknown)
                return result;

            // The unit is the SmokingType member's name followed by "/day", so the enum member
            // names end up in the output.
            string measure = $"{smoking.Smokes}/day";
            result.Value = CreateQuantity(smoking.Amount, measure);
            return result;
        }

        private Procedure EntryResource(IOperation operation)
        {
            // The procedure's period has a start taken from the event date and no end.
            return new Procedure
                   {
                       Id = operation.Id,
                       Date = CreatePeriod(operation.EventDate, null),
                       Subject = _patientReference,
                       Type = CodeableConcept(operation.ReadCode),
                       Notes = operation.Text
                   };
        }

        private Observation EntryResource(IAlcohol alcohol)
        {
            Observation result = EntryResource(alcohol as IObservation);
            // Only the l1_9 and l10_9 statuses carry a weekly unit count; every other status
            // leaves the observation without a value.
            if (alcohol.Status == AlcoholStatus.l1_9 || alcohol.Status == AlcoholStatus.l10_9)
            {
                result.Value = CreateQuantity(alcohol.AlcoholUnits, "units/week");
            }
            return result;
        }
        
        /// <summary>
        /// Returns null for an empty reason so the immunisation then has no explanation.
        /// </summary>
        private static Immunization.ImmunizationExplanationComponent ReasonAsExplanation(string reason)
        {
            if (!string.IsNullOrEmpty(reason))
            {
                return new Immunization.ImmunizationExplanationComponent
                       {
                           Reason = FhirUtils.CreateCodeableConceptList(reason)
                       };
            }
            return null;
        }


        /// <summary>
        /// The checks run in order, so an item that is both an issue and a repeat is tagged
        /// RepeatIssue, and acute matches win over both; other kinds get no extension.
        /// </summary>
        private static void AddPrescriptionTypeExtension(IExtendable resource, IMedication medication)
        {
            Utils.PrescriptionType? type = null;
            if (medication is IAcutePrescription)
            {
                type = Utils.PrescriptionType.Acute;
            }
            else if (medication is IPresciptionIssue)
            {
                type = Utils.PrescriptionType.RepeatIssue;
            }
            else if (medication is IRepeatPrescription)
            {
                type = Utils.PrescriptionType.RepeatMaster;
            }

            if (!type.HasValue)
            {
                return;
            }

            // ToString on the nullable, which holds a value here, gives the enum member's name,
            // for example "Acute".
            FhirUtils.AddExtension(resource, new KeyValuePair<string, string>("http://fhir.records.example/prescriptionType", type.ToString()), false);
        }

        /// <summary>
        /// Only repeat prescriptions carry a last issue date extension.
        /// </summary>
        private static void AddLastIssueExtension(IExtendable resource, IMedication medication)
        {
            var prescription = medication as IRepeatPrescription;
            if (prescription == null)
            {
                return;
            }
            FhirUtils.AddExtension(resource, new KeyValuePair<string, string>("http://fhir.records.example/lastIssueDate", InpsConverter.FhirDateString(prescription.LastIssueDate)), false);
        }

        /// <summary>
        /// Always returns exactly one dosage instruction holding the free-text dosage, even when
        /// that text is empty.
        /// </summary>
        private static List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent> DosageInstruction(IMedication script)
        {
            return new List<MedicationPrescription.MedicationPrescriptionDosageInstructionComponent>
                   {
                       new MedicationPrescription.MedicationPrescriptionDosageInstructionComponent
                       {
                           Text = script.Dosage
                       }
                   };
        }

        /// <summary>
        /// Returns null unless there is a positive quantity, a repeat count or a validity period.
        /// Example: a non-repeat item with quantity 0 gives a null quantity, null repeats and no
        /// validity, so no dispense component.
        /// </summary>
        private static MedicationPrescription.MedicationPrescriptionDispenseComponent DispenseInformation(IMedication script, string startDate)
        {
            decimal qtyValue = Convert.ToDecimal(script.Quantity);

            // Zero or negative quantities are dropped rather than written.
            Quantity qty = qtyValue <= 0
                               ? null
                               : new Quantity
                                 {
                                     Value = Convert.ToDecimal(qtyValue),
                                     Units = script.Form
                                 };

            // MaxIssues is only read for repeat prescriptions; others give null repeats.
            int? repeats = (script as IRepeatPrescription)?.MaxIssues;

            Period validity = ValidityPeriod(script, startDate);

            if (qty != null || repeats.HasValue || validity != null)
            {
                return new MedicationPrescription.MedicationPrescriptionDispenseComponent
                       {
                           NumberOfRepeatsAllowed = repeats,
                           Quantity = qty,
                           ValidityPeriod = validity
                       };
            }

            return null;
        }

        /// <summary>
        /// Only repeat prescriptions with a non-empty converted RepeatUntilDate get a period,
        /// running from the prescription's start date to that date.
        /// </summary>
        private static Period ValidityPeriod(IMedication script, string startDate)
        {
            var rp = script as IRepeatPrescription;
            string endDate = rp is IRepeatPrescription 
                                 ? InpsConverter.FhirDateString(rp.RepeatUntilDate) 
                                 : null;

            if (!string.IsNullOrEmpty(endDate))
            {
                return new Period
                {
                    Start = startDate,
                    End = endDate
                };
            }

            return null;
        }

        /// <summary>
        /// Returns a practitioner reference from the signing GP, or null when the item is not a
        /// prescription.
        /// </summary>
        private static ResourceReference Prescriber(IPrescription prescription)
        {
            return prescription != null
                       ? FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, prescription.SigningGp)
                       : null;
        }

        /// <summary>
        /// Stopped wins over expired: a prescription that is both gives Stopped, an expired one
        /// gives Completed, and all others give Active.
        /// </summary>
        private static MedicationPrescription.MedicationPrescriptionStatus? Status(IEntry prescription)
        {
            bool isStopped;
            bool isexpired = InpsConverter.PrescriptionExpiryInfo(prescription, out isStopped);
            return isStopped ?
                           MedicationPrescription.MedicationPrescriptionStatus.Stopped :
                               isexpired
                                   ? MedicationPrescription.MedicationPrescriptionStatus.Completed
                                   : MedicationPrescription.MedicationPrescriptionStatus.Active;
        }

        /// <summary>
        /// Falls back to the event date when the encounter has no start time; the end time may
        /// still be null.
        /// </summary>
        private static Period EncounterPeriod(IEncounter encounter)
        {
            return CreatePeriod(encounter.StartTime ?? encounter.EventDate, encounter.EndTime);
        }

        /// <summary>
        /// Returns null only when both ends are missing; otherwise each present end is converted
        /// separately and a missing end stays null.
        /// </summary>
        private static Period CreatePeriod(FlexibleDate start, FlexibleDate end)
        {
            return start == null && end == null
                       ? null
                       : new Period
                         {
                             Start = start != null ? start.Value.ToFhirDateOrDateTime() : null,
                             End = end != null ? end.Value.ToFhirDateOrDateTime() : null
                         };
        }

        /// <summary>
        /// Returns null when the encounter has no clinician, otherwise a single participant
        /// pointing at that clinician.
        /// </summary>
        public static List<Encounter.EncounterParticipantComponent> EncounterParticipant(IEncounter encounter)
        {
            return encounter.Clinician != null
                       ? new List<Encounter.EncounterParticipantComponent>
                         {
                             new Encounter.EncounterParticipantComponent
                             {
                                 Individual = ClinicianAsResourceReference(encounter)
                             }
                         }
                       : null;
        }

        /// <summary>
        /// Wraps the clinician reference in a one-item list, or returns null when there is no
        /// reference.
        /// </summary>
        private static List<ResourceReference> ClinicianAsResourceReferenceList(IEntry entry)
        {
            ResourceReference clinician = ClinicianAsResourceReference(entry);
            return clinician != null
                       ? new List<ResourceReference> { clinician }
                       : null;
        }

        private static ResourceReference ClinicianAsResourceReference(IEntry entry)
        {
            // Builds a practitioner reference from the entry's clinician value.
            return FhirUtils.CreateNameValueResourceReference(FhirResourceReference.Practitioner, entry.Clinician);
        }

        /// <summary>
        /// Returns null for a missing read code; otherwise the concept holds a read coding built
        /// from Code plus a generic coding built from FullCode.
        /// </summary>
        private static CodeableConcept CodeableConcept(ReadCodedItem readCodedItem)
        {
            if (readCodedItem == null)
            {
                return null;
            }

            CodeableConcept codeableConcept = FhirUtils.CreateCodeableConcept(
                "READ2",
                readCodedItem.Code,
                readCodedItem.Description,
                UriKind.Relative);
            // The generic coding is only added when a concept was actually created.
            if (codeableConcept != null)
            {
                FhirUtils.AddGenericFhirCoding(codeableConcept, "READ2", readCodedItem.FullCode, readCodedItem.Description);
            }
            return codeableConcept;
        }

        /// <summary>
        /// Priorities below 1 give no severity. The first Severity argument is true for priorities
        /// 1 to 3 and false from 4 up. Example: priority 2 gives Severity(true, ..., "2", "Priority
        /// 2").
        /// </summary>
        private static CodeableConcept PriorityToCodeableConcept(int priority)
        {
            return priority < 1
                       ? null
                       : FhirUtils.Severity(priority < 4, "http://www.mig.example/MIG/Record/Priority", priority.ToString("D"), $"Priority {priority}");
        }

        /// <summary>
        /// Only a zero value with empty units gives null; zero with units, or a non-zero value
        /// without units, still yields a quantity, with empty units stored as null.
        /// </summary>
        private static Quantity CreateQuantity(double value, string units)
        {
            return value.Equals(0) && string.IsNullOrEmpty(units)
                       ? null
                       : new Quantity
                         {
                             Value = Convert.ToDecimal(value),
                             Units = string.IsNullOrEmpty(units) ? null : units
                         };
        }

        /// <summary>
        /// The medication's Id is the entry Id with "med." in front, so an entry Id "42" gives
        /// "med.42"; returns null when the medication or its Drug is null.
        /// </summary>
        private static Medication MedicationResource(IMedication medication)
        {
            return medication?.Drug != null
                       ? new Medication
                         {
                             Id = $"med.{medication.Id}",
                             Code = CodeableConcept(medication.Drug)
                         }
                       : null;
        }

        /// <summary>
        /// Starts from the read-code concept of the drug and then adds two SNOMED codings from
        /// DrugCode, but only when that concept exists.
        /// </summary>
        private static CodeableConcept CodeableConcept(DrugCodedItem drugCodedItem)
        {
            CodeableConcept codeableConcept = CodeableConcept((ReadCodedItem)drugCodedItem);

            if (codeableConcept != null)
            {
                FhirUtils.AddCoding(codeableConcept, "SNOMED", drugCodedItem.DrugCode, drugCodedItem.Description, UriKind.Relative);
                FhirUtils.AddGenericFhirCoding(codeableConcept, "SNOMED", drugCodedItem.DrugCode, drugCodedItem.Description);
            }
            return codeableConcept;
        }

        /// <summary>
        /// Returns a one-item list holding the reaction reference, or null when there is no text
        /// for it.
        /// </summary>
        private static List<ResourceReference> SimpleResourceReferenceList(ReadCodedItem readCodedItem)
        {
            ResourceReference reaction = SimpleResourceReference(readCodedItem);
            return reaction != null
                       ? new List<ResourceReference> { reaction }
                       : null;
        }

        /// <summary>
        /// Uses the read code's description and falls back to altText; when both are empty no
        /// reference is made.
        /// </summary>
        private static ResourceReference SimpleResourceReference(ReadCodedItem readCodedItem, string altText = null)
        {
            string text = string.IsNullOrEmpty(readCodedItem?.Description) ? altText : readCodedItem.Description;

            return string.IsNullOrEmpty(text)
                       ? null
                       : FhirUtils.SimpleResourceReference(text);
        }

        /// <summary>
        /// Low and any unlisted severity map to Low, High and VeryHigh both map to High, and
        /// Contraindicated maps to Fatal.
        /// </summary>
        private static AllergyIntolerance.Criticality AllergyIntoleranceCriticality(IAllergy allergy)
        {
            switch (allergy.Severity)
            {
                case AllergySeverity.Low:
                    return AllergyIntolerance.Criticality.Low;
                case AllergySeverity.High:
                case AllergySeverity.VeryHigh:
                    return AllergyIntolerance.Criticality.High;
                case AllergySeverity.Contraindicated:
                    return AllergyIntolerance.Criticality.Fatal;
                default:
                    return AllergyIntolerance.Criticality.Low;
            }
        }

        /// <summary>
        /// Allergy and ContactHaematologicalSensitivity both count as allergies, Intolerance as
        /// intolerance, and anything else as unknown.
        /// </summary>
        private static AllergyIntolerance.SensitivityType AllergyIntoleranceSensitivityType(IAllergy allergy)
        {
            switch (allergy.Reaction)
            {
                case AllergyReaction.Allergy:
                case AllergyReaction.ContactHaematologicalSensitivity:
                    return AllergyIntolerance.SensitivityType.Allergy;
                case AllergyReaction.Intolerance:
                    return AllergyIntolerance.SensitivityType.Intolerance;
                default:
                    return AllergyIntolerance.SensitivityType.Unknown;
            }
        }

        /// <summary>
        /// Positive and Confirmed map to Confirmed; Reported and every other certainty map to
        /// Suspected.
        /// </summary>
        private static AllergyIntolerance.SensitivityStatus AllergyIntoleranceStatus(IAllergy allergy)
        {
            switch (allergy.Certainty)
            {
                case AllergyCertainty.Positive:
                case AllergyCertainty.Confirmed:
                    return AllergyIntolerance.SensitivityStatus.Confirmed;
                case AllergyCertainty.Reported:
                    return AllergyIntolerance.SensitivityStatus.Suspected;
                default:
                    return AllergyIntolerance.SensitivityStatus.Suspected;
            }
        }
    }
}
