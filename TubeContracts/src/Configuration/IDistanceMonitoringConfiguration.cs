/*
 * Read-only configuration for distance monitoring. It holds limits and initial values for zones,
 * pixels per processing line and lines per measurement, and thresholds for finding edges. It also
 * sets the colour channel, filter and edge method used on gray-value profiles, and the colour and
 * alpha used to draw the processing area.
 */
using System.Drawing;
using TubeContracts.Enums;

namespace TubeContracts.Configuration
{
    public interface IDistanceMonitoringConfiguration
    {
        int MaximumNumberOfZonesAllowed { get; }
        int MaximumNumberOfPixelsPerProcessingLine { get; }
        int InitialNumberOfPixelsPerProcessingLine { get; }
        int MaximumNumberOfProcessingLinesPerMeasurement { get; }
        int InitialNumberOfProcessingLinesPerMeasurement { get; }
        int EdgeThreshold { get; }
        int MinimumGradientPerEdgePixel { get; }
        GrayValueProfileChannelIndex ColorChannel { get; }
        GrayValueProfileFilterType FilterType { get; }
        GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; }
        Color ProcessingAreaColor { get; }
        byte ProcessingAreaAlpha { get; }
    }
}
