using System;

namespace ImageUI.Shapes
{
  /// <summary>
  /// What the user may do with a shape: move it as a whole, resize it by its grips, or both.
  /// </summary>
  [Flags]
  public enum ShapeChangeAbility
  {
    None = 0,
    Moveable = 1,
    Resizeable = 2
  }
}
