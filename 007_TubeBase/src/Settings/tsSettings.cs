using System.Xml.Serialization;

namespace TubeBase
{
    /// <summary>
    /// The settings of a config folder (its ini.xml). Those that the camera initialisation writes
    /// back (passed out or ref) are fields.
    /// </summary>
    public class tsSettings
    {
        /// <summary>
        /// Arrays per stripe camera are this long, the most stripe cameras a system has.
        /// </summary>
        public const int MaxNumberOfStripeCameras = 16;

        public tsSystemSettings mSystemSettings = new tsSystemSettings();

        public nqIlluminationSetting IlluminationSettingsDigitalStrobe = new nqIlluminationSetting();
        public nqIlluminationSetting IlluminationSettingsEagleView = new nqIlluminationSetting();
        public tsScanModeInspectionSetting ScanModeInspectionSetting = new tsScanModeInspectionSetting();

        public int NumberOfStripeCamerasExpected = 1;
        /// <summary>
        /// Encoder pulses from the trigger to the end of a stripe, offset included.
        /// </summary>
        public int StripeCamera_EncoderStripeHeightWithOffset_pulses;
        /// <summary>
        /// Width of a stripe camera's image, as the cameras report it.
        /// </summary>
        public int StripeWidthPerCamera;
        public int CameraSensorHeightOfStripeCameras;
        public int StripeWidthTotal;
        public int CameraStripeHeight_lines;
        public int MaxCameraRepeatHeight_lines;
        public int ColorSaturationU;
        public int ColorSaturationV;

        /// <summary>
        /// The serial number of the camera with each stripe camera ID (index ID - 1); the camera
        /// initialisation fills the places of cameras it finds unlisted.
        /// </summary>
        public string[] CameraSerialNumberOfCameraIDMinus1 = new string[MaxNumberOfStripeCameras];

        /// <summary>
        /// The traversing camera's serial number: set by the user, or by the camera
        /// initialisation to the camera it took as traversing camera.
        /// </summary>
        public string cameraSerialNumberOfTraversingCamera;

        [XmlIgnore]
        public string CameraSerialNumberOfTraversingCamera
        {
            get { return cameraSerialNumberOfTraversingCamera; }
            set { cameraSerialNumberOfTraversingCamera = value; }
        }

        public int NumberOfCameraDriverImageBuffersForTraversingCamera;
        public int NumberOfTubeScanImageBuffersForTraversingCamera;
        public int TraversingCameraCameraMasterGainFactor;
        public int TraversingCamera_DistanceBetweenImages_EncoderImpulses;
        public bool TraversingCamera_IsHardwareFullResolutionMode;

        /// <summary>
        /// The stripe cameras and, when one is expected, the traversing camera.
        /// </summary>
        public int GetFullNumberOfCamerasExpected()
        {
            return NumberOfStripeCamerasExpected + (mSystemSettings.TraversingCameraExpected ? 1 : 0);
        }
    }

    public class tsScanModeInspectionSetting
    {
        /// <summary>
        /// Encoder pulses from the trigger to the start of a stripe.
        /// </summary>
        public int StripeCamera_EncoderStripeOffset_pulses;
    }
}
