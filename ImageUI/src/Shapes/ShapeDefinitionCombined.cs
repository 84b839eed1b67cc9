/*
 * Grip and move rules for composite shapes such as MeasurementZone. Grips are never deleted, and a
 * move is passed to each child in turn, with the parent's Relocate called after every child so
 * linked parts like a connector can be rebuilt.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ImageUI.Shapes
{
  public class ShapeDefinitionCombined : IShapeDefinition
  {
    public void StopMovingGrip(Shape shape, bool keepSelectedGrip) {
      // Selection changes only if a grip was actually moving; the moving grip is always reset.
      if (shape.MovingGripId != -1) {
        if (keepSelectedGrip)
          shape.SelectedGripId = shape.MovingGripId;
        else
          shape.SelectedGripId = -1;
      }
      shape.MovingGripId = -1;
    }

    public bool DeleteSelectedGrip(Shape shape) {
      // Composite grips are not deletable; this clears the selection and reports that nothing was
      // removed.
      shape.SelectedGripId = -1;
      return false;
    }

    /// <summary>
    /// Children are matched by index, so both shapes must list their children in the same order.
    /// Relocate runs after each move.
    /// </summary>
    public void MoveShape(Point shift, Shape shapeToMove, Shape originalShape, bool selectedChildrenOnly) {
      List<Shape> movingChildren = shapeToMove.Children;
      List<Shape> originalChildren = originalShape.Children;

      foreach (Shape movingChild in movingChildren) {
        // When moving selected children only, unselected children stay in place, letting one
        // reticle move alone.
        if (selectedChildrenOnly && !movingChild.IsSelected)
          continue;

        int index = movingChildren.IndexOf(movingChild);
        movingChild.Move(shift, originalChildren[index], selectedChildrenOnly);
        shapeToMove.Relocate(movingChild);
      }
    }
  }
}
