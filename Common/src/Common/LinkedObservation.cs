/*
 * Pairs two observation strings. Create turns a null array, or one without exactly two items, into
 * two nulls. IsValid requires both strings to be non-empty.
 */
namespace Common
{
    public struct LinkedObservation
    {
        public static LinkedObservation Create(string[] linkedObs)
        {
            if (linkedObs == null || linkedObs.Length != 2) linkedObs = new string[2];
            return new LinkedObservation { LinkedObs1 = linkedObs[0], LinkedObs2 = linkedObs[1] };
        }
        public string LinkedObs1 { get; private set; }
        public string LinkedObs2 { get; private set; }
        public bool IsValid { get { return !string.IsNullOrEmpty(LinkedObs1) && !string.IsNullOrEmpty(LinkedObs2); } }
    }
}
