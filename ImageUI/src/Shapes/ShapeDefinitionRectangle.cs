/*
 * Grip rules for rectangle-based shapes. Grips cannot be deleted, and a move offsets the original
 * bounding box by the shift.
 */
using System.Drawing;

namespace ImageUI.Shapes
{
  public class ShapeDefinitionRectangle : IShapeDefinition
  {
    public void StopMovingGrip(Shape shape, bool keepSelectedGrip) {
      if (shape.MovingGripId != -1)
      {
        if (keepSelectedGrip)
          shape.SelectedGripId = shape.MovingGripId;
        else
          shape.SelectedGripId = -1;
      }
      shape.MovingGripId = -1;
    }

    public bool DeleteSelectedGrip(Shape shape) {
      shape.SelectedGripId = -1;
      return false;
    }

    public void MoveShape(Point shift, Shape shapeToMove, Shape originalShape, bool selectedChildrenOnly) {
      // The shift is applied to the original shape's box, so it is a total offset rather than an
      // incremental step.
      shapeToMove.MoveBoundingBox(shift, originalShape.BoundingBox);
    }
  }
}
