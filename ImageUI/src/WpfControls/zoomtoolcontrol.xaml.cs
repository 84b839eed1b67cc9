/*
 * Binds the named elements from the XAML to the base-class fields, so the shared zoom, rotation
 * and zone-dragging logic acts on this control's image, canvas and transforms.
 */
using System.Windows;
using System.Windows.Controls;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// Interaction logic for ZoomToolControl.xaml
    /// </summary>
    public partial class ZoomToolControl : ZoomToolControlImpl
    {
        public ZoomToolControl() : base()
        {
            InitializeComponent();
            // These assignments must follow InitializeComponent, which creates the named elements.
            image = displayImage;
            grid = gridMain;
            canvas = canvasInner;
            viewbox = viewboxImage;
            translateTransformImage = imageTranslateTransform;
            translateTransformCanvas = canvasTranslateTransform;
            rotateTransformImage = imageRotateTransform;
            rotateTransformCanvas = canvasRotateTransform;
            scaleTransformImage = imageScaleTransform;
            scaleTransformCanvas = canvasScaleTransform;
            regZoneOnScreen = regZone;
        }
    }
}
