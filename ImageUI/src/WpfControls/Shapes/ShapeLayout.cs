/*
 * Defines the look of finished shapes. All of them share a blue stroke of thickness 2 and a
 * default opacity of 0.5, while each subclass picks its fill color from the editor settings for
 * matrix, mask or secondary zones. Stroke and StrokeThickness are not virtual, so subclasses can
 * change only the fill and the opacity.
 */
namespace ImageUI.WpfControls.Shapes
{
    public abstract class ShapeLayout : IShapeLayout
    {
        public abstract System.Windows.Media.Brush Fill
        {
            get;
        }

        public System.Windows.Media.Brush Stroke
        {
            get
            {
                return System.Windows.Media.Brushes.Blue;
            }
        }

        public double StrokeThickness
        {
            get
            {
                return 2.0;
            }
        }

        public virtual double Opacity
        {
            get
            {
                return 0.5;
            }
        }
    }

    public class ShapeMatrixLayout : ShapeLayout
    {
        /// <summary>
        /// The color is read once, when the class is first used, and is stored as a value, so later
        /// changes to the settings color do not reach this brush.
        /// </summary>
        protected static System.Windows.Media.Color FillColor = ZoneEditorControl.Settings.MatrixColor.ToWpfColor();
        /// <summary>
        /// One brush is shared by every instance of this layout.
        /// </summary>
        protected static System.Windows.Media.Brush FillBrush = new System.Windows.Media.SolidColorBrush(FillColor);

        public override System.Windows.Media.Brush Fill
        {
            get
            {
                return FillBrush;
            }
        }
    }

    public class ShapeMaskLayout : ShapeLayout
    {
        /// <summary>
        /// Same pattern as the matrix layout, using the mask color from the settings.
        /// </summary>
        protected static System.Windows.Media.Color FillColor = ZoneEditorControl.Settings.MaskColor.ToWpfColor();
        protected static System.Windows.Media.Brush FillBrush = new System.Windows.Media.SolidColorBrush(FillColor);

        public override System.Windows.Media.Brush Fill
        {
            get
            {
                return FillBrush;
            }
        }
    }

    public class ShapeSecondaryLayout : ShapeLayout
    {
        protected static System.Windows.Media.Color FillColor = ZoneEditorControl.Settings.SecondaryZoneColor.ToWpfColor();
        protected static System.Windows.Media.Brush FillBrush = new System.Windows.Media.SolidColorBrush(FillColor);

        public override System.Windows.Media.Brush Fill
        {
            get
            {
                return FillBrush;
            }
        }
    }
}
