using System.Drawing;

namespace ImageUI.Shapes
{
  /// <summary>
  /// How a kind of shape ends a grip drag, deletes its selected grip and moves as a whole.
  /// </summary>
  public interface IShapeDefinition
  {
    void StopMovingGrip(Shape shape, bool keepSelectedGrip);

    bool DeleteSelectedGrip(Shape shape);

    void MoveShape(Point shift, Shape shapeToMove, Shape originalShape, bool selectedChildrenOnly);
  }
}
