/*
 * Rectangle shape that hands a new WPF Rectangle to RectangleBasedShape, together with the image
 * control and the selection and movement callbacks. It adds no members of its own, so all its
 * sizing, moving and grip handling comes from its base classes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ImageUI.WpfControls.Shapes
{
    public class Rectangle : RectangleBasedShape
    {
        /// <summary>
        /// Arguments go to the base unchanged and in the same order.
        /// </summary>
        public Rectangle(ImageControl imageControl,
                         Action<ShapeBase> shapeSelectedAction,
                         Func<Point, bool> shapeStartMoveAction,
                         Func<Point, bool> ShapeMovingAction)
            : base(new System.Windows.Shapes.Rectangle(),
                   imageControl,
                   shapeSelectedAction,
                   shapeStartMoveAction,
                   ShapeMovingAction)
        {
        }

        public Rectangle(ImageControl imageControl,
                         Action<ShapeBase> shapeSelectedAction,
                         Func<Point, bool> shapeStartMoveAction,
                         Func<Point, bool> ShapeMovingAction,
                         Rect rectangle)
            : base(new System.Windows.Shapes.Rectangle(),
                   imageControl,
                   shapeSelectedAction,
                   shapeStartMoveAction,
                   ShapeMovingAction)
        {
        }
    }
}
