/*
 * Lets a WinForms window show and drive the traversing camera view. The host creates one
 * TraversingCameraControl, makes it its WPF child, and forwards every property and method to it.
 * Settings, images and callbacks set here therefore land directly on that view's fields, and
 * events from the view reach the host's owner through the same callbacks.
 */
using System;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TubeContracts.Configuration;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// Hosts the traversing camera view (TraversingCameraControl) in a WinForms window and hands
    /// its settings, images, callbacks and commands through.
    /// </summary>
    public class TraversingCameraControlElementHost : ElementHost
    {
        /// <summary>
        /// This is the only view for the host's lifetime, so values set before the host is shown
        /// are already on the view when it loads.
        /// </summary>
        private readonly TraversingCameraControl view = new TraversingCameraControl();

        public TraversingCameraControlElementHost()
        {
            // The view loads only once it is the child. Without that, UserControl_Loaded never
            // runs and the shift triangles are never added.
            Child = view;
        }

        public ITraversingCameraConfiguration Settings
        {
            get { return view.Settings; }
            // Non-null settings size the cylinder image, colour and place the registration area,
            // apply the rotation and redraw; null is only stored.
            set { view.Settings = value; }
        }

        public ImageSource DetailImage
        {
            get { return view.DetailImage; }
            set { view.DetailImage = value; }
        }

        public BitmapSource CylinderImage
        {
            get { return view.CylinderImage; }
            set { view.CylinderImage = value; }
        }

        public ZoomPanel DetailZoomAreaPanel
        {
            get { return view.DetailZoomAreaPanel; }
            // A new panel loses nothing: the previous panel's rectangle callback is unhooked and
            // the new one's is set to write the zoom settings.
            set { view.DetailZoomAreaPanel = value; }
        }

        public bool ProcessingAreaVisible
        {
            get { return view.ProcessingAreaVisible; }
            set { view.ProcessingAreaVisible = value; }
        }

        public Action<DetailViewLocationChangedArguments> OnDetailViewPositionChangedAction
        {
            get { return view.OnDetailViewPositionChangedAction; }
            // The view invokes its callbacks with a null check, so null here just silences that
            // notification.
            set { view.OnDetailViewPositionChangedAction = value; }
        }

        public Action OnAoiZoomSettingsChanged
        {
            get { return view.OnAoiZoomSettingsChanged; }
            set { view.OnAoiZoomSettingsChanged = value; }
        }

        public Action OnDetailHit
        {
            get { return view.OnDetailHit; }
            set { view.OnDetailHit = value; }
        }

        /// <summary>
        /// Called with true when the view asks for the full window, with false when back.
        /// </summary>
        public Action<bool> ControlResizeAction
        {
            get { return view.ControlResizeAction; }
            set { view.ControlResizeAction = value; }
        }

        public Action<string> DebugOnUserInteractionInfoAction
        {
            get { return view.DebugOnUserInteractionInfoAction; }
            set { view.DebugOnUserInteractionInfoAction = value; }
        }

        /// <summary>
        /// Needs Settings, which provides the repeat height and the cylinder image size used for
        /// the zoom rectangle.
        /// </summary>
        public void Zoom() => view.Zoom();

        /// <summary>
        /// This calls RedrawView, not the base Redraw, so a changed cylinder image size from the
        /// settings is applied first.
        /// </summary>
        public void Redraw() => view.RedrawView();

        /// <summary>
        /// The current centre is passed as both the previous and the new position.
        /// </summary>
        public void ForceOnDetailViewLocationChanged() => view.ForceOnDetailViewLocationChanged();

        public void ChangeRegistrationArea(int left, int width) => view.ChangeRegistrationArea(left, width);

        public void SetDetailImagePosition(Rect position) => view.SetDetailImagePosition(position);

        public void SetZoomAreaOnDetailView(Rect zoomArea) => view.SetZoomAreaOnDetailView(zoomArea);

        public void HideZoomAreaOnDetailView() => view.HideZoomAreaOnDetailView();

        public void MoveZoomToDetailCenter() => view.MoveZoomToDetailCenter();

        /// <summary>
        /// Needs Settings: the toggle index advances modulo 4 there and is then applied to the
        /// detail view and the panel.
        /// </summary>
        public void ToggleRotation() => view.ToggleRotation();

        public System.Windows.Point GetDetailCenter() => view.GetDetailCenter();
    }
}
