/*
 * Enums naming four illumination devices and four camera I/O signals; IlluminationDevice matches
 * the per-light members of IIlluminationSettings.
 */
namespace TubeContracts.Enums
{
    public enum IlluminationDevice
    {
        FrontLight,
        UVLight,
        BackLight1,
        BackLight2
    }

    public enum CameraIO
    {
        InspectionActive,
        DefectFound,
        SlowDown,
        FinalStop
    }
}
