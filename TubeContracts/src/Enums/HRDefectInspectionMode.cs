/*
 * Three inspection modes; DefectInspection and DuctInspection share the values of Primary and
 * Secondary, so they compare equal to them.
 */
namespace TubeContracts.Enums
{
    public enum HRDefectInspectionMode
    {
        Primary,
        Secondary,
        Matrix,
        DefectInspection = Primary,
        DuctInspection = Secondary
    }
}
