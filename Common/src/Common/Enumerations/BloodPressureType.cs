/*
 * Names the parts of a blood pressure reading; None is the default value.
 */
namespace Common
{
    public enum BloodPressureType
    {
        None,
        Systolic,
        Diastolic,
        Link
    }
}
