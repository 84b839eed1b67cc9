using System.Drawing;

namespace ImageUI.Shapes
{
  /// <summary>
  /// Draws the id label of a shape given in screen coordinates.
  /// </summary>
  public interface IShapeIdLayout
  {
    void Draw(Shape shape, Graphics g, Size maximumDisplaySize);
  }
}
