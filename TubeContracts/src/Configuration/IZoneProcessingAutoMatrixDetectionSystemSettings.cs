/*
 * Read-only settings for automatic matrix detection in zone processing. They include an enable
 * flag, a gray-value threshold with minimum and maximum bounds, and label extraction and label top
 * correction parameters. Lane detection has its own flag, and pixel sizes are set for expansion,
 * hole filling and contour neighbourhood distance.
 */
namespace TubeContracts.Configuration
{
    public interface IZoneProcessingAutoMatrixDetectionSystemSettings
    {
        bool LabelExtractionBlobExclusionCriterionWidthOrHeight { get; }
        int LabelExtractionBlobMinimumSize { get; }
        bool Enabled { get; }
        double ContinuousLineQualityPercentage { get; }
        /// <summary>
        /// Gray values are bytes, so this threshold and its bounds all lie between 0 and 255.
        /// </summary>
        byte ThresholdAsGrayValue { get; }
        int MinimumLabelWidthInPixel { get; }
        int LabelTopShiftInPixel { get; }
        int LabelTopCorrectionMinimumVerticalShiftInPixel { get; }
        bool LabelTopCorrectionEnabled { get; }
        bool LaneDetectionEnabled { get; }
        int ExpansionSizeInPixel { get; }
        int FillingHoleSizeInPixel { get; }
        int ContourNeighbourhoodDetectionMaximumDistanceInPixel { get; }
        byte MinimumMatrixDetectionThresholdInGrayValues { get; }
        byte MaximumMatrixDetectionThresholdInGrayValues { get; }
    }
}
