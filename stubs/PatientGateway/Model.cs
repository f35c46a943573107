// Stand-in for the InPS MIG client library's patient model (namespace PatientGateway), which can't be had here:
// the patient, address and contacts, the patient detail and every entry kind it lists, coded items, flexible
// dates and the object factory, with the members that TaldaLix calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PatientGateway
{
    public enum DatePrecision { Day, Minute }

    [JsonConverter(typeof(FlexibleDateConverter))]
    public class FlexibleDate
    {
        public DateTime Value { get; private set; }
        public DatePrecision Precision { get; private set; }

        public static FlexibleDate Create(DateTime value, DatePrecision precision = DatePrecision.Minute) => new FlexibleDate { Value = value, Precision = precision };

        public override string ToString() => Value.ToString(Precision == DatePrecision.Minute ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd");
    }

    internal class FlexibleDateConverter : JsonConverter<FlexibleDate>
    {
        public override FlexibleDate ReadJson(JsonReader reader, Type objectType, FlexibleDate existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.Value == null) return null;
            var text = reader.Value is DateTime dateTime ? dateTime.ToString("yyyy-MM-ddTHH:mm:ss") : reader.Value.ToString();
            return FlexibleDate.Create(DateTime.Parse(text), text.Length <= 10 ? DatePrecision.Day : DatePrecision.Minute);
        }

        public override void WriteJson(JsonWriter writer, FlexibleDate value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
    }

    public class ReadCodedItem
    {
        [JsonProperty("code")]
        public string FullCode { get; set; }
        public string Description { get; set; }

        /// <summary>The five character Read code, without the term code of <see cref="FullCode"/>.</summary>
        [JsonIgnore]
        public string Code => FullCode != null && FullCode.Length > 5 ? FullCode.Substring(0, 5) : FullCode;

        public static ReadCodedItem Create(string code, string description) => new ReadCodedItem { FullCode = code, Description = description };
    }

    public class DrugCodedItem : ReadCodedItem
    {
        public string DrugCode { get; set; }

        public static DrugCodedItem Create(string drugCode, string description, string readCode) =>
            new DrugCodedItem { DrugCode = drugCode, Description = description, FullCode = readCode };
    }

    public enum AllergySeverity { Unknown, Unspecified, Mild, MildNonSerious, Low, ModerateSerious, High, VeryHigh, Severe, MarkedSeverity, ReportedSevere, SevereLifeThreatening, LifeThreatening, Contraindicated }
    public enum AllergyReaction { Unknown, NotKnown, Allergy, Intolerance, Reaction, Adverse, ContactHaematologicalSensitivity }
    public enum AllergyCertainty { Unknown, None, Suspected, Reported, Known, Positive, Confirmed, CarePlanned, NoLongerBelieved, EnteredInError }
    public enum SmokingStatus { NonSmoker, Absolute, Current }
    public enum SmokingType { Unknown, NotStated, CannotSay, Cigarettes }
    public enum AlcoholStatus { Former, Current, l1_9, l10_9 }

    public class AllergyArgs
    {
        public AllergyCertainty Certainty { get; set; }
        public AllergyReaction Reaction { get; set; }
        public AllergySeverity Severity { get; set; }
    }

    public class DrugArgs
    {
        public string Dosage { get; set; }
        public string Form { get; set; }
        public double Quantity { get; set; }
    }

    public interface IPerson
    {
        string Title { get; }
        string Forenames { get; }
        string Surname { get; }
        string Gender { get; }
    }

    public interface IAddress
    {
        string HouseName { get; }
        string HouseNo { get; }
        string Street { get; }
        string Locality { get; }
        string Town { get; }
        string County { get; }
        string Postcode { get; }
    }

    public interface IContacts
    {
        string HomePhone { get; }
        string WorkPhone { get; }
        string MobilePhone { get; }
        string Email { get; }
    }

    public interface IPatient : IPerson
    {
        string Id { get; }
        string NhsNumber { get; }
        string FullName { get; }
        DateTime DateOfBirth { get; }
        IAddress Address { get; }
        IContacts Contacts { get; }
        string UsualGp { get; }
        string RegisteredGp { get; }
        string RegistrationStatus { get; }
        DateTime RegistrationDate { get; }
    }

    public interface IEntry
    {
        string Id { get; }
        FlexibleDate EventDate { get; set; }
        string Text { get; set; }
        string Clinician { get; }
        string EncounterId { get; }
        bool Inactive { get; }
    }

    public interface IEncounter : IEntry
    {
        string EncounterType { get; }
        FlexibleDate StartTime { get; }
        FlexibleDate EndTime { get; }
        ReadCodedItem ReadCode { get; }
    }

    public interface IObservation : IEntry
    {
        ReadCodedItem ReadCode { get; }
        int Priority { get; }
    }

    public interface IDiagnosis : IObservation { }

    public interface IProblem : IObservation
    {
        string ProblemName { get; }
    }

    public interface IMeasurement : IObservation
    {
        double Value { get; }
        string Measure { get; }
        string Qualifier { get; }
        bool Abnormal { get; }
    }

    public interface IJournalEntry : IMeasurement { }
    public interface IPeakExpiratoryFlow : IMeasurement { }
    public interface ITestResult : IMeasurement { }

    public interface IImmunisation : IObservation
    {
        string Batch { get; }
        string Site { get; }
        string Method { get; }
        string Reason { get; }
    }

    public interface IWeight : IObservation
    {
        double Weight { get; }
        double BodyMassIndex { get; }
    }

    public interface IHeight : IObservation
    {
        double Height { get; }
    }

    public interface IBloodPressure : IObservation
    {
        int Systolic { get; }
        int Diastolic { get; }
    }

    public interface IMedication : IEntry
    {
        DrugCodedItem Drug { get; }
        string Dosage { get; }
        double Quantity { get; }
        string Form { get; }
    }

    public interface IPrescription : IMedication
    {
        string SigningGp { get; }
    }

    public interface IAcutePrescription : IPrescription { }
    public interface IPresciptionIssue : IPrescription { }

    public interface IRepeatPrescription : IMedication
    {
        int Issues { get; }
        int MaxIssues { get; }
        FlexibleDate LastIssueDate { get; }
        FlexibleDate RepeatUntilDate { get; }
    }

    public interface IAllergy : IObservation
    {
        AllergySeverity Severity { get; }
        AllergyReaction Reaction { get; }
        AllergyCertainty Certainty { get; }
        ReadCodedItem ReactionReadCode { get; }
    }

    public interface INonDrugAllergy : IAllergy { }

    public interface IDrugAllergy : IAllergy
    {
        DrugCodedItem Drug { get; }
    }

    public interface ISmoking : IObservation
    {
        SmokingStatus Status { get; }
        SmokingType Smokes { get; }
        double Amount { get; }
    }

    public interface IOperation : IObservation { }

    public interface IAlcohol : IObservation
    {
        AlcoholStatus Status { get; }
        double AlcoholUnits { get; }
    }

    public interface IPatientDetail
    {
        IPatient Patient { get; }
        IEnumerable<IEncounter> Encounters { get; }
        IEnumerable<IDiagnosis> Diagnoses { get; }
        IEnumerable<IProblem> Problems { get; }
        IEnumerable<IJournalEntry> JournalEntries { get; }
        IEnumerable<IImmunisation> Immunisations { get; }
        IEnumerable<IWeight> Weights { get; }
        IEnumerable<IHeight> Heights { get; }
        IEnumerable<IBloodPressure> BloodPressures { get; }
        IEnumerable<IPeakExpiratoryFlow> PeakExpiratoryFlows { get; }
        IEnumerable<IAcutePrescription> AcutePrescriptions { get; }
        IEnumerable<IPresciptionIssue> PrescriptionIssues { get; }
        IEnumerable<IRepeatPrescription> RepeatPrescriptions { get; }
        IEnumerable<INonDrugAllergy> NonDrugAllergies { get; }
        IEnumerable<IDrugAllergy> DrugAllergies { get; }
        IEnumerable<ITestResult> TestResults { get; }
        IEnumerable<ISmoking> SmokingEntries { get; }
        IEnumerable<IOperation> Operations { get; }
        IEnumerable<IAlcohol> AlcoholEntries { get; }
    }

    public interface IAppointment
    {
        string Id { get; }
        FlexibleDate AppointmentTime { get; }
        int DurationMinutes { get; }
        string Text { get; }
        IPatient Patient { get; }
    }

    public interface IObjectFactory
    {
        IEntry Encounter(string encounterType, DateTime start, DateTime end);
        IDiagnosis Diagnosis(ReadCodedItem readCode);
        IJournalEntry JournalEntry(ReadCodedItem readCode, double value, string measure);
        IBloodPressure BloodPressure(ReadCodedItem readCode, int systolic, int diastolic);
        IImmunisation Immunisation(ReadCodedItem readCode, string site, string batch);
        IAcutePrescription AcutePrescription(DrugCodedItem drug, DrugArgs args);
        INonDrugAllergy NonDrugAllergy(ReadCodedItem readCode, AllergyArgs args);
        IDrugAllergy DrugAllergy(ReadCodedItem readCode, AllergyArgs args, DrugCodedItem drug);
        IPatientDetail PatientDetail(IPatient patient, IEnumerable<IEntry> entries);
    }

    internal class Person : IPatient
    {
        public string Id { get; set; }
        public string NhsNumber { get; set; }
        public string Title { get; set; }
        public string Forenames { get; set; }
        public string Surname { get; set; }
        public string Gender { get; set; }
        public string FullName => string.Join(" ", new[] { Title, Forenames, Surname }.Where(s => !string.IsNullOrEmpty(s)));
        public DateTime DateOfBirth { get; set; }
        public PostalAddress Address { get; set; } = new PostalAddress();
        IAddress IPatient.Address => Address;
        public ContactDetails Contacts { get; set; } = new ContactDetails();
        IContacts IPatient.Contacts => Contacts;
        public string UsualGp { get; set; }
        public string RegisteredGp { get; set; }
        public string RegistrationStatus { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string ServiceContext { get; set; }
    }

    internal class PostalAddress : IAddress
    {
        public string HouseName { get; set; }
        public string HouseNo { get; set; }
        public string Street { get; set; }
        public string Locality { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }
    }

    internal class ContactDetails : IContacts
    {
        public string HomePhone { get; set; }
        public string WorkPhone { get; set; }
        public string MobilePhone { get; set; }
        public string Email { get; set; }
    }

    internal class Entry : IEntry
    {
        public string Id { get; set; }
        public FlexibleDate EventDate { get; set; }
        public string Text { get; set; }
        public string Clinician { get; set; }
        public string EncounterId { get; set; }
        public bool Inactive { get; set; }
    }

    internal class EncounterEntry : Entry, IEncounter
    {
        public string EncounterType { get; set; }
        public FlexibleDate StartTime { get; set; }
        public FlexibleDate EndTime { get; set; }
        public ReadCodedItem ReadCode { get; set; }
    }

    internal class ObservationEntry : Entry, IObservation
    {
        public ReadCodedItem ReadCode { get; set; }
        public int Priority { get; set; }
    }

    internal class DiagnosisEntry : ObservationEntry, IDiagnosis { }

    internal class OperationEntry : ObservationEntry, IOperation { }

    internal class ProblemEntry : ObservationEntry, IProblem
    {
        public string ProblemName { get; set; }
    }

    internal class MeasurementEntry : ObservationEntry, IJournalEntry, IPeakExpiratoryFlow, ITestResult
    {
        public double Value { get; set; }
        public string Measure { get; set; }
        public string Qualifier { get; set; }
        public bool Abnormal { get; set; }
    }

    internal class ImmunisationEntry : ObservationEntry, IImmunisation
    {
        public string Batch { get; set; }
        public string Site { get; set; }
        public string Method { get; set; }
        public string Reason { get; set; }
    }

    internal class WeightEntry : ObservationEntry, IWeight
    {
        public double Weight { get; set; }
        public double BodyMassIndex { get; set; }
    }

    internal class HeightEntry : ObservationEntry, IHeight
    {
        public double Height { get; set; }
    }

    internal class BloodPressureEntry : ObservationEntry, IBloodPressure
    {
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
    }

    internal class AllergyEntry : ObservationEntry, INonDrugAllergy, IDrugAllergy
    {
        public AllergySeverity Severity { get; set; }
        public AllergyReaction Reaction { get; set; }
        public AllergyCertainty Certainty { get; set; }
        public ReadCodedItem ReactionReadCode { get; set; }
        public DrugCodedItem Drug { get; set; }
    }

    internal class SmokingEntry : ObservationEntry, ISmoking
    {
        public SmokingStatus Status { get; set; }
        public SmokingType Smokes { get; set; }
        public double Amount { get; set; }
    }

    internal class AlcoholEntry : ObservationEntry, IAlcohol
    {
        public AlcoholStatus Status { get; set; }
        public double AlcoholUnits { get; set; }
    }

    internal class MedicationEntry : Entry, IMedication
    {
        public DrugCodedItem Drug { get; set; }
        public string Dosage { get; set; }
        public double Quantity { get; set; }
        public string Form { get; set; }
        public string SigningGp { get; set; }
    }

    internal class AcuteEntry : MedicationEntry, IAcutePrescription { }

    internal class IssueEntry : MedicationEntry, IPresciptionIssue { }

    internal class RepeatEntry : MedicationEntry, IRepeatPrescription
    {
        public int Issues { get; set; }
        public int MaxIssues { get; set; }
        public FlexibleDate LastIssueDate { get; set; }
        public FlexibleDate RepeatUntilDate { get; set; }
    }

    internal class PatientRecord : IPatientDetail
    {
        public Person Patient { get; set; }
        IPatient IPatientDetail.Patient => Patient;
        public List<EncounterEntry> Encounters { get; set; } = new List<EncounterEntry>();
        public List<DiagnosisEntry> Diagnoses { get; set; } = new List<DiagnosisEntry>();
        public List<ProblemEntry> Problems { get; set; } = new List<ProblemEntry>();
        public List<MeasurementEntry> JournalEntries { get; set; } = new List<MeasurementEntry>();
        public List<ImmunisationEntry> Immunisations { get; set; } = new List<ImmunisationEntry>();
        public List<WeightEntry> Weights { get; set; } = new List<WeightEntry>();
        public List<HeightEntry> Heights { get; set; } = new List<HeightEntry>();
        public List<BloodPressureEntry> BloodPressures { get; set; } = new List<BloodPressureEntry>();
        public List<MeasurementEntry> PeakExpiratoryFlows { get; set; } = new List<MeasurementEntry>();
        public List<AcuteEntry> AcutePrescriptions { get; set; } = new List<AcuteEntry>();
        public List<IssueEntry> PrescriptionIssues { get; set; } = new List<IssueEntry>();
        public List<RepeatEntry> RepeatPrescriptions { get; set; } = new List<RepeatEntry>();
        public List<AllergyEntry> NonDrugAllergies { get; set; } = new List<AllergyEntry>();
        public List<AllergyEntry> DrugAllergies { get; set; } = new List<AllergyEntry>();
        public List<MeasurementEntry> TestResults { get; set; } = new List<MeasurementEntry>();
        public List<SmokingEntry> SmokingEntries { get; set; } = new List<SmokingEntry>();
        public List<OperationEntry> Operations { get; set; } = new List<OperationEntry>();
        public List<AlcoholEntry> AlcoholEntries { get; set; } = new List<AlcoholEntry>();

        /// <summary>Entries handed to the object factory, before the gateway files them.</summary>
        [JsonIgnore]
        public List<IEntry> NewEntries { get; } = new List<IEntry>();

        [JsonIgnore]
        public int Saved { get; set; } = 1;

        IEnumerable<IEncounter> IPatientDetail.Encounters => Encounters;
        IEnumerable<IDiagnosis> IPatientDetail.Diagnoses => Diagnoses;
        IEnumerable<IProblem> IPatientDetail.Problems => Problems;
        IEnumerable<IJournalEntry> IPatientDetail.JournalEntries => JournalEntries;
        IEnumerable<IImmunisation> IPatientDetail.Immunisations => Immunisations;
        IEnumerable<IWeight> IPatientDetail.Weights => Weights;
        IEnumerable<IHeight> IPatientDetail.Heights => Heights;
        IEnumerable<IBloodPressure> IPatientDetail.BloodPressures => BloodPressures;
        IEnumerable<IPeakExpiratoryFlow> IPatientDetail.PeakExpiratoryFlows => PeakExpiratoryFlows;
        IEnumerable<IAcutePrescription> IPatientDetail.AcutePrescriptions => AcutePrescriptions;
        IEnumerable<IPresciptionIssue> IPatientDetail.PrescriptionIssues => PrescriptionIssues;
        IEnumerable<IRepeatPrescription> IPatientDetail.RepeatPrescriptions => RepeatPrescriptions;
        IEnumerable<INonDrugAllergy> IPatientDetail.NonDrugAllergies => NonDrugAllergies;
        IEnumerable<IDrugAllergy> IPatientDetail.DrugAllergies => DrugAllergies;
        IEnumerable<ITestResult> IPatientDetail.TestResults => TestResults;
        IEnumerable<ISmoking> IPatientDetail.SmokingEntries => SmokingEntries;
        IEnumerable<IOperation> IPatientDetail.Operations => Operations;
        IEnumerable<IAlcohol> IPatientDetail.AlcoholEntries => AlcoholEntries;
    }

    internal class Appointment : IAppointment
    {
        public string Id { get; set; }
        public FlexibleDate AppointmentTime { get; set; }
        public int DurationMinutes { get; set; }
        public string Text { get; set; }
        public string PatientNhsNumber { get; set; }
        public string ServiceContext { get; set; }
        [JsonIgnore]
        public IPatient Patient { get; set; }
    }

    internal class ObjectFactory : IObjectFactory
    {
        private static DateTime? NotMin(DateTime date) => date == DateTime.MinValue ? (DateTime?)null : date;

        public IEntry Encounter(string encounterType, DateTime start, DateTime end) => new EncounterEntry
        {
            EncounterType = encounterType,
            EventDate = FlexibleDate.Create(start),
            StartTime = FlexibleDate.Create(start),
            EndTime = NotMin(end).HasValue ? FlexibleDate.Create(end) : null
        };

        public IDiagnosis Diagnosis(ReadCodedItem readCode) => new DiagnosisEntry { ReadCode = readCode };

        public IJournalEntry JournalEntry(ReadCodedItem readCode, double value, string measure) => new MeasurementEntry { ReadCode = readCode, Value = value, Measure = measure };

        public IBloodPressure BloodPressure(ReadCodedItem readCode, int systolic, int diastolic) => new BloodPressureEntry { ReadCode = readCode, Systolic = systolic, Diastolic = diastolic };

        public IImmunisation Immunisation(ReadCodedItem readCode, string site, string batch) => new ImmunisationEntry { ReadCode = readCode, Site = site, Batch = batch };

        public IAcutePrescription AcutePrescription(DrugCodedItem drug, DrugArgs args) => new AcuteEntry { Drug = drug, Dosage = args?.Dosage, Form = args?.Form, Quantity = args?.Quantity ?? 0 };

        public INonDrugAllergy NonDrugAllergy(ReadCodedItem readCode, AllergyArgs args) => Allergy(readCode, args, null);

        public IDrugAllergy DrugAllergy(ReadCodedItem readCode, AllergyArgs args, DrugCodedItem drug) => Allergy(readCode, args, drug);

        private static AllergyEntry Allergy(ReadCodedItem readCode, AllergyArgs args, DrugCodedItem drug) => new AllergyEntry
        {
            ReadCode = readCode,
            Drug = drug,
            Certainty = args?.Certainty ?? AllergyCertainty.Unknown,
            Reaction = args?.Reaction ?? AllergyReaction.Unknown,
            Severity = args?.Severity ?? AllergySeverity.Unknown
        };

        public IPatientDetail PatientDetail(IPatient patient, IEnumerable<IEntry> entries)
        {
            var detail = new PatientRecord { Patient = patient as Person };
            detail.NewEntries.AddRange(entries.Where(entry => entry != null));
            return detail;
        }
    }
}
