/*
 * Camera settings contract that exposes only whether inspection is enabled.
 */
namespace TubeContracts.Hardware
{
    public interface ICameraSettings
    {
        bool IsInspectionEnabled { get; }
    }
}
