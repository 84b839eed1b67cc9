using System.Drawing;

using TubeContracts.Configuration;

namespace TubeBase
{
    /// <summary>
    /// The zone editor and the zone processing: the colours of the zone kinds (kept as ARGB),
    /// pen and shape sizes, and the automatic matrix detection.
    /// </summary>
    public class nqSystemSettingZoneProcessing : IZoneProcessingSystemSettings
    {
        public int MaskColorArgb = Color.Red.ToArgb();
        public int MatrixColorArgb = Color.Blue.ToArgb();
        public int SecondaryZoneColorArgb = Color.Yellow.ToArgb();
        public int MinimumRectangleBasedShapeSizeInPixel { get; set; } = 4;
        public byte PixelMapOverlayTransparency { get; set; } = 128;
        public int MinimumPenSize { get; set; } = 1;
        public int MaximumPenSize { get; set; } = 50;
        public int PenSize { get; set; } = 10;
        /// <summary>
        /// Secondary and matrix zones are inspected besides the primary ones.
        /// </summary>
        public bool MultipleZoneProcessingEnabled;
        public bool ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect;
        public nqAutoMatrixDetectionSettings AutoMatrixDetectionSettings = new nqAutoMatrixDetectionSettings();

        public Color MaskColor
        {
            get { return Color.FromArgb(MaskColorArgb); }
        }

        public Color MatrixColor
        {
            get { return Color.FromArgb(MatrixColorArgb); }
        }

        public Color SecondaryZoneColor
        {
            get { return Color.FromArgb(SecondaryZoneColorArgb); }
        }

        /// <summary>
        /// The same colours for the WPF windows. Read only, so the settings file never touches
        /// WPF (these classes are read and written where WPF is missing too).
        /// </summary>
        public System.Windows.Media.Color MatrixColorWpf
        {
            get { return ToWpf(MatrixColor); }
        }

        public System.Windows.Media.Color SecondaryZoneColorWpf
        {
            get { return ToWpf(SecondaryZoneColor); }
        }

        private static System.Windows.Media.Color ToWpf(Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Finding the labels (matrix) and lanes of a new reference by themselves.
        /// </summary>
        public class nqAutoMatrixDetectionSettings : IZoneProcessingAutoMatrixDetectionSystemSettings
        {
            public bool Enabled { get; set; }
            public bool LaneDetectionEnabled { get; set; } = true;
            public bool LabelTopCorrectionEnabled { get; set; } = true;
            public bool LabelTopCorrectionOnEachUnchangedNewReferenceImage { get; set; }
            public bool DisableLabelTopCorrectionAfterLaneBoundaryChanged { get; set; }
            public bool LabelExtractionBlobExclusionCriterionWidthOrHeight { get; set; }
            public int LabelExtractionBlobMinimumSize { get; set; } = 100;
            public double ContinuousLineQualityPercentage { get; set; } = 80;
            public byte ThresholdAsGrayValue { get; set; } = 128;
            public int MinimumLabelWidthInPixel { get; set; } = 20;
            public int LabelTopShiftInPixel { get; set; }
            public int LabelTopCorrectionMinimumVerticalShiftInPixel { get; set; } = 2;
            public int ExpansionSizeInPixel { get; set; } = 2;
            public int FillingHoleSizeInPixel { get; set; } = 5;
            public int ContourNeighbourhoodDetectionMaximumDistanceInPixel { get; set; } = 10;
            public byte MinimumMatrixDetectionThresholdInGrayValues { get; set; } = 20;
            public byte MaximumMatrixDetectionThresholdInGrayValues { get; set; } = 235;
        }
    }
}

namespace TubeBase.SystemSettings
{
    /// <summary>
    /// The enhancement of the defect view (no settings of its own yet).
    /// </summary>
    public class nqSystemSettingsDefectViewEnhancement
    {
    }
}
