/*
 * Clinical system kinds; Emis is member zero, so an unset value reads as Emis, not Other.
 */
namespace Common
{
    public enum SystemType
    {
        Emis,
        Vision,
        VisionRestApi,
        Tpp,
        Other
    }
}
