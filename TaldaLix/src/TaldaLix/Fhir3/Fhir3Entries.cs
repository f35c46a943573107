/*
 * Converts a patient's clinical entries into STU3 FHIR resources and collects them in the
 * inherited Entries list; AddToBundle then copies that list into a Bundle. Each overridden Add
 * method builds one resource through an EntryResource overload and appends it. The measurement,
 * blood-pressure, smoking and alcohol builders, and ValueEntry, all start from the shared
 * observation builder and then add a value or components. Every resource points its subject or
 * patient at _patientReference, which is null until Init runs. The helpers return null for empty
 * input, so the matching optional FHIR element is left unset.
 */
extern alias stu3;
using System;
using System.Collections.Generic;
using Common;
using Fhir3;
using stu3::Hl7.Fhir.Model;
using PatientGateway;
using Utils = Common.Utils;
using Task = System.Threading.Tasks.Task;

namespace TaldaLix.Fhir3
{
	/// <summary>
	/// Builds STU3 resources from the entry types routed to it by the FhirEntries base class.
	/// </summary>
	public class Fhir3Entries : FhirEntries<DomainResource>
	{
		/// <summary>
		/// Shared reference to the patient, reused as Subject or Patient on every resource built
		/// here.
		/// </summary>
		private ResourceReference _patientReference;

		public Fhir3Entries(IPatientDetail patientDetail) : base(patientDetail)
		{
		}

		/// <summary>
		/// Builds the patient reference from the NHS number, giving null if the detail or its
		/// patient is missing.
		/// </summary>
		protected override void Init(IPatientDetail patientDetail)
		{
			_patientReference = FhirUtils3.ResourceReference(FhirResourceReference.Patient, patientDetail?.Patient?.NhsNumber);
		}

		/// <summary>
		/// A null bundle is ignored. Otherwise each collected resource is added in the order it was
		/// collected, with null passed as the second argument.
		/// </summary>
		public void AddToBundle(Bundle bundle)
		{
			if (bundle == null)
			{
				return;
			}

			foreach (DomainResource resource in Entries)
			{
				bundle.AddResourceEntry(resource, null);
			}
		}

		protected override void AddEncounter(IEncounter encounter)
		{
			Entries.Add(EntryResource(encounter));
		}

		protected override void AddDiagnosis(IDiagnosis diagnosis)
		{
			Entries.Add(EntryResource(diagnosis));
		}

		protected override void AddProblem(IProblem problem)
		{
			Entries.Add(EntryResource(problem));
		}

		protected override void AddMeasurement(IMeasurement measurement)
		{
			Entries.Add(EntryResource(measurement));
		}

		protected override void AddImmunisation(IImmunisation immunisation)
		{
			Entries.Add(EntryResource(immunisation));
		}

		protected override void AddBloodPressure(IBloodPressure bloodPressure)
		{
			Entries.Add(EntryResource(bloodPressure));
		}

		protected override void AddMedication(IMedication medication)
		{
			Entries.Add(EntryResource(medication));
		}

		protected override void AddNonDrugAllergy(INonDrugAllergy nonDrugAllergy)
		{
			// Builds the shared allergy resource first, then marks it as a non-drug allergy.
			AllergyIntolerance allergy = EntryResource(nonDrugAllergy);
			allergy.AddAllergyType(false);
			Entries.Add(allergy);
		}

		protected override void AddDrugAllergy(IDrugAllergy drugAllergy)
		{
			// Sets the drug substance before the allergy type is added. AddDrugCodedItem may
			// create the Reaction list when the allergy has no reaction code.
			AllergyIntolerance allergy = EntryResource(drugAllergy);
			AddDrugCodedItem(allergy, drugAllergy.Drug);
			allergy.AddAllergyType(true);
			Entries.Add(allergy);
		}

		protected override void AddSmoking(ISmoking smoking)
		{
			Entries.Add(EntryResource(smoking));
		}

		protected override void AddOperation(IOperation operation)
		{
			Entries.Add(EntryResource(operation));
		}

		protected override void AddAlcohol(IAlcohol alcohol)
		{
			Entries.Add(EntryResource(alcohol));
		}

		/// <summary>
		/// readCode, when given, replaces the observation's own code on the value entry.
		/// </summary>
		protected override void AddValue(IObservation obs, string units, double value, ReadCodedItem readCode = null)
		{
			Entries.Add(ValueEntry(obs, units, value, readCode));
		}

