/*
 * Wraps a zoom window that shows a bitmap with the registration zone marked on it. The constructor
 * passes the settings to the window and wires up the callback that reports zone position changes.
 * Show makes the window visible, converts the bitmap, redraws the zone from the current settings
 * and requests a new layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ImageUI.WpfControls;
using TubeContracts.Configuration;
using TubeUtilities;

namespace TubeScan
{
    class RegistrationZoneZoomTool
    {
        #region Constructors (1) 

        /// <summary>
        /// The callback is handed straight to the window, which calls it whenever the zone position
        /// changes there.
        /// </summary>
        public RegistrationZoneZoomTool(IRegistrationZoneZoomToolConfiguration settings, Action<System.Drawing.Point> registrationZonePositionChangedAction)
        {
            this.settings = settings;
            registrationZoneZoomWindow.Initialize(settings);
            registrationZoneZoomWindow.RegistrationZonePositionChangedAction = registrationZonePositionChangedAction;
        } 

        #endregion Constructors 

        #region Public Methods (1) 

        public void Show(System.Drawing.Bitmap image)
        {
            registrationZoneZoomWindow.Visibility = System.Windows.Visibility.Visible;
            registrationZoneZoomWindow.Source = image.ToBitmapSource();
            // The zone is read from the settings again on every Show, so changes to the settings
            // show up on the next image.
            registrationZoneZoomWindow.UpdateRegistrationZone(settings.RegistrationZoneInImagePixel);
            registrationZoneZoomWindow.InvalidateArrange();
        } 

        #endregion Public Methods 

        #region Private Fields (4) 

        private IRegistrationZoneZoomToolConfiguration settings;
        private System.Drawing.Bitmap previousImage;
        private const int ZoomDistanceToRegistrationZoneInImagePixels = 50;
        /// <summary>
        /// Created by the field initializer, which runs before the constructor body, so the
        /// constructor can call Initialize on it.
        /// </summary>
        private ZoomToolWindow registrationZoneZoomWindow = new ZoomToolWindow(); 

        #endregion Private Fields 
    }
}
