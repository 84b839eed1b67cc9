/*
 * Shows a registration zone as a draggable rectangle over an image and zooms the view to a zone
 * widened by a border margin from the settings. ShowRegistrationZone keeps the zone until
 * UserControl_Loaded if the control is not loaded yet. Dragging moves the zone on the canvas. On
 * release, the view zooms to the zone's new place and RegistrationZonePositionChangedAction
 * receives the zone's top-left as a GDI point. Initialize must come before a zone is shown,
 * because the settings supply the margin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace ImageUI.WpfControls
{
    public class ZoomToolControlImpl : ImageControl
    {
        /// <summary>
        /// Reads the position from the canvas attached properties and the size from Width and
        /// Height, so it reflects values just set, before layout.
        /// </summary>
        protected Rect RegistrationZoneInImageCoordinates
        {
            get
            {
                return new Rect(Canvas.GetLeft(regZoneOnScreen), Canvas.GetTop(regZoneOnScreen), regZoneOnScreen.Width, regZoneOnScreen.Height);
            }
        }

        public Action<System.Drawing.Point> RegistrationZonePositionChangedAction;

        protected Point regZoneStartPosition;
        protected Rectangle regZoneOnScreen;

        protected IRegistrationZoneZoomToolConfiguration settings;


        public void Initialize(IRegistrationZoneZoomToolConfiguration settings)
        {
            this.settings = settings;
        }


        public void SetSource(ImageSource source)
        {
            image.Source = source;
            this.InvalidateArrange();
        }

        /// <summary>
        /// Holds a zone passed before the control was loaded; UserControl_Loaded shows it and then
        /// clears it.
        /// </summary>
        protected System.Nullable<Rect> initialRegistrationZone;
        public void ShowRegistrationZone(Rect registrationZone)
        {
            if (!IsLoaded)
            {
                initialRegistrationZone = registrationZone;
                return;
            }
            ShowRegistrationZoneInternal(registrationZone);
        }

        protected void ShowRegistrationZoneInternal(Rect registrationZone)
        {
             int border = settings.ZoneToBorderDistanceInImagePixel;

            Canvas.SetLeft(regZoneOnScreen, registrationZone.Left);
            Canvas.SetTop(regZoneOnScreen, registrationZone.Top);
            regZoneOnScreen.Width = registrationZone.Width;
            regZoneOnScreen.Height = registrationZone.Height;

            var gridToCanvasScaling = this.GridToCanvasScaling;

            // The zoom target comes from the zone in the settings, widened by the border margin,
            // not from the rectangle just placed.
            var zoomPart = this.CalculateZoomPart(settings.RegistrationZoneInImagePixel);
            ZoomToRectangle(zoomPart);
            Redraw();
        }

        /// <summary>
        /// Empty overrides: the base handlers for the image are not called, so only the zone
        /// rectangle reacts to the mouse.
        /// </summary>
        protected override void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
           
        }


        protected override void image_MouseMove(object sender, MouseEventArgs e)
        {

        }

        protected override void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
          
        }
       
        protected override void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (initialRegistrationZone == null)
                return;
            ShowRegistrationZoneInternal((Rect)initialRegistrationZone);
            initialRegistrationZone = null;
        }

        protected  void regZone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            regZoneOnScreen.CaptureMouse();
            regZoneStartPosition = e.GetPosition(regZoneOnScreen);
        }

        protected  void regZone_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
                return;

            if (regZoneOnScreen.IsMouseCaptured)
            {
                this.SetNewPositionFromMouse(e);
            }
        }

        protected  void regZone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            regZoneOnScreen.ReleaseMouseCapture();
            var visibleRec = SetNewPositionFromMouse(e);
            // Zooms to the zone's new place, using its laid-out size widened by the border margin.
            var zoomPart = this.CalculateZoomPart(new Rect(visibleRec, new Size(regZoneOnScreen.ActualWidth, regZoneOnScreen.ActualHeight)));
            ZoomToRectangle(zoomPart);

            RegistrationZonePositionChangedAction?.Invoke(visibleRec.ToGdiPoint());
        }

        protected Rect CalculateZoomPart(Rect rect)
        {
            // Example: a margin of 10 and a rect at (50,50) of size 100 by 100 give a rect at
            // (40,40) of size 120 by 120.
            var offset = new Vector(settings.ZoneToBorderDistanceInImagePixel, settings.ZoneToBorderDistanceInImagePixel);
            var zoomPart = new Rect(rect.TopLeft - offset, rect.BottomRight + offset);

            return zoomPart;
        }

        protected  Point SetNewPositionFromMouse(MouseEventArgs e)
        {
            // calc new position
            var mousePos = e.GetPosition(regZoneOnScreen);
            // The pointer's drift from the grab point, in the zone's coordinates, is the requested
            // move. The helper returns the offset to apply, given the canvas size.
            var mapPosition = mousePos - regZoneStartPosition;
            var rec = RegistrationZoneInImageCoordinates;
            var offset = GraphicCalculationsWpf.KeepRectInsideBoundaries(rec, new System.Windows.Size(canvas.ActualWidth, canvas.ActualHeight), mapPosition);
            var postPoint = rec.Location + offset;

            Canvas.SetLeft(regZoneOnScreen, postPoint.X);
            Canvas.SetTop(regZoneOnScreen, postPoint.Y);

            return postPoint;
        }
    }
}