		/// <summary>
		/// Title passed with free text whenever it becomes a note annotation.
		/// </summary>
		private const string TextAnnotation = "Text";

		/// <summary>
		/// The period start falls back to EventDate when StartTime is null. The status is always
		/// Finished, and the reason comes from the entry's read code.
		/// </summary>
		private Encounter EntryResource(IEncounter encounter)
		{
			return new Encounter
			{
				Id = encounter.Id,
				Type = FhirUtils3.CreateCodeableConceptList(encounter.EncounterType, coded: false),
				Status = Encounter.EncounterStatus.Finished,
				Subject = _patientReference,
				Period = CreatePeriod(encounter.StartTime ?? encounter.EventDate, encounter.EndTime),
				Participant = ParticipantList(encounter),
				Reason = CodeableConceptList(encounter.ReadCode)
			};
		}

		private Observation EntryResource(IObservation observation)
		{
			// Blood-pressure readings get no fallback comment, while every other observation
			// passes "-" as the fallback to OrDefaultComment.
			string commentToAdd = observation is IBloodPressure
				? null
				: "-";

			Observation observationResource = new Observation
			{
				Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcObservation),
				Id = observation.Id,
				Status = ObservationStatus.Final,
				Code = CodeableConcept(observation.ReadCode),
				Subject = _patientReference,
				Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, observation.EncounterId),
				Issued = InpsConverter.FhirDateTimeOffset(observation.EventDate),
				Performer = ClinicianAsResourceReferenceList(observation),
				Comment = Utils.OrDefaultComment(observation.Text, commentToAdd)
			};

			// The record priority is attached as an extension rather than as a core Observation
			// element.
			observationResource.TryAddExtension("http://www.gp-records.example/MIG/Record/Priority", observation.Priority, false);

