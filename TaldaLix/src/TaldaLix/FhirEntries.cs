/*
 * Turns one patient detail record into a list of entries of type T. It walks each clinical
 * category in a fixed order and hands every item to an abstract per-kind hook that a subclass
 * implements. The constructor does all the work: it creates Entries, calls Init, then the private
 * Add overloads, and each of those loops over its collection and calls the matching hook. Several
 * categories share a hook: journal entries, peak expiratory flows and test results all go to
 * AddMeasurement, and acute, issued and repeat prescriptions all go to AddMedication. Weights and
 * heights become plain numeric values through AddValue. Callers then copy the result out with
 * AddToList.
 */
using System.Collections.Generic;
using PatientGateway;

namespace TaldaLix
{
    public abstract class FhirEntries<T>
    {
        /// <summary>
        /// Only the subclass hooks can fill this during construction; the base class reads it in
        /// AddToList but never adds to it itself.
        /// </summary>
        protected List<T> Entries;

        protected abstract void Init(IPatientDetail patientDetail);
        protected abstract void AddEncounter(IEncounter encounter);
        protected abstract void AddDiagnosis(IDiagnosis diagnosis);
        protected abstract void AddProblem(IProblem problem);
        protected abstract void AddMeasurement(IMeasurement measurement);
        protected abstract void AddImmunisation(IImmunisation immunisation);
        protected abstract void AddBloodPressure(IBloodPressure bloodPressure);
        protected abstract void AddMedication(IMedication medication);
        protected abstract void AddNonDrugAllergy(INonDrugAllergy nonDrugAllergy);
        protected abstract void AddDrugAllergy(IDrugAllergy drugAllergy);
        protected abstract void AddSmoking(ISmoking smoking);
        protected abstract void AddOperation(IOperation operation);
        protected abstract void AddAlcohol(IAlcohol alcohol);
        /// <summary>
        /// Shared hook for plain numeric values; readCode is supplied only for body mass index, and
        /// the weight and height calls leave it null.
        /// </summary>
        protected abstract void AddValue(IObservation obs, string units, double value, ReadCodedItem readCode = null);


        /// <summary>
        /// The hooks run inside this base constructor. An override can rely on its own field
        /// initializers, which C# runs first, but not on anything assigned in the derived
        /// constructor body, which runs afterwards.
        /// </summary>
        protected FhirEntries(IPatientDetail patientDetail)
        {
            Entries = new List<T>();
            BuildList(patientDetail);
        }

        /// <summary>
        /// Init runs before any item is added, and the category order here fixes the order of
        /// Entries, so reordering these calls changes the output order. Every collection on
        /// patientDetail must be non-null, because foreach over a null sequence throws.
        /// </summary>
        private void BuildList(IPatientDetail patientDetail)
        {
            Init(patientDetail);
            Add(patientDetail.Encounters);
            Add(patientDetail.Diagnoses);
            Add(patientDetail.Problems);
            Add(patientDetail.JournalEntries);
            Add(patientDetail.Immunisations);
            Add(patientDetail.Weights);
            Add(patientDetail.Heights);
            Add(patientDetail.BloodPressures);
            Add(patientDetail.PeakExpiratoryFlows);
            Add(patientDetail.AcutePrescriptions);
            Add(patientDetail.PrescriptionIssues);
            Add(patientDetail.RepeatPrescriptions);
            Add(patientDetail.NonDrugAllergies);
            Add(patientDetail.DrugAllergies);
            Add(patientDetail.TestResults);
            Add(patientDetail.SmokingEntries);
            Add(patientDetail.Operations);
            Add(patientDetail.AlcoholEntries);
        }


        /// <summary>
        /// Appends in construction order without clearing the target, so calling it twice adds
        /// every entry twice; a null list is ignored.
        /// </summary>
        public void AddToList(IList<T> list)
        {
            if (list == null)
            {
                return;
            }
            foreach (var e in Entries)
            {
                list.Add(e);
            }
        }


        private void Add(IEnumerable<IEncounter> encounters)
        {
            foreach (var m in encounters)
            {
                AddEncounter(m);
            }
        }

        private void Add(IEnumerable<IDiagnosis> diagnoses)
        {
            foreach (var m in diagnoses)
            {
                AddDiagnosis(m);
            }
        }

        private void Add(IEnumerable<IProblem> problems)
        {
            foreach (var m in problems)
            {
                AddProblem(m);
            }
        }

        private void Add(IEnumerable<IJournalEntry> journalEntries)
        {
            foreach (var m in journalEntries)
            {
                AddMeasurement(m);
            }
        }

        private void Add(IEnumerable<IImmunisation> immunisations)
        {
            foreach (var m in immunisations)
            {
                AddImmunisation(m);
            }
        }

        /// <summary>
        /// Each weight can yield two values. The body mass index comes first, only when it is above
        /// zero, with its own read code described as Body mass index. The weight in kg follows and
        /// is added even when zero.
        /// </summary>
        private void Add(IEnumerable<IWeight> weights)
        {
            foreach (var m in weights)
            {
                if (m.BodyMassIndex > 0)
                {
                    AddValue(m, "kg/m2", m.BodyMassIndex, ReadCodedItem.Create("22K..00", "Body mass index"));
                }
                AddValue(m, "kg", m.Weight);
            }
        }

        private void Add(IEnumerable<IHeight> heights)
        {
            foreach (var m in heights)
            {
                // The subclass receives m.Height as it stands, with the unit string "m".
                AddValue(m, "m", m.Height);
            }
        }

        private void Add(IEnumerable<IBloodPressure> bloodPressures)
        {
            foreach (var m in bloodPressures)
            {
                AddBloodPressure(m);
            }
        }

        private void Add(IEnumerable<IPeakExpiratoryFlow> peakExpiratoryFlows)
        {
            foreach (var m in peakExpiratoryFlows)
            {
                AddMeasurement(m);
            }
        }

        private void Add(IEnumerable<IAcutePrescription> acutes)
        {
            foreach (var m in acutes)
            {
                AddMedication(m);
            }
        }

        private void Add(IEnumerable<IPresciptionIssue> issues)
        {
            foreach (var m in issues)
            {
                AddMedication(m);
            }
        }

        private void Add(IEnumerable<IRepeatPrescription> repeatPrescriptions)
        {
            foreach (var m in repeatPrescriptions)
            {
                AddMedication(m);
            }
        }

        private void Add(IEnumerable<INonDrugAllergy> allergies)
        {
            foreach (var m in allergies)
            {
                AddNonDrugAllergy(m);
            }
        }

        private void Add(IEnumerable<IDrugAllergy> allergies)
        {
            foreach (var m in allergies)
            {
                AddDrugAllergy(m);
            }
        }

        private void Add(IEnumerable<ITestResult> tests)
        {
            foreach (var m in tests)
            {
                AddMeasurement(m);
            }
        }

        private void Add(IEnumerable<ISmoking> smoking)
        {
            foreach (var m in smoking)
            {
                AddSmoking(m);
            }
        }

        private void Add(IEnumerable<IOperation> operations)
        {
            foreach (var m in operations)
            {
                AddOperation(m);
            }
        }

        private void Add(IEnumerable<IAlcohol> alcohol)
        {
            foreach (var m in alcohol)
            {
                AddAlcohol(m);
            }
        }
    }
}
