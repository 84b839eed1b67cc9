/*
 * Read-only flash settings for each of the four IlluminationDevice lights. Each light has an
 * enabled flag, an integer delay and a floating-point duration, and one exposure time offset is
 * shared by all four lights.
 */
namespace TubeContracts.Hardware
{
    public interface IIlluminationSettings
    {
        bool FrontLightEnabled { get; }
        int FrontLightFlashDelayInMicrons { get; }
        double FrontLightFlashDurationInMicrons { get; }
        bool UVLightEnabled { get; }
        int UVLightFlashDelayInMicrons { get; }
        double UVLightFlashDurationInMicrons { get; }
        bool BackLight1Enabled { get; }
        int BackLight1FlashDelayInMicrons { get; }
        double BackLight1FlashDurationInMicrons { get; }
        bool BackLight2Enabled { get; }
        int BackLight2FlashDelayInMicrons { get; }
        double BackLight2FlashDurationInMicrons { get; }
        /// <summary>
        /// Unlike the members above, this offset is not tied to any single light.
        /// </summary>
        int ExposureTimeOffsetInMicrons { get; }
    }
}
