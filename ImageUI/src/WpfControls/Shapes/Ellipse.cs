/*
 * Wraps a WPF ellipse element as a rectangle-based shape, passing the image control and the
 * selection and move callbacks straight to the base class.
 */
using System;

namespace ImageUI.WpfControls.Shapes
{
    public class Ellipse : RectangleBasedShape
    {
        public Ellipse(ImageControl imageControl, Action<ShapeBase> shapeSelectedAction, Func<System.Windows.Point, bool> shapeStartMoveAction, Func<System.Windows.Point, bool> ShapeMovingAction) :
            base(new System.Windows.Shapes.Ellipse(), imageControl, shapeSelectedAction, shapeStartMoveAction, ShapeMovingAction)
        { }
    }
}
