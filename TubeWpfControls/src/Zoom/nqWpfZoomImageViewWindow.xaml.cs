namespace TubeWpfControls.Zoom {
    public partial class nqWpfZoomImageViewWindow  {
    }
}
