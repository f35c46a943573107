using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Used to link systolic and diastolic blood pressure values
    /// </summary>
    public abstract class BloodPressureLinkBase<T>
    {
        // Different vendors may input blood pressure readings as distinct systolic and
        // diastolic readings or as a compound reading; we need to be able to combine
        // these into a single forms entry and be able to match pairs of readings that
        // were entered separately

        // A) If we have a specific blood pressure code, we should send that (either for a
        //      pair of readings entered together, or for every reading entered separately)
        // B) If we only have systolic and diastolic codes, we need to match values taken
        //      on the same session to emit as a single pair of readings
        
        protected const string ReadCodeBpReading = "246"; //.00
        /// <summary>
        /// Read and CTV3 share the same code strings here.
        /// </summary>
        protected const string Ctv3CodeBpReading = "246"; //.00
        protected const string SnomedCodeBpReading = "163020007"; //On examination - blood pressure reading
        
        protected const string ReadCodeSystolic = "2469.";
        protected const string Ctv3CodeSystolic = "2469.";
        protected const string SnomedCodeSystolic = "163030003"; //On examination - systolic bp reading
        
        protected const string ReadCodeDiastolic = "246A.";
        protected const string Ctv3CodeDiastolic = "246A.";
        protected const string SnomedCodeDiastolic = "163031004"; //On examination - diastolic bp reading
        
        /// <summary>
        /// Readings waiting for their partner, keyed by a match key; each key holds at most one
        /// reading.
        /// </summary>
        private readonly Dictionary<string, T> _systolics;
        private readonly Dictionary<string, T> _diastolics;

        protected BloodPressureLinkBase()
        {
            _systolics = new Dictionary<string, T>();
            _diastolics = new Dictionary<string, T>();
        }
        
        public int SystolicCount()
        {
            return _systolics.Count;
        }

        public int DiastolicCount()
        {
            return _diastolics.Count;
        }

        /// <summary>
        /// Returns every unmatched reading, systolics first, and empties both stores, so a second
        /// call returns an empty array.
        /// </summary>
        public T[] GetOrphans()
        {
            var result = new List<T>(_systolics.Values);
            result.AddRange(_diastolics.Values);
            Clear();
            return result.ToArray();
        }

        /// <summary>
        /// GetOrphans calls this, so an override also runs whenever orphans are collected.
        /// </summary>
        protected virtual void Clear()
        {
            _systolics.Clear();
            _diastolics.Clear();
        }
        
        protected void AddDiastolic(string key, T diastolic)
        {
            if (string.IsNullOrEmpty(key))
            {
                // use a guid so the diastolic just becomes an orphan (a missing value)
                key = Guid.NewGuid().ToString();
            }
            AddItem(_diastolics, key, diastolic);
        }

        protected void AddSystolic(string key, T systolic)
        {
            if (string.IsNullOrEmpty(key))
            {
                // use a guid so the systolic just becomes an orphan (a missing value)
                key = Guid.NewGuid().ToString();
            }
            AddItem(_systolics, key, systolic);
        }
        
        private static void AddItem(IDictionary<string, T> dictionary, string key, T newResource)
        {
            // On a duplicate key both readings move to fresh GUID keys and the original key is
            // dropped. A later match on that key finds nothing, and a third reading with it is
            // stored normally.
            if (dictionary.TryGetValue(key, out var existingResource))
            {
                // this shouldn't happen, but if it does, avoid the exception and add them all as
                // orphans so they can get processed
                AddAsOrphans(dictionary, key, existingResource, newResource);
                return;
            }
            dictionary.Add(key, newResource);
        }

        private static void AddAsOrphans(IDictionary<string, T> dictionary, string key, T existingResource, T newResource)
        {
            dictionary.Remove(key);
            dictionary.Add(Guid.NewGuid().ToString(), existingResource);
            dictionary.Add(Guid.NewGuid().ToString(), newResource);
        }

        /// <summary>
        /// Null or empty keys are skipped; keys not present are ignored.
        /// </summary>
        protected void RemoveBloodPressure(string systolicKey, string diastolicKey)
        {
            if (!string.IsNullOrEmpty(systolicKey))
            {
                _systolics.Remove(systolicKey);
            }

            if (!string.IsNullOrEmpty(diastolicKey))
            {
                _diastolics.Remove(diastolicKey);
            }
        }

        /// <summary>
        /// Returns default (null for reference types) when the key is empty or unmatched. Pass
        /// remove false to look without taking the reading.
        /// </summary>
        protected T GetMatchingDiastolic(string key, bool remove = true)
        {
            return GetMatching(_diastolics, key, remove);
        }

        protected T GetMatchingSystolic(string key, bool remove = true)
        {
            return GetMatching(_systolics, key, remove);
        }

        private static T GetMatching(IDictionary<string, T> dict, string key, bool remove)
        {
            if (string.IsNullOrEmpty(key)) return default;
            if (!dict.TryGetValue(key, out T clinicalCode)) return default;
            if(remove) dict.Remove(key);
            return clinicalCode;
        }
    }
}
