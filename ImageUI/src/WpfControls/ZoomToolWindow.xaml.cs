/*
 * Hosts the zoom tool control in a window sized from the settings, and forwards the image, zone
 * updates and the position callback to that control. The window hides itself when keyboard focus
 * moves to anything outside its visual tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// Interaction logic for ZoomToolWindow.xaml
    /// </summary>
    public partial class ZoomToolWindow : System.Windows.Window
    {
        private IRegistrationZoneZoomToolConfiguration settings;

        public ZoomToolWindow()
        {
            InitializeComponent();
        }

        public Action<System.Drawing.Point> RegistrationZonePositionChangedAction
        {
            get
            {
                return zoomToolControl.RegistrationZonePositionChangedAction;
            }
            set
            {
                zoomToolControl.RegistrationZonePositionChangedAction = value;
            }
        }

        public void Initialize(IRegistrationZoneZoomToolConfiguration settings)
        {
            this.settings = settings;
            // The settings must reach the control before any zone is shown, since it needs them
            // for the border margin.
            zoomToolControl.Initialize(settings);
            this.Width = settings.WindowSize;
            this.Height = settings.WindowSize;
        }

        public System.Windows.Media.ImageSource Source
        {
            get
            {
                return zoomToolControl.displayImage.Source;
            }

            set 
            {
                zoomToolControl.SetSource(value);
            }
        }

        public void UpdateRegistrationZone(Rect registrationZone)
        {
            zoomToolControl.ShowRegistrationZone(registrationZone);
        }

        private void Window_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus moving to one of the window's own descendants keeps it open. Any other new
            // focus, including none at all, hides it.
            var children = this.FindVisualChildren<UIElement>();
            foreach (var i in children)
            {
                if (i == e.NewFocus)
                    return;
            }
            this.Hide();
        }
    }
}