			return observationResource;
		}

		/// <summary>
		/// The clinical status comes from Inactive and the severity from the numeric priority. The
		/// problem name is added afterwards as an extension.
		/// </summary>
		private Condition EntryResource(IProblem problem)
		{
			Condition condition = new Condition
			{
				Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcCondition),
				Id = problem.Id,
				ClinicalStatus = ConditionStatus(problem),
				Code = CodeableConcept(problem.ReadCode),
				Subject = _patientReference,
				Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, problem.EncounterId),
				AssertedDate = InpsConverter.FhirDateString(problem.EventDate),
				Asserter = ClinicianAsResourceReference(problem),
				Note = FhirUtils3.AsAnnotationList(problem.Text, TextAnnotation),
				Severity = PriorityToCodeableConcept(problem.Priority)
			};

			AddProblemStatus(condition, problem.ProblemName);

			return condition;
		}

		/// <summary>
		/// Value and interpretation are set on top of the common observation fields.
		/// </summary>
		private Observation EntryResource(IMeasurement measurement)
		{
			Observation observation = EntryResource((IObservation)measurement);

			observation.Value = CreateQuantity(measurement);
			observation.Interpretation = FhirUtils3.ToAbnormalCode(measurement.Abnormal);

			return observation;
		}

		/// <summary>
		/// Always recorded as completed, given and primary-source. An empty batch leaves LotNumber
		/// unset instead of sending an empty string.
		/// </summary>
		private Immunization EntryResource(IImmunisation immunisation)
		{
			return new Immunization
			{
				Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcImmunization),
				Id = immunisation.Id,
				Status = Immunization.ImmunizationStatusCodes.Completed,
				NotGiven = false,
				VaccineCode = CodeableConcept(immunisation.ReadCode),
				Patient = _patientReference,
				Encounter = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, immunisation.EncounterId),
				Date = InpsConverter.FhirDateString(immunisation.EventDate),
				PrimarySource = true,
				Practitioner = ParticipantList(immunisation),
				LotNumber = string.IsNullOrEmpty(immunisation.Batch) ? null : immunisation.Batch,
				Site = FhirUtils3.CreateCodeableConcept(immunisation.Site),
				Route = FhirUtils3.CreateCodeableConcept(immunisation.Method),
				Note = FhirUtils3.AsAnnotationList(immunisation.Text, TextAnnotation),
				Explanation = ReasonAsExplanation(immunisation.Reason)
			};
		}

		/// <summary>
		/// Systolic is added before diastolic. A reading of 0 yields a null component.
		/// </summary>
		private Observation EntryResource(IBloodPressure bloodPressure)
		{
			Observation observation = EntryResource((IObservation)bloodPressure);

			observation.AddComponent(SystolicComponent(bloodPressure.Systolic));
			observation.AddComponent(DiastolicComponent(bloodPressure.Diastolic));

			return observation;
		}

		/// <summary>
		/// Returns null when there is no medication or no drug, so no request is built without a
		/// contained Medication.
		/// </summary>
		private MedicationRequest EntryResource(IMedication medication)
		{
			Medication fhirMedication = medication?.Drug == null ? null : DrugToMedication(medication.Drug);
			if (fhirMedication == null)
			{
				return null;
			}

			// One clinician reference serves both as requester and as recorder.
			ResourceReference clinician = ClinicianReference(medication);
			// The same start string is used for AuthoredOn and as the start of the dispense
			// validity period.
			string startDate = InpsConverter.FhirDateString(medication.EventDate);
			MedicationRequest medicationRequest = new MedicationRequest
			{
				Meta = FhirUtils3.MetaProfile(Utils.CareConnectGpcMedicationRequest),
				Id = medication.Id,
				Status = Status(medication),
				Intent = Intent(medication),
				Medication = fhirMedication.AsContainedReference(),
				Subject = _patientReference,
				Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, medication.EncounterId),
				AuthoredOn = startDate,
				Requester = clinician.AsRequesterComponent(),
				Recorder = clinician,
				DosageInstruction = DosageInstruction(medication),
				DispenseRequest = DispenseInformation(medication, startDate)
			};

			// The Medication is put in Contained so the contained reference set above resolves
			// inside this request.
			medicationRequest.Contained.Add(fhirMedication);
			// Must run after DispenseRequest is set, because it reads NumberOfRepeatsAllowed from
			// it.
			AddRepeatInformationExtension(medicationRequest, medication);
			medicationRequest.AddPrescriptionTypeExtension();

			AddLastIssueExtension(medicationRequest, medication);
			return medicationRequest;
		}

		/// <summary>
		/// Only repeat prescriptions get this extension. A missing RepeatUntilDate is passed as
		/// DateTime.MinValue.
		/// </summary>
		private static void AddRepeatInformationExtension(MedicationRequest medicationRequest, IMedication medication)
		{
			if (!(medication is IRepeatPrescription repeat))
			{
				return;
			}

			medicationRequest.AddCareConnectRepeatInfoExtension(
				medicationRequest?.DispenseRequest?.NumberOfRepeatsAllowed,
				repeat.Issues,
				repeat.RepeatUntilDate?.Value ?? DateTime.MinValue);
		}

		/// <summary>
		/// The concept carries the READ2 coding, plus a SNOMED coding when the drug has a read
		/// code.
		/// </summary>
		private static Medication DrugToMedication(DrugCodedItem drug)
		{
			return FhirUtils3.ToMedication(CodeableConcept(drug), "1");
		}

		/// <summary>
		/// Non-smokers get no value, and neither do smokers whose type is Unknown or NotStated.
		/// </summary>
		private Observation EntryResource(ISmoking smoking)
		{
			Observation observation = EntryResource((IObservation)smoking);

			if (smoking.Status == SmokingStatus.NonSmoker)
			{
				return observation;
			}

			if ((smoking.Smokes == SmokingType.Unknown) || (smoking.Smokes == SmokingType.NotStated))
			{
				return observation;
			}

			// The unit is the enum member's name followed by "/day". Because this unit is never
			// empty, an Amount of 0 still produces a Quantity of 0.
			string measure = $"{smoking.Smokes}/day";
			observation.Value = CreateQuantity(smoking.Amount, measure);

			return observation;
		}

		private Observation EntryResource(IAlcohol alcohol)
		{
			Observation observation = EntryResource((IObservation)alcohol);

			// Only current and former drinkers get a units/week value. Every other status keeps
			// just the base observation.
			if (alcohol.Status == AlcoholStatus.Current || alcohol.Status == AlcoholStatus.Former)
			{
				observation.Value = CreateQuantity(alcohol.AlcoholUnits, "units/week");
			}

			return observation;
		}

		/// <summary>
		/// Status is always Unknown. Performed stays null when the event date is missing or equals
		/// DateTime.MinValue.
		/// </summary>
		private Procedure EntryResource(IOperation operation)
		{
			return new Procedure
			{
				Id = operation.Id,
				Status = EventStatus.Unknown,
				Code = CodeableConcept(operation.ReadCode),
				Subject = _patientReference,
				Context = FhirUtils3.ResourceReference(FhirResourceReference.Encounter, operation.EncounterId),
				Performed = ToFhirDateTime(operation.EventDate),
				Note = FhirUtils3.AsAnnotationList(operation.Text, TextAnnotation)
			};
		}

		/// <summary>
		/// Shared builder for drug and non-drug allergies. The same clinician reference is used as
		/// asserter and recorder, and the encounter link is added afterwards.
		/// </summary>
		private AllergyIntolerance EntryResource(IAllergy allergy)
		{
			ResourceReference clinician = ClinicianAsResourceReference(allergy);

			AllergyIntolerance allergyIntolerance = new AllergyIntolerance
			{
				Id = allergy.Id,
				ClinicalStatus = AllergyStatus(allergy.Inactive),
				VerificationStatus = VerificationStatus(allergy.Certainty),
				Type = AllergyType(allergy.Reaction),
				Criticality = Criticality(allergy.Severity),
				Code = CodeableConcept(allergy.ReadCode),
				Patient = _patientReference,
				AssertedDate = InpsConverter.FhirDateString(allergy.EventDate),
				Asserter = clinician,
				Recorder = clinician,
				Note = FhirUtils3.AsAnnotationList(allergy.Text, TextAnnotation),
				Reaction = ReactionComponentList(allergy.ReactionReadCode)
			};

			allergyIntolerance.AddAssociatedEncounter(allergy.EncounterId);

			return allergyIntolerance;
		}

		/// <summary>
		/// Builds the full observation and then overrides its code when readCode is given. It
		/// appends to the id and replaces the value with the supplied quantity. AddValue never
		/// passes appendToId, so it stays null on that path.
		/// </summary>
		private Observation ValueEntry(IObservation observation, string units, double value, ReadCodedItem readCode = null, string appendToId = null)
		{
			Observation observationResource = EntryResource(observation);

			if (readCode != null)
			{
				observationResource.Code = CodeableConcept(readCode);
			}

			observationResource.AppendId(appendToId);
			observationResource.Value = CreateQuantity(value, units);

			return observationResource;
		}

		/// <summary>
		/// An empty reason gives no explanation. Otherwise the reason text becomes the single
		/// reason concept.
		/// </summary>
		private static Immunization.ExplanationComponent ReasonAsExplanation(string reason)
		{
			return (string.IsNullOrEmpty(reason)) ? null : new Immunization.ExplanationComponent { Reason = FhirUtils3.CreateCodeableConceptList(reason) };
		}

		/// <summary>
		/// Both dates are formatted before the null check. When start and end format to the same
		/// string, only End is kept, so a single point in time is not sent twice.
		/// </summary>
		private static Period CreatePeriod(FlexibleDate start, FlexibleDate end)
		{
			string startString = (start == null) ? null : DateUtils.ToFhirDateOrDateTime(start.Value);
			string endString = (end == null) ? null : DateUtils.ToFhirDateOrDateTime(end.Value);

			// Returns no period only when both dates are missing. A lone start or a lone end still
			// gives a half-open period.
			if (start == null && end == null)
			{
				return null;
			}

			if (endString == startString)
			{
				startString = null;
			}

			return new Period
			{
				Start = startString,
				End = endString,
			};
		}

		/// <summary>
		/// Returns null when there is no clinician, leaving the practitioner list unset.
		/// </summary>
		private static List<Immunization.PractitionerComponent> ParticipantList(IImmunisation immunisation)
		{
			return immunisation.Clinician == null ? null : new List<Immunization.PractitionerComponent>
			{
				new Immunization.PractitionerComponent { Actor = ClinicianAsResourceReference(immunisation) }
			};
		}

		/// <summary>
		/// Same rule as the immunisation overload, but wraps the reference as an encounter
		/// participant.
		/// </summary>
		private static List<Encounter.ParticipantComponent> ParticipantList(IEncounter encounter)
		{
			return encounter.Clinician == null ? null : new List<Encounter.ParticipantComponent>
			{
				new Encounter.ParticipantComponent { Individual = ClinicianAsResourceReference(encounter) }
			};
		}

		/// <summary>
		/// Wraps the clinician reference in a one-item list, or returns null when there is none.
		/// </summary>
		private static List<ResourceReference> ClinicianAsResourceReferenceList(IEntry entry)
		{
			ResourceReference reference = ClinicianAsResourceReference(entry);
			return reference == null ? null : new List<ResourceReference> { reference };
		}

		private static ResourceReference ClinicianAsResourceReference(IEntry entry)
		{
			return FhirUtils3.SimpleResourceReference(entry.Clinician);
		}

		private static List<CodeableConcept> CodeableConceptList(ReadCodedItem readCodedItem)
		{
			CodeableConcept codeableConcept = CodeableConcept(readCodedItem);
			return codeableConcept == null ? null : new List<CodeableConcept> { codeableConcept };
		}

		/// <summary>
		/// Starts from the READ2 concept and adds the SNOMED drug code as a second coding. An empty
		/// read code returns null, so the SNOMED code is dropped too.
		/// </summary>
		private static CodeableConcept CodeableConcept(DrugCodedItem drugCodedItem)
		{
			CodeableConcept codeableConcept = CodeableConcept((ReadCodedItem) drugCodedItem);
			codeableConcept?.AddCoding("SNOMED", drugCodedItem.DrugCode, drugCodedItem.Description);

			return codeableConcept;
		}

		/// <summary>
		/// An empty read code yields null, which callers use to leave code elements unset.
		/// </summary>
		private static CodeableConcept CodeableConcept(ReadCodedItem readCodedItem)
		{
			return readCodedItem.IsEmpty() ? null : FhirUtils3.CreateCodeableConcept("READ2", readCodedItem.FullCode, readCodedItem.Description);
		}

		private static Condition.ConditionClinicalStatusCodes ConditionStatus(IEntry entry)
		{
			return entry.Inactive ? Condition.ConditionClinicalStatusCodes.Inactive : Condition.ConditionClinicalStatusCodes.Active;
		}

		/// <summary>
		/// A priority below 1 gives no severity. Priorities 1 to 3 pass true and 4 or more pass
		/// false. The code is the plain integer text, so priority 2 gives code "2" with display
		/// "Priority 2".
		/// </summary>
		private static CodeableConcept PriorityToCodeableConcept(int priority)
		{
			return priority < 1 ? null : FhirUtils3.SeverityToCodeableConcept((priority < 4), "http://www.gp-records.example/MIG/Record/Priority", priority.ToString("D"), $"Priority {priority}");
		}

		/// <summary>
		/// An empty problem name adds nothing. Otherwise the name is carried as the Display of a
		/// coding inside an extension.
		/// </summary>
		private static void AddProblemStatus(IExtendable extendable, string problemName)
		{
			if (string.IsNullOrEmpty(problemName))
			{
				return;
			}

			Coding coding = new Coding
			{
				System = "http://www.gp-records.example/MIG/Record/ProblemName",
				Display = problemName
			};

			extendable.AddExtension("http://fhir.integration.example/problemStatus", coding, false);
		}

		private static Quantity CreateQuantity(IMeasurement measurement)
		{
			return CreateQuantity(measurement.Value, measurement.Measure, measurement.Qualifier);
		}

		/// <summary>
		/// Returns null only when the value is 0 and the measure is empty. For example, 0 with
		/// "mmol/L" still gives a Quantity of 0, while 5 with an empty measure gives 5 with no
		/// unit.
		/// </summary>
		private static Quantity CreateQuantity(double value, string measure, string qualifier = null)
		{
			if (value.Equals(0) && string.IsNullOrEmpty(measure))
			{
				return null;
			}

			decimal decimalValue = Convert.ToDecimal(value);

			return new Quantity
			{
				Value = decimalValue,
				Unit = string.IsNullOrEmpty(measure) ? null : measure,
				Comparator = qualifier.ToQuantityComparator()
			};
		}

		/// <summary>
		/// DateTime.MinValue is treated as no date.
		/// </summary>
		private static FhirDateTime ToFhirDateTime(FlexibleDate flexibleDate)
		{
			return (flexibleDate == null || flexibleDate.Value.Equals(DateTime.MinValue)) ? null : new FhirDateTime(flexibleDate.Value);
		}

		private static AllergyIntolerance.AllergyIntoleranceClinicalStatus AllergyStatus(bool inactive)
		{
			return inactive ? AllergyIntolerance.AllergyIntoleranceClinicalStatus.Inactive : AllergyIntolerance.AllergyIntoleranceClinicalStatus.Active;
		}

		private static List<AllergyIntolerance.ReactionComponent> ReactionComponentList(ReadCodedItem readCodedItem)
		{
			List<CodeableConcept> codedList = CodeableConceptList(readCodedItem);
			if (codedList == null)
			{
				return null;
			}

			return new List<AllergyIntolerance.ReactionComponent>
			{
				new AllergyIntolerance.ReactionComponent { Manifestation = codedList }
			};
		}

		/// <summary>
		/// CarePlanned and Confirmed both map to Confirmed, and NoLongerBelieved maps to Refuted.
		/// Every other certainty is reported as Unconfirmed.
		/// </summary>
		private static AllergyIntolerance.AllergyIntoleranceVerificationStatus VerificationStatus(AllergyCertainty certainty)
		{
			switch (certainty)
			{
				case AllergyCertainty.CarePlanned:
				case AllergyCertainty.Confirmed:
					{
						return AllergyIntolerance.AllergyIntoleranceVerificationStatus.Confirmed;
					}

				case AllergyCertainty.NoLongerBelieved:
					{
						return AllergyIntolerance.AllergyIntoleranceVerificationStatus.Refuted;
					}
				
				default:
					{
						return AllergyIntolerance.AllergyIntoleranceVerificationStatus.Unconfirmed;
					}
			}
		}

		/// <summary>
		/// Unspecified gives no criticality, and the four severe levels give High. Any other
		/// severity is Low.
		/// </summary>
		private static AllergyIntolerance.AllergyIntoleranceCriticality? Criticality(AllergySeverity severity)
		{
			switch (severity)
			{
				case AllergySeverity.Unspecified: return null;
				case AllergySeverity.Severe:
				case AllergySeverity.LifeThreatening:
				case AllergySeverity.MarkedSeverity:
				case AllergySeverity.ReportedSevere:
					return AllergyIntolerance.AllergyIntoleranceCriticality.High;
				default: return AllergyIntolerance.AllergyIntoleranceCriticality.Low;
			}
		}

		/// <summary>
		/// Allergy and Reaction both map to Allergy and Adverse maps to Intolerance. Other values
		/// leave the type unset.
		/// </summary>
		private static AllergyIntolerance.AllergyIntoleranceType? AllergyType(AllergyReaction reaction)
		{
			switch (reaction)
			{
				case AllergyReaction.Allergy:
				case AllergyReaction.Reaction:
					return AllergyIntolerance.AllergyIntoleranceType.Allergy;

				case AllergyReaction.Adverse:
					return AllergyIntolerance.AllergyIntoleranceType.Intolerance;

				default:
					return null;
			}
		}

		/// <summary>
		/// With no reaction built from ReactionReadCode, a single reaction with the generic
		/// drug-allergy manifestation is created. This lets the substance always be placed on the
		/// first reaction.
		/// </summary>
		private static void AddDrugCodedItem(AllergyIntolerance allergy, DrugCodedItem drug)
		{
			if (drug == null)
			{
				return;
			}

			if (allergy.Reaction.IsNullOrEmpty())
			{
				allergy.Reaction = new List<AllergyIntolerance.ReactionComponent> { new AllergyIntolerance.ReactionComponent { Manifestation = FhirUtils3.DrugAllergyConcept() } };
			}

			allergy.Reaction[0].Substance = CodeableConcept(drug);
		}

		/// <summary>
		/// A prescription issue is always completed. Otherwise a cancelled result gives Stopped, a
		/// true return gives Completed, and anything else gives Active.
		/// </summary>
		private static MedicationRequest.MedicationRequestStatus? Status(IEntry prescription)
		{
			if (prescription is IPresciptionIssue)
			{
				return MedicationRequest.MedicationRequestStatus.Completed;
			}

			bool cancelled;
			bool isPrescription = InpsConverter.PrescriptionExpiryInfo(prescription, out cancelled);
			return cancelled ? MedicationRequest.MedicationRequestStatus.Stopped : isPrescription ? MedicationRequest.MedicationRequestStatus.Completed : MedicationRequest.MedicationRequestStatus.Active;
		}

		/// <summary>
		/// Repeat is tested before issue and acute, so a type matching several of these interfaces
		/// is treated as a plan. Anything matching none gets no intent.
		/// </summary>
		private static MedicationRequest.MedicationRequestIntent? Intent(IMedication prescription)
		{
			if (prescription is IRepeatPrescription)
			{
				return MedicationRequest.MedicationRequestIntent.Plan;
			}

			if (prescription is IPresciptionIssue)
			{
				return MedicationRequest.MedicationRequestIntent.InstanceOrder;
			}

			return (prescription is IAcutePrescription) ? MedicationRequest.MedicationRequestIntent.Order : default(MedicationRequest.MedicationRequestIntent?);
		}

		/// <summary>
		/// The signing GP is preferred, and the clinician is used only when the entry is not a
		/// prescription or SigningGp is null. An empty name gives no reference.
		/// </summary>
		private static ResourceReference ClinicianReference(IEntry medication)
		{
			string gp = (medication as IPrescription)?.SigningGp ?? medication.Clinician;

			return string.IsNullOrEmpty(gp) ? null : FhirUtils3.SimpleResourceReference(gp);
		}

		/// <summary>
		/// Always returns one dosage holding the raw dosage text.
		/// </summary>
		private static List<Dosage> DosageInstruction(IMedication script)
		{
			return new List<Dosage> { new Dosage { Text = script.Dosage } };
		}

		/// <summary>
		/// A quantity of zero or less gives no quantity. The component is left out only when
		/// quantity, repeat count and validity period are all missing.
		/// </summary>
		private static MedicationRequest.DispenseRequestComponent DispenseInformation(IMedication script, string startDate)
		{
			decimal quantity = Convert.ToDecimal(script.Quantity);
			SimpleQuantity quantityResource = (quantity <= default(decimal))
				? null
				: new SimpleQuantity
				{
					Value = quantity,
					Unit = script.Form
				};
			// Only repeat prescriptions carry a maximum issue count. For others it stays null.
			int? numberOfRepeatsAllowed = (script as IRepeatPrescription)?.MaxIssues;
			Period validityPeriod = ValidityPeriod(script, startDate);

			return (quantityResource == null && !numberOfRepeatsAllowed.HasValue && validityPeriod == null)
				? null
				: new MedicationRequest.DispenseRequestComponent
				{
					NumberOfRepeatsAllowed = numberOfRepeatsAllowed,
					Quantity = quantityResource,
					ValidityPeriod = validityPeriod
				};
		}

		/// <summary>
		/// Only a repeat with an end date gets a validity period, running from the authored date to
		/// RepeatUntilDate.
		/// </summary>
		private static Period ValidityPeriod(IMedication script, string startDate)
		{
			string endDate = (script is IRepeatPrescription repeat) ? InpsConverter.FhirDateString(repeat.RepeatUntilDate) : null;

			return string.IsNullOrEmpty(endDate) ? null : new Period { Start = startDate, End = endDate };
		}

		/// <summary>
		/// Only repeat prescriptions record their last issue date as an extension.
		/// </summary>
		private static void AddLastIssueExtension(IExtendable resource, IMedication medication)
		{
			if (!(medication is IRepeatPrescription repeat))
			{
				return;
			}

			string dateString = InpsConverter.FhirDateString(repeat.LastIssueDate);
			resource.TryAddExtension("http://fhir.integration.example/lastIssueDate", dateString);
		}

		/// <summary>
		/// Fixed READ2 and SNOMED codes for systolic pressure, with element id "1".
		/// </summary>
		private static Observation.ComponentComponent SystolicComponent(int value)
		{
			CodeableConcept codeableConcept = FhirUtils3.CreateCodeableConcept("READ2", "2469.00", "Systolic blood pressure", "SNOMED", "163030003");
			return BloodPressureComponent("1", codeableConcept, value);
		}

		/// <summary>
		/// Fixed READ2 and SNOMED codes for diastolic pressure, with element id "2".
		/// </summary>
		private static Observation.ComponentComponent DiastolicComponent(int value)
		{
			CodeableConcept codeableConcept = FhirUtils3.CreateCodeableConcept("READ2", "246A.00", "Diastolic blood pressure", "SNOMED", "163031004");
			return BloodPressureComponent("2", codeableConcept, value);
		}

		/// <summary>
		/// A value of 0 is treated as not recorded and gives no component. Other values become a
		/// Quantity in mm Hg.
		/// </summary>
		private static Observation.ComponentComponent BloodPressureComponent(string id, CodeableConcept codeableConcept, int value)
		{
			if (value == 0)
			{
				return null;
			}

			return new Observation.ComponentComponent
			{
				ElementId = id,
				Code = codeableConcept,
				Value = new Quantity
				{
					Value = Convert.ToDecimal(value),
					Unit = "mm Hg"
				}
			};
		}
	}
}
