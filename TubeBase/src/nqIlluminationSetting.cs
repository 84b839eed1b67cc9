using System;

using TubeContracts.Hardware;

namespace TubeBase
{
    /// <summary>
    /// The lights of a set of cameras: for each light whether it flashes, its delay and its
    /// duration.
    /// </summary>
    public class nqIlluminationSetting : IIlluminationSettings
    {
        /// <summary>
        /// The controller (5M570) times a flash in steps of this many microseconds.
        /// </summary>
        public const double FlashDurationStep_us = 6.4;

        public bool FrontLightEnabled { get; set; } = true;
        public int FrontLightFlashDelayInMicrons { get; set; }
        public double FrontLightFlashDurationInMicrons { get; set; } = 4 * FlashDurationStep_us;
        public bool UVLightEnabled { get; set; }
        public int UVLightFlashDelayInMicrons { get; set; }
        public double UVLightFlashDurationInMicrons { get; set; }
        public bool BackLight1Enabled { get; set; }
        public int BackLight1FlashDelayInMicrons { get; set; }
        public double BackLight1FlashDurationInMicrons { get; set; }
        public bool BackLight2Enabled { get; set; }
        public int BackLight2FlashDelayInMicrons { get; set; }
        public double BackLight2FlashDurationInMicrons { get; set; }
        public int ExposureTimeOffsetInMicrons { get; set; }

        /// <summary>
        /// The longest flash the white (front) light may be given.
        /// </summary>
        public uint WhiteLightMaxDuration_us { get; set; } = 64;

        /// <summary>
        /// The flash duration that a whole number of microseconds, as the flash lists show it,
        /// stands for: the nearest multiple of the controller's step (26 is 4 steps, 25.6).
        /// </summary>
        public static double RoundedToPreciseDuration(uint roundedMicroseconds)
        {
            return Math.Round(roundedMicroseconds / FlashDurationStep_us) * FlashDurationStep_us;
        }
    }
}
