using System.Collections.Generic;
using System.Xml.Serialization;

using TubeBase.SystemSettings;

namespace TubeBase
{
    /// <summary>
    /// The settings of the machine: its hardware, cameras and lights, and how the program shows
    /// and records. The cylinders and the traversing camera's calibration have files of their
    /// own beside ini.xml.
    /// </summary>
    public class tsSystemSettings
    {
        public bool TraversingCameraExpected;
        public tsHardwareDefinition HardwareDefinition = new tsHardwareDefinition();
        public nqStrobeMode StrobeMode;
        public nqBayerFilter BayerFilter = new nqBayerFilter();
        public tsStripeCameraConfiguration StripeCameraConfiguration = new tsStripeCameraConfiguration();
        public nqSystemSettingTraversingCamera TraversingCameraConfiguration = new nqSystemSettingTraversingCamera();
        public nqRollMapConfiguration RollmapConfiguration = new nqRollMapConfiguration();
        public nqSystemSettingZoneProcessing ZoneProcessingConfiguration = new nqSystemSettingZoneProcessing();
        public nqSystemSettingsDefectViewEnhancement DefectViewEnhancementConfiguration = new nqSystemSettingsDefectViewEnhancement();
        public nqDistanceMonitoringConfiguration DistanceMonitoringConfiguration = new nqDistanceMonitoringConfiguration();
        public nqRegistrationZoneZoomToolConfiguration RegistrationZoneZoomToolSettings = new nqRegistrationZoneZoomToolConfiguration();
        public nqDefectQueueConfiguration DefectQueueConfiguration = new nqDefectQueueConfiguration();
        public nqQLinkClientConfiguration QLinkClientConfiguration = new nqQLinkClientConfiguration();
        public nqWasteConfiguration WasteConfiguration = new nqWasteConfiguration();
        public nqSnapshotRecordingConfiguration SnapshotRecordingConfiguration = new nqSnapshotRecordingConfiguration();

        [XmlIgnore]
        public nqCylinderSettings CylinderSettings = new nqCylinderSettings();
        [XmlIgnore]
        public nqTraversingCameraCalibrationSettings TraversingCameraCalibrationSettings = new nqTraversingCameraCalibrationSettings();

        /// <summary>
        /// Master gain and gain boost of each stripe camera (index camera ID - 1).
        /// </summary>
        public int[] CameraMasterGains = new int[tsSettings.MaxNumberOfStripeCameras];
        public bool[] CameraGainBoosts = new bool[tsSettings.MaxNumberOfStripeCameras];

        public nqLanguage CurrentLanguage;
        public bool LogTraceWarnings;
        public bool LogTraceInfos;
        public bool LogTraceDebugs;
        public bool LogTraceTimings;
        /// <summary>
        /// Arguments of the operating system's shutdown command when the program turns the
        /// system off.
        /// </summary>
        public string ShutDownCommandString = "/s /f /t 0";
        public string WorkflowEditorStartupArguments = "";
        /// <summary>
        /// Lengths are shown in millimetres and metres, otherwise in inches and feet.
        /// </summary>
        public bool bMetric = true;
        /// <summary>
        /// UTC ticks of the last save; a start with a clock far before it is refused.
        /// </summary>
        public long SaveTicks;
        /// <summary>
        /// The repeats the reference image holds, one under the other.
        /// </summary>
        public int RepeatsInReferenceImage = 2;
        public int MaximumNumberOfRepeatsPerRoll = 100000;
        public int MaximumNumberOfRepeatsOverflowAutoreset_sec = 60;
        public bool EnableStripeCamerasMissingTriggerDetection = true;
        public int NumberOfMissingTriggerAsEmergencyError = 10;
        /// <summary>
        /// How long inspection rests while the traversing camera's motor moves; negative never.
        /// </summary>
        public int InspectionInactiveOnTraversingMotorRunning_ms = 500;
        public int I2CRegisterAddress;
        /// <summary>
        /// Encoder resolution (mm per pulse), and the length one step of the sync LED code stands
        /// for.
        /// </summary>
        public double TraversingCamera_EncoderResolution_mm = 0.05;
        public double TraversingCameraSyncLedsResolution_mm = 0.4;
        /// <summary>
        /// The operators who made reports, the last first.
        /// </summary>
        public List<string> RecentOperators = new List<string>();

        /// <summary>
        /// Any of the trace switches is on.
        /// </summary>
        public bool LogTrace
        {
            get { return LogTraceWarnings || LogTraceInfos || LogTraceDebugs || LogTraceTimings; }
        }

        public int RepeatsInReferenceImageMinus1
        {
            get { return RepeatsInReferenceImage - 1; }
        }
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
        /// <summary>
        /// Lines the stripe AOI reaches below the part that is used.
        /// </summary>
        public int HiddenCameraAoiExtensionBottom;
    }
}
