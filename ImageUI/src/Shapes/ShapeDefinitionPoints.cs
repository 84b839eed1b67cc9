/*
 * Grip rules for shapes defined by a point list, where each grip is an index into Points and can
 * be deleted.
 */
using System.Drawing;

namespace ImageUI.Shapes
{
  public class ShapeDefinitionPoints : IShapeDefinition
  {
    public void StopMovingGrip(Shape shape, bool keepSelectedGrip) {
      shape.MovingGripId = -1;
      if (!keepSelectedGrip)
        shape.SelectedGripId = -1;
    }

    public bool DeleteSelectedGrip(Shape shape) {
      if (shape.SelectedGripId == -1)
        return false;
      // Removes the vertex at the selected grip index and reports the deletion.
      shape.Points.RemoveAt(shape.SelectedGripId);
      shape.SelectedGripId = -1;
      return true;
    }

    public void MoveShape(Point shift, Shape shapeToMove, Shape originalShape, bool selectedChildrenOnly) {
      // Rebuilt from the original points each time, so the shift is the total offset: (10,10) with
      // shift (3,-2) becomes (13,8).
      shapeToMove.Points.Clear();
      foreach (Point p in originalShape.Points)
        shapeToMove.Points.Add(new Point(p.X + shift.X, p.Y + shift.Y));
    }
  }
}
