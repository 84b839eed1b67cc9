/*
 * Three zone kinds; IZoneProcessingSystemSettings has one colour for each kind.
 */
namespace TubeContracts.Enums
{
    public enum ZoneType
    {
        Mask,
        Matrix,
        Secondary
    }
}
