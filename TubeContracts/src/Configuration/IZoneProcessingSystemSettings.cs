/*
 * Read-only drawing settings for zone editing: one colour for each ZoneType kind, overlay
 * transparency, a minimum shape size, and a pen size with its bounds.
 */
using System.Drawing;

namespace TubeContracts.Configuration
{
    public interface IZoneProcessingSystemSettings
    {
        Color MaskColor { get; }
        Color MatrixColor { get; }
        Color SecondaryZoneColor { get; }
        int MinimumRectangleBasedShapeSizeInPixel { get; }
        byte PixelMapOverlayTransparency { get; }
        int MinimumPenSize { get; }
        int MaximumPenSize { get; }
        int PenSize { get; }
    }
}
