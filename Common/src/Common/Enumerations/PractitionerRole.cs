/*
 * Practitioner roles a user can hold; an unset role reads as None.
 */
namespace Common
{
    public enum PractitionerRole
    {
        None,
        Doctor,
        Nurse
    }
}
