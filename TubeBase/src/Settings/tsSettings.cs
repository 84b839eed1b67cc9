using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TubeBase
{
    /// <summary>
    /// The settings of a config folder (its ini.xml) or of a job (its user settings). Those that
    /// the camera initialisation writes back (passed out or ref) are fields. Lengths in the web
    /// direction are entered in millimetres; the _lines values are the same lengths in stripe
    /// camera lines, corrected by the static stripe correction factor.
    /// </summary>
    public class tsSettings
    {
        /// <summary>
        /// Arrays per stripe camera are this long, the most stripe cameras a system has.
        /// </summary>
        public const int MaxNumberOfStripeCameras = 16;

        /// <summary>
        /// The lane positions are given in 0..LaneCoordinateRange, across the used width of the
        /// reference image.
        /// </summary>
        public const int LaneCoordinateRange = 1024;

        /// <summary>
        /// The most lanes the operator can set; Lanes holds one entry more (the end of the last lane).
        /// </summary>
        public const int MaxNumberOfLanes = 20;

        /// <summary>
        /// The registration sample zone, in reference image pixels and lines, without its border.
        /// </summary>
        public const int RegistrationSampleZoneWidth = 64;
        public const int RegistrationSampleZoneHeight = 21;

        /// <summary>
        /// The program version that wrote the file (read by the upgrade check of the next start).
        /// </summary>
        public string Version;

        public tsSystemSettings mSystemSettings = new tsSystemSettings();

        public nqIlluminationSetting IlluminationSettingsDigitalStrobe = new nqIlluminationSetting();
        public nqIlluminationSetting IlluminationSettingsEagleView = new nqIlluminationSetting();
        public tsScanModeInspectionSetting ScanModeInspectionSetting = new tsScanModeInspectionSetting();
        public nqDefectInspectionSetting DefectInspectionSetting = new nqDefectInspectionSetting();
        public nqLightInspectionSetting LightInspectionSetting = new nqLightInspectionSetting();
        public nqColorInspectionSetting ColorInspectionSetting = new nqColorInspectionSetting();
        public nqHRDefectInspectionSetting HRDefectInspectionSetting = new nqHRDefectInspectionSetting();
        public nqHRDefectInspectionSetting HRSecondaryDefectInspectionSetting = new nqHRDefectInspectionSetting();
        public nqHRDefectInspectionSetting HRMatrixDefectInspectionSetting = new nqHRDefectInspectionSetting();
        public nqSharpenVisualSetting SharpenVisualSetting = new nqSharpenVisualSetting();
        public nqWebViewingSetting WebViewingSetting = new nqWebViewingSetting();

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
        public int CameraStripeHeight_lines = 64;
        /// <summary>
        /// The longest repeat the main memory holds.
        /// </summary>
        public int MaxCameraRepeatHeight_lines = 8000;
        public int ColorSaturationU;
        public int ColorSaturationV;
        public int NoOfStripeBuffers = 10;
        /// <summary>
        /// Vertical offset of each stripe camera's AOI on its sensor (index camera ID - 1).
        /// </summary>
        public int[] StripeOffsets = new int[MaxNumberOfStripeCameras];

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

        public int NumberOfCameraDriverImageBuffersForTraversingCamera = 4;
        public int NumberOfTubeScanImageBuffersForTraversingCamera = 4;
        public int TraversingCameraCameraMasterGainFactor;
        public bool TraversingCamera_IsHardwareFullResolutionMode = true;
        /// <summary>
        /// Centre of the traversing camera's image in reference image pixels.
        /// </summary>
        public int TraversingCameraImagePositionCenterX;
        /// <summary>
        /// The cylinder the traversing camera shows; none shows single images a repeat apart.
        /// </summary>
        public string TraversingCameraSelectedCylinderName;

        /// <summary>
        /// Stripe camera resolution in the web direction, millimetres per line.
        /// </summary>
        public double CameraResolution_mm = 0.1;
        public double StripeCamera_StaticStripeCorrectionFactor = 1.0;
        public double PhysicalRepeatHeight_mm = 100;
        /// <summary>
        /// Correction of the distance between traversing camera images without a cylinder.
        /// </summary>
        public double LengthOffset_mm;
        public double CameraToDefect_mm = 1000;
        public double CameraToTarget_mm = 5000;

        public int LeftOffsetInReferenceImage;
        public int HistogramX;
        public int HistogramW;
        public int RegistrationSampleZoneX;
        public int RegistrationSampleZoneY;
        /// <summary>
        /// Room around the registration sample zone that the registration searches.
        /// </summary>
        public int RegistrationSampleZoneBorderWidth = 16;
        public int RegistrationSampleZoneBorderHeight = 16;
        public int WebMovementXMax = 100;

        public bool GenerateDebugImages;
        public bool UseDefectSignalControl = true;
        public bool UseRewinderControl;
        public bool DefectStopEnabled;
        public bool GoodCountStopEnabled;
        public bool TotalRepeatCountStopEnabled;
        public long TotalRepeatCountStop;
        public bool DisableXSynchronisation;
        public bool DisableYSynchronisation;
        public bool EnableRegistrationFineTuning;
        public bool ManualDefectConfirmation;
        public bool FreezeLiveViewDuringDefectsAfterGlowTime;
        public bool AskToCreateAndShowPdfReport;
        public bool bWhiteBalance = true;
        public bool bDeSkew;
        public int WhiteBalRedAverage = 200;
        public int WhiteBalGreenAverage = 200;
        public int WhiteBalBlueAverage = 200;
        /// <summary>
        /// Repeats after a machine start that are not inspected.
        /// </summary>
        public long ResumeAfterStart_repeats = 3;
        /// <summary>
        /// Defective repeats in a row before a defect is signalled; 0 signals each.
        /// </summary>
        public int DefectRepeatAccumulation;
        public int DefectSignalDuration_stripes = 10;
        public int AlarmSignalDuration_ms = 500;
        public int HoldBeforeStop_lines;
        public long DefectsAfterGlowTime = 2000;
        public double DefectBlinkingOnTime = 500;
        public double DefectBlinkingOffTime = 500;
        public int FlashDurationIndex;
        public int NumberOfParallelFeedsInAlgorithms = 1;
        public double LRDefectWindowReferenceImageOpacityInPercent = 50;
        /// <summary>
        /// One colour (ARGB) for every defect pixel of the defect window; none keeps their colours.
        /// </summary>
        public uint? LRDefectWindowDefectImageMonoColor;
        /// <summary>
        /// The code that opens the settings window; empty opens it without one.
        /// </summary>
        public string SettingsDlgCode;

        /// <summary>
        /// Scale from reference image pixels to the main window's reference view, set by the view.
        /// </summary>
        [XmlIgnore]
        public float UserControlWindowScaleWidth = 1;
        [XmlIgnore]
        public float UserControlWindowScaleHeight = 1;

        /// <summary>The mirror state the camera IDs are ordered for (see RefreshCameraSequence).</summary>
        public bool CameraSequenceMirrored;

        private int numberOfLanes = 1;
        private LANEstruc[] lanes = DefaultLanes();
        private int leftLaneBoundary;
        private int rightLaneBoundary = LaneCoordinateRange - 1;
        private int imagesPerLane = 1;
        private bool useLabelCountInsteadOfRepeatCount;
        private bool showGoodCounterInsteadOfDefectiveCounter;
        private bool showLengthInsteadOfRepeatCount;
        private bool countLabelsAsBadWhenInspectionIsOff;

        /// <summary>
        /// The zones drawn on the reference image: regions not inspected, zones inspected with
        /// the secondary and with the matrix settings.
        /// </summary>
        public List<nqShape> ExclusionRegions = new List<nqShape>();
        public List<nqShape> SecondaryInspectionZones = new List<nqShape>();
        public List<nqShape> MatrixInspectionZones = new List<nqShape>();

        /// <summary>
        /// The measurement zones of the distance monitoring.
        /// </summary>
        public nqMeasurementSettings mMeasurementSettings = new nqMeasurementSettings();

        public event Action NumberOfLanesChanged;
        /// <summary>
        /// What the counters count or show changed.
        /// </summary>
        public event Action CountModeChanged;
        /// <summary>
        /// The reference image view must be drawn again (its orientation changed).
        /// </summary>
        public event Action NeedReferenceImageViewRefresh;
        public event Action LanePositionsChanged;
        /// <summary>
        /// Two stripe cameras exchanged their IDs; the arguments are the indices (ID - 1) of every
        /// per-camera table.
        /// </summary>
        public event Action<int, int> CameraIDsSwappedEvent;

        /// <summary>
        /// Setting more lanes than Lanes can describe makes it longer; it never gets shorter than
        /// MaxNumberOfLanes + 1.
        /// </summary>
        public int NumberOfLanes
        {
            get { return numberOfLanes; }
            set
            {
                if (value == numberOfLanes)
                    return;
                numberOfLanes = value;
                if (lanes.Length < value + 1)
                    Array.Resize(ref lanes, value + 1);
                NumberOfLanesChanged?.Invoke();
            }
        }

        /// <summary>
        /// The lanes in lane coordinates; entry NumberOfLanes holds only the end of the last lane.
        /// </summary>
        public LANEstruc[] Lanes
        {
            get { return lanes; }
            set { lanes = value; }
        }

        public int LeftLaneBoundary
        {
            get { return leftLaneBoundary; }
            set { leftLaneBoundary = value; }
        }

        public int RightLaneBoundary
        {
            get { return rightLaneBoundary; }
            set { rightLaneBoundary = value; }
        }

        public int ImagesPerLane
        {
            get { return imagesPerLane; }
            set { imagesPerLane = value; }
        }

        public bool UseLabelCountInsteadOfRepeatCount
        {
            get { return useLabelCountInsteadOfRepeatCount; }
            set { Set(ref useLabelCountInsteadOfRepeatCount, value, CountModeChanged); }
        }

        public bool ShowGoodCounterInsteadOfDefectiveCounter
        {
            get { return showGoodCounterInsteadOfDefectiveCounter; }
            set { Set(ref showGoodCounterInsteadOfDefectiveCounter, value, CountModeChanged); }
        }

        public bool ShowLengthInsteadOfRepeatCount
        {
            get { return showLengthInsteadOfRepeatCount; }
            set { Set(ref showLengthInsteadOfRepeatCount, value, CountModeChanged); }
        }

        public bool CountLabelsAsBadWhenInspectionIsOff
        {
            get { return countLabelsAsBadWhenInspectionIsOff; }
            set { Set(ref countLabelsAsBadWhenInspectionIsOff, value, CountModeChanged); }
        }

        /// <summary>
        /// The stripe camera view; the values are kept in WebViewingSetting, which the settings
        /// window edits.
        /// </summary>
        [XmlIgnore]
        public bool MirrorLeftRight
        {
            get { return WebViewingSetting.MirrorLeftRight; }
            set { SetView(ref WebViewingSetting.MirrorLeftRight, value); }
        }

        [XmlIgnore]
        public bool MirrorUpDown
        {
            get { return WebViewingSetting.MirrorUpDown; }
            set { SetView(ref WebViewingSetting.MirrorUpDown, value); }
        }

        [XmlIgnore]
        public bool RotateLiveImage
        {
            get { return WebViewingSetting.RotateLiveImage; }
            set { SetView(ref WebViewingSetting.RotateLiveImage, value); }
        }

        [XmlIgnore]
        public bool InvertEncoderDirection
        {
            get { return WebViewingSetting.InvertEncoderDirection; }
            set { WebViewingSetting.InvertEncoderDirection = value; }
        }

        #region computed geometry

        /// <summary>
        /// A length in millimetres as stripe camera lines (and back), corrected by the static
        /// stripe correction factor.
        /// </summary>
        public double MillimetersToLines(double aLength_mm)
        {
            return aLength_mm * StripeCamera_StaticStripeCorrectionFactor / CameraResolution_mm;
        }

        public double LinesToMillimeters(double aLines)
        {
            return aLines * CameraResolution_mm / StripeCamera_StaticStripeCorrectionFactor;
        }

        /// <summary>
        /// All stripe cameras side by side.
        /// </summary>
        public int StripeWidthTotal
        {
            get { return StripeWidthPerCamera * NumberOfStripeCamerasExpected; }
        }

        /// <summary>
        /// The width of the reference image: the stripes without the part left of
        /// LeftOffsetInReferenceImage.
        /// </summary>
        public int StripeWidthTotalNumberOfUsedPixels
        {
            get { return StripeWidthTotal - LeftOffsetInReferenceImage; }
        }

        public int CameraRepeatHeightCorrected_lines
        {
            get { return (int)Math.Round(MillimetersToLines(PhysicalRepeatHeight_mm)); }
        }

        /// <summary>
        /// Stripes per repeat.
        /// </summary>
        public double CameraRepeatHeightCorrectedVsCameraStripeHeightRatio
        {
            get { return CameraRepeatHeightCorrected_lines / (double)CameraStripeHeight_lines; }
        }

        /// <summary>
        /// The height of one of the ImagesPerLane images of a repeat.
        /// </summary>
        public int ImageHeight_lines
        {
            get { return CameraRepeatHeightCorrected_lines / Math.Max(1, ImagesPerLane); }
        }

        public double StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe
        {
            get { return StripeCamera_EncoderStripeHeightWithOffset_pulses * mSystemSettings.TraversingCamera_EncoderResolution_mm; }
        }

        public long CurrentCameraToDefect_lines
        {
            get { return (long)Math.Round(MillimetersToLines(CameraToDefect_mm)); }
        }

        public long CurrentCameraToTarget_lines
        {
            get { return (long)Math.Round(MillimetersToLines(CameraToTarget_mm)); }
        }

        /// <summary>
        /// The distances in repeats.
        /// </summary>
        public double CurrentCameraToDefectRepeatIndex
        {
            get { return CurrentCameraToDefect_lines / (double)CameraRepeatHeightCorrected_lines; }
        }

        public double CurrentCameraToTargetRepeatIndex
        {
            get { return CurrentCameraToTarget_lines / (double)CameraRepeatHeightCorrected_lines; }
        }

        /// <summary>
        /// The registration sample zone and its border in the main window's reference view.
        /// </summary>
        public float RegistrationSampleZoneWidthUIScaled
        {
            get { return RegistrationSampleZoneWidth * UserControlWindowScaleWidth; }
        }

        public float RegistrationSampleZoneHeightUIScaled
        {
            get { return RegistrationSampleZoneHeight * UserControlWindowScaleHeight; }
        }

        public float RegistrationSampleZoneBorderWidthUIScaled
        {
            get { return RegistrationSampleZoneBorderWidth * UserControlWindowScaleWidth; }
        }

        public float RegistrationSampleZoneBorderHeightUIScaled
        {
            get { return RegistrationSampleZoneBorderHeight * UserControlWindowScaleHeight; }
        }

        public float RegistrationSampleZoneOnScreenWidthUIScaled
        {
            get { return (RegistrationSampleZoneWidth + 2 * RegistrationSampleZoneBorderWidth) * UserControlWindowScaleWidth; }
        }

        public float RegistrationSampleZoneOnScreenHeightUIScaled
        {
            get { return (RegistrationSampleZoneHeight + 2 * RegistrationSampleZoneBorderHeight) * UserControlWindowScaleHeight; }
        }

        public float RegistrationZoneLeftInScreenPixel
        {
            get { return (RegistrationSampleZoneX - RegistrationSampleZoneBorderWidth) * UserControlWindowScaleWidth; }
        }

        public float RegistrationZoneTopInScreenPixel
        {
            get { return (RegistrationSampleZoneY - RegistrationSampleZoneBorderHeight) * UserControlWindowScaleHeight; }
        }

        #endregion

        #region traversing camera geometry

        /// <summary>
        /// The selected cylinder of the system's cylinders; none when no cylinder is selected or
        /// the name is no longer among them.
        /// </summary>
        public nqCylinderSetting CurrentCylinderSetting
        {
            get { return mSystemSettings.CylinderSettings.ElementFromName(TraversingCameraSelectedCylinderName); }
        }

        /// <summary>
        /// The traversing camera takes an image once a cylinder turn, or once a repeat without a
        /// cylinder.
        /// </summary>
        public double TraversingCamera_DistanceBetweenImages_mm
        {
            get
            {
                nqCylinderSetting cylinder = CurrentCylinderSetting;
                return cylinder != null ? cylinder.RealLength_mm : PhysicalRepeatHeight_mm + LengthOffset_mm;
            }
        }

        public int TraversingCamera_DistanceBetweenImages_EncoderImpulses
        {
            get { return (int)Math.Round(TraversingCamera_DistanceBetweenImages_mm / mSystemSettings.TraversingCamera_EncoderResolution_mm); }
        }

        /// <summary>
        /// The controller counts the distance in 16 bits, to which it adds 2 pulses; in half
        /// resolution each of its pulses is two encoder pulses.
        /// </summary>
        public long TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses
        {
            get { return (ushort.MaxValue + 2L) << (TraversingCamera_IsHardwareFullResolutionMode ? 0 : 1); }
        }

        /// <summary>
        /// The longest distance between images of the configured cylinders and the repeat, for
        /// the size of the main memory.
        /// </summary>
        public int TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines
        {
            get
            {
                double longest_mm = PhysicalRepeatHeight_mm + LengthOffset_mm;
                foreach (nqCylinderSetting cylinder in mSystemSettings.CylinderSettings)
                    longest_mm = Math.Max(longest_mm, cylinder.RealLength_mm);
                return (int)Math.Ceiling(MillimetersToLines(longest_mm));
            }
        }

        public double TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble
        {
            get { return MillimetersToLines(TraversingCamera_DistanceBetweenImages_mm); }
        }

        public int TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded
        {
            get { return (int)Math.Round(TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble); }
        }

        /// <summary>
        /// Whole repeats on the selected cylinder; 1 without a cylinder.
        /// </summary>
        public int TraversingCamera_NumberOfLabelsOnCylinder
        {
            get
            {
                nqCylinderSetting cylinder = CurrentCylinderSetting;
                return cylinder == null ? 1 : Math.Max(1, (int)Math.Round(cylinder.RealLength_mm / PhysicalRepeatHeight_mm));
            }
        }

        /// <summary>
        /// The repeat height the cylinder's length gives.
        /// </summary>
        public double TraversingCamera_CorrectedLabelRepeatHeight_linesDouble
        {
            get { return TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble / TraversingCamera_NumberOfLabelsOnCylinder; }
        }

        public int TraversingCamera_CorrectedLabelRepeatHeight_linesInt
        {
            get { return (int)Math.Round(TraversingCamera_CorrectedLabelRepeatHeight_linesDouble); }
        }

        #endregion

        /// <summary>
        /// The stripe cameras and, when one is expected, the traversing camera.
        /// </summary>
        public int GetFullNumberOfCamerasExpected()
        {
            return NumberOfStripeCamerasExpected + (mSystemSettings.TraversingCameraExpected ? 1 : 0);
        }

        /// <summary>
        /// A copy that later changes of Lanes do not reach.
        /// </summary>
        public LANEstruc[] GetDeepLanesCopy()
        {
            return (LANEstruc[])lanes.Clone();
        }

        /// <summary>
        /// New zones of the three kinds; none (null) leaves that kind without zones.
        /// </summary>
        public void SetZones(List<nqShape> aExclusionRegions, List<nqShape> aSecondaryInspectionZones, List<nqShape> aMatrixInspectionZones)
        {
            ExclusionRegions = aExclusionRegions ?? new List<nqShape>();
            SecondaryInspectionZones = aSecondaryInspectionZones ?? new List<nqShape>();
            MatrixInspectionZones = aMatrixInspectionZones ?? new List<nqShape>();
        }

        public void RaiseLanePositionsChangedEvent()
        {
            LanePositionsChanged?.Invoke();
        }

        /// <summary>
        /// The cameras have reported their image size: the histogram band and the registration
        /// sample zone are kept inside the reference image.
        /// </summary>
        public void InitAfterCameraInitialization()
        {
            int width = StripeWidthTotalNumberOfUsedPixels;
            if (HistogramW <= 0 || HistogramX < 0 || HistogramX + HistogramW > width)
            {
                HistogramX = 0;
                HistogramW = width;
            }
            RegistrationSampleZoneX = Math.Max(0, Math.Min(RegistrationSampleZoneX, width - RegistrationSampleZoneWidth));
            RegistrationSampleZoneY = Math.Max(0, Math.Min(RegistrationSampleZoneY, CameraRepeatHeightCorrected_lines - RegistrationSampleZoneHeight));
        }

        /// <summary>
        /// Mirroring left and right reverses the order of the stripe cameras across the web: the
        /// IDs of the cameras (their serial numbers) are swapped end for end, and each swap is
        /// announced so the per-camera tables follow. Nothing happens while the IDs already
        /// follow the mirror state.
        /// </summary>
        public void RefreshCameraSequence()
        {
            if (CameraSequenceMirrored == MirrorLeftRight)
                return;
            CameraSequenceMirrored = MirrorLeftRight;
            for (int first = 0, last = NumberOfStripeCamerasExpected - 1; first < last; first++, last--)
            {
                string serial = CameraSerialNumberOfCameraIDMinus1[first];
                CameraSerialNumberOfCameraIDMinus1[first] = CameraSerialNumberOfCameraIDMinus1[last];
                CameraSerialNumberOfCameraIDMinus1[last] = serial;
                CameraIDsSwappedEvent?.Invoke(first, last);
            }
        }

        /// <summary>
        /// The user settings alone (a job's), without the system's.
        /// </summary>
        public tsSettings CopyWithoutSystemSettings()
        {
            tsSettings copy = (tsSettings)MemberwiseClone();
            copy.mSystemSettings = null;
            return copy;
        }

        private static LANEstruc[] DefaultLanes()
        {
            var defaultLanes = new LANEstruc[MaxNumberOfLanes + 1];
            for (int i = 0; i < defaultLanes.Length; i++)
                defaultLanes[i].left_pos = i == 0 ? 0 : LaneCoordinateRange - 1;
            defaultLanes[0].width = LaneCoordinateRange - 1;
            defaultLanes[0].enabled = true;
            return defaultLanes;
        }

        private static void Set<T>(ref T field, T value, Action changed)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            changed?.Invoke();
        }

        private void SetView(ref bool field, bool value)
        {
            Set(ref field, value, NeedReferenceImageViewRefresh);
        }
    }

    public class tsScanModeInspectionSetting
    {
        /// <summary>
        /// Encoder pulses from the trigger to the start of a stripe.
        /// </summary>
        public int StripeCamera_EncoderStripeOffset_pulses;
        /// <summary>
        /// Offset of all stripe AOIs on their sensors, beside each camera's own.
        /// </summary>
        public int GlobalStripeOffset;
        public bool BackingBarIsAngled;
        /// <summary>
        /// The web length one stripe covers.
        /// </summary>
        public double PhysicalStripeHeight_mm = 6.4;
    }
}
