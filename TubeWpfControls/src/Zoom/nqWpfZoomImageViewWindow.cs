/*
 * Shows a zoomable image viewer in a WPF window. It exposes Bitmap and BitmapOverlay as dependency
 * properties and passes clearing and waste info through to the embedded ViewrControl.
 * SetWindowLocation stretches the window over a screen's working area.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace TubeWpfControls.Zoom {
    #region Base class

    /// <summary>
    /// WPF 용 이미지 zoom in/out 창.
    /// </summary>
    public partial class nqWpfZoomImageViewWindow : Window {
        public delegate void WindowStateChangedEvent();

        /// <summary>
        /// Registered without metadata, so there is no default value and no change callback.
        /// </summary>
        public static readonly DependencyProperty BitmapProperty = DependencyProperty.Register("Bitmap", typeof(BitmapSource), typeof(nqWpfZoomImageViewWindow));
        public static readonly DependencyProperty BitmapOverlayProperty = DependencyProperty.Register("BitmapOverlay", typeof(BitmapSource), typeof(nqWpfZoomImageViewWindow));

        public nqWpfZoomImageViewWindow() {
            InitializeComponent();
        }
        /// <summary>
        /// With two or more screens, the second entry of AllScreens wins over the primary screen.
        /// With only one, the primary screen's working area is used.
        /// </summary>
        public void SetWindowLocation() {
            var workingAreaBasePrimaryScreen = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;

            var activeScreensCount = System.Windows.Forms.Screen.AllScreens.Length;

            if (activeScreensCount > 1) {
                workingAreaBasePrimaryScreen = System.Windows.Forms.Screen.AllScreens[1].WorkingArea;
            }


            Top = workingAreaBasePrimaryScreen.Top;
            Left = workingAreaBasePrimaryScreen.Left;
            Width = workingAreaBasePrimaryScreen.Width;
            Height = workingAreaBasePrimaryScreen.Height;       
        }


        public void ClearView() {
            ViewrControl.ClearView();
        }
        #region properties

        public nqWpfZoomPartViewer Viewer {
            get { return this.ViewrControl; }
        }
        public System.Windows.Media.Imaging.BitmapSource Bitmap {
            get { return (BitmapSource)GetValue(BitmapProperty); }
            set {
                // The viewer is re-positioned only through this CLR setter. Values set by a
                // binding or by calling SetValue directly skip AdjustImagePosition.
                SetValue(BitmapProperty, value);
                Viewer.AdjustImagePosition(false);
            }
        }
        public System.Windows.Media.Imaging.BitmapSource BitmapOverlay {
            get { return (BitmapSource)GetValue(BitmapOverlayProperty); }
            set { SetValue(BitmapOverlayProperty, value); }
        }
        /// <summary>
        /// The window stores no copy of this value; it reads and writes the viewer's property
        /// directly.
        /// </summary>
        public TubeSystem.Objects.Orders.WasteInfo WasteInfo
        {
            get { return ViewrControl.WasteInfo; }
            set { ViewrControl.WasteInfo = value; }
        }
        #endregion


    }
    #endregion
}
