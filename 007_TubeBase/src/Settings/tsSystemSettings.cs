using TubeContracts.Configuration;

namespace TubeBase
{
    /// <summary>
    /// The settings of the machine: its hardware, cameras and lights.
    /// </summary>
    public class tsSystemSettings
    {
        public bool TraversingCameraExpected;
        public tsHardwareDefinition HardwareDefinition = new tsHardwareDefinition();
        public nqStrobeMode StrobeMode;
        public nqBayerFilter BayerFilter = new nqBayerFilter();
        public tsStripeCameraConfiguration StripeCameraConfiguration = new tsStripeCameraConfiguration();
        public tsTraversingCameraConfiguration TraversingCameraConfiguration = new tsTraversingCameraConfiguration();

        /// <summary>
        /// Master gain and gain boost of each stripe camera (index camera ID - 1).
        /// </summary>
        public int[] CameraMasterGains = new int[tsSettings.MaxNumberOfStripeCameras];
        public bool[] CameraGainBoosts = new bool[tsSettings.MaxNumberOfStripeCameras];
    }

    public class tsHardwareDefinition
    {
        /// <summary>
        /// The controller has the 5M570 FPGA, which times each light itself; otherwise the older
        /// 5M240.
        /// </summary>
        public bool HasFpgaType5M570;
    }

    public class tsStripeCameraConfiguration
    {
        /// <summary>
        /// How long a camera that stops answering is waited for; 0 waits not at all.
        /// </summary>
        public int ReconnectTimeout_ms;
        public int CameraHShift;
        public int CameraVShift;
    }

    public class tsTraversingCameraConfiguration
    {
        public tsCameraImage CameraImage = new tsCameraImage();
        /// <summary>
        /// The motor that moves the traversing camera; none without a traversing camera.
        /// </summary>
        public IStepperMotorConfiguration StepperMotor;
    }

    /// <summary>
    /// The traversing camera's image; the camera initialisation writes its size.
    /// </summary>
    public class tsCameraImage
    {
        public nqBayerFilter BayerFilter = new nqBayerFilter();
        public int ColorSaturationU;
        public int ColorSaturationV;
        public int ImageWidth;
        public int ImageHeight;
    }
}
