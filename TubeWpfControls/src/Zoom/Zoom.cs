/*
 * Callback signatures that report zoom view bounds. fromResize defaults to false when it is
 * omitted.
 */
using System.Windows;

namespace TubeWpfControls.Zoom
{
    public delegate void ZoomViewSizeChanged(bool fullWidthView, bool fullHeightView, Rect bounds, bool fromResize = false);
    public delegate void ZoomFullViewSet(Rect bounds);
}
