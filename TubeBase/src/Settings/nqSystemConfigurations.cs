using System.Drawing;
using System.Windows;

using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace TubeBase
{
    /// <summary>
    /// The roll map window and the bookmarks on the live view.
    /// </summary>
    public class nqRollMapConfiguration
    {
        /// <summary>
        /// The values of the roll map's own LaneArrangement and RollDirection, which these are
        /// cast to and from.
        /// </summary>
        public enum RollmapSettingsLaneArrangement
        {
            UpDown,
            DownUp
        }

        public enum RollmapSettingsRollDirection
        {
            LeftRight,
            RightLeft
        }

        public RollmapSettingsLaneArrangement LaneArrangement;
        public RollmapSettingsRollDirection RollmapDirection;
        public int MinimumVisualDefectSize = 3;
        /// <summary>
        /// In percent.
        /// </summary>
        public double MinimumRegistrationQualityForLivePixelsShow = 50;
        public bool ShowBookmarksOnLiveViewScreen = true;
        public bool ShowBookmarksOnRollMapScrollbar = true;
        public bool HideWebDisplacementIndicator;
    }

    /// <summary>
    /// The measurement of distances between edges in the image.
    /// </summary>
    public class nqDistanceMonitoringConfiguration : IDistanceMonitoringConfiguration
    {
        public int MaximumNumberOfZonesAllowed { get; set; } = 10;
        public int MaximumNumberOfPixelsPerProcessingLine { get; set; } = 1000;
        public int InitialNumberOfPixelsPerProcessingLine { get; set; } = 200;
        public int MaximumNumberOfProcessingLinesPerMeasurement { get; set; } = 50;
        public int InitialNumberOfProcessingLinesPerMeasurement { get; set; } = 10;
        public int EdgeThreshold { get; set; } = 30;
        public int MinimumGradientPerEdgePixel { get; set; } = 5;
        public GrayValueProfileChannelIndex ColorChannel { get; set; }
        public GrayValueProfileFilterType FilterType { get; set; } = GrayValueProfileFilterType.Gauss;
        public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; set; }
        public int ProcessingAreaColorArgb = Color.LimeGreen.ToArgb();
        public byte ProcessingAreaAlpha { get; set; } = 128;
        /// <summary>
        /// Only measure: the defect inspection does not run.
        /// </summary>
        public bool DebugDisableInspection;

        public Color ProcessingAreaColor
        {
            get { return Color.FromArgb(ProcessingAreaColorArgb); }
        }
    }

    /// <summary>
    /// The zoom window over the registration zone: its size and the room it shows around the
    /// zone, which lies where the settings put the registration sample zone.
    /// </summary>
    public class nqRegistrationZoneZoomToolConfiguration : IRegistrationZoneZoomToolConfiguration
    {
        public int ZoneToBorderDistanceInImagePixel { get; set; } = 20;
        public int WindowSize { get; set; } = 300;

        public Rect RegistrationZoneInImagePixel
        {
            get
            {
                return new Rect(GD.Settings.RegistrationSampleZoneX, GD.Settings.RegistrationSampleZoneY,
                    tsSettings.RegistrationSampleZoneWidth, tsSettings.RegistrationSampleZoneHeight);
            }
        }
    }

    /// <summary>
    /// The defect queue window; repeat length and the distance to the target are the settings'.
    /// </summary>
    public class nqDefectQueueConfiguration : IDefectQueueSystemSettings
    {
        public string RepeatColor { get; set; } = "181,230,255";
        public string DefectColorWithinTargetDistance { get; set; } = "Red";
        public string DefectColorOutsideTargetDistance { get; set; } = "Orange";
        public string TargetPositionColor { get; set; } = "Green";
        public string BackgroundColor { get; set; } = "255,255,255";
        public string SelectedColor { get; set; } = "Green";
        public string DirectionArrowColor { get; set; } = "36,130,219";
        public int LastWindowPosLeft { get; set; }
        public int LastWindowPosTop { get; set; }
        public int IntervalInMs { get; set; } = 500;
        public double VisibleWebRange { get; set; } = 8600;
        public int OrientationIndex { get; set; }
        public int ControlLengthInWebDirection { get; set; } = 1000;
        public int ControlLengthInLateralDirection { get; set; } = 80;
        public int FineMovementThreshold { get; set; } = 2;
        public bool UsePlacementQueue { get; set; } = true;
        public int MaxRepeats { get; set; } = 2000;

        public double RepeatLength
        {
            get { return GD.Settings.PhysicalRepeatHeight_mm; }
        }

        public double CurrentCameraToTarget
        {
            get { return GD.Settings.CameraToTarget_mm; }
        }
    }

    /// <summary>
    /// The distances (in stripe camera lines) a press's QLink client works with.
    /// </summary>
    public class nqQLinkClientConfiguration
    {
        public long CameraToWaste_lines;
        public long WorkflowToTarget_lines;
        public long WorkflowToWaste_lines;
        public int RetroSpectRatio = 1;

        public long CurrentCameraToWasteDistance_lines
        {
            get { return CameraToWaste_lines; }
        }
    }

    /// <summary>
    /// When repeats are marked as waste automatically, and the samples taken of them.
    /// </summary>
    public class nqWasteConfiguration
    {
        public bool AutoWasteMode;
        public int ActivationCount = 3;
        public int SampleDistance = 100;
        public bool StoreSamples;
    }

    /// <summary>
    /// The snapshots of the web the recording thread stores.
    /// </summary>
    public class nqSnapshotRecordingConfiguration
    {
        public string SnapshotDestination = "";
        public string SnapshotImageFileFormat = "png";
        public double SnapshotMinimumDistance = 1000;
    }
}
