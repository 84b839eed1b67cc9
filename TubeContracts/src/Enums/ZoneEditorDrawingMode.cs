/*
 * Tools for drawing or editing zones, from contour lines and magic wand to eraser, pen, shapes,
 * polygon and drag.
 */
namespace TubeContracts.Enums
{
    public enum ZoneEditorDrawingMode
    {
        ContourLines,
        MagicWand,
        Eraser,
        Pen,
        Rectangle,
        Ellipse,
        Polygon,
        Drag
    }
}
