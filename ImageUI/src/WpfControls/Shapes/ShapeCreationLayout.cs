/*
 * Supplies fixed drawing values for a shape while it is being created: a transparent fill, a thin
 * whitesmoke stroke of 0.8 and full opacity. Every member is virtual, so a subclass can override
 * single values.
 */
namespace ImageUI.WpfControls.Shapes
{
    public class ShapeCreationLayout : IShapeLayout
    {
        public virtual System.Windows.Media.Brush Fill
        {
            get
            {
                return System.Windows.Media.Brushes.Transparent;
            }
        }

        public virtual System.Windows.Media.Brush Stroke
        {
            get
            {
                return System.Windows.Media.Brushes.WhiteSmoke;
            }
        }

        public virtual double StrokeThickness
        {
            get
            {
                return 0.8;
            }
        }

        public virtual double Opacity
        {
            get
            {
                return 1.0;
            }
        }
    }
}
