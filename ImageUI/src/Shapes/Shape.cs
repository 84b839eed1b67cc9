using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageUI.Strategies;

namespace ImageUI.Shapes
{
  /// <summary>
  /// Base of all shapes. A shape lives in image coordinates; it is painted through a scaled copy
  /// (GetScaledCopy) in screen coordinates. The shape definition decides how grips end and how the
  /// shape moves; moves are always taken relative to a copy made when the move started.
  /// </summary>
  public abstract class Shape
  {
    protected Color outlineColor;

    private System.Drawing.Rectangle boundingBox;
    private readonly IShapeDefinition shapeDefinition;
    private bool showId = true;
    private Point interActivePoint;
    private Shape shapeBeforeMove;

    protected Shape(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color, IShapeDefinition shapeDefinition) {
      this.boundingBox = boundingBox;
      this.shapeDefinition = shapeDefinition;
      DrawingStrategy = drawingStrategy;
      Color = color;
      // A colour with its own alpha (such as the grips' half white) keeps it as fill alpha.
      Alpha = color.A;
      outlineColor = color;
    }

    #region overridden by the shapes

    public virtual System.Drawing.Rectangle BoundingBox
    {
      get { return boundingBox; }
      set { boundingBox = value; }
    }

    /// <summary>
    /// The grips, in the order MovingGripId and SelectedGripId count them.
    /// </summary>
    public abstract List<Point> Points { get; }

    public virtual bool IsValid => BoundingBox.Width > 0 && BoundingBox.Height > 0;

    public abstract void Draw();

    public abstract Shape GetScaledCopy(ZoomProvider zoomProvider);

    public abstract Shape Clone();

    public virtual bool HitTest(Point p) => BoundingBox.Contains(p);

    protected abstract void MoveGrip(Point newPosition);

    /// <summary>
    /// The area that has to stay inside the image while the shape is moved.
    /// </summary>
    public virtual System.Drawing.Rectangle ValidBoundaries => BoundingBox;

    public virtual Color OutlineColor
    {
      get { return outlineColor; }
      set { outlineColor = value; }
    }

    public virtual bool IsSelected { get; set; }

    public virtual int Id { get; set; }

    /// <summary>
    /// Null for a shape made of no other shapes.
    /// </summary>
    public virtual List<Shape> Children => null;

    public virtual void AddPoint(Point p) { }

    /// <summary>
    /// Lets a combined shape rebuild what depends on the child that is about to move.
    /// </summary>
    public virtual void Relocate(Shape originator) { }

    /// <summary>
    /// Selects the shape, and each child under the point through SelectFromChild.
    /// </summary>
    public virtual void DoSelect(Point imagePoint) {
      IsSelected = true;
      if (Children != null)
        foreach (Shape child in Children.Where(c => c.HitTest(imagePoint)))
          SelectFromChild(child);
    }

    protected virtual void SelectFromChild(Shape requestingChild) {
      IsSelected = true;
      requestingChild.IsSelected = true;
    }

    /// <summary>
    /// Shift is the whole offset from originalShape, the copy taken when the move started. A
    /// processing area moves along with its shape.
    /// </summary>
    public virtual void Move(Point shift, Shape originalShape, bool selectedChildrenOnly) {
      shapeDefinition.MoveShape(shift, this, originalShape, selectedChildrenOnly);
      if (HasProcessingArea && originalShape.HasProcessingArea)
        ProcessingArea.Move(shift, originalShape.ProcessingArea, selectedChildrenOnly);
    }

    #endregion

    #region state

    public bool Visible { get; set; } = true;

    public IDrawingStrategy DrawingStrategy { get; set; }

    public Color Color { get; set; }

    public byte Alpha { get; set; }

    public Color FillColor => Color.FromArgb(Alpha, Color);

    /// <summary>
    /// An alpha of 0 draws no fill, an outline thickness of 0 no outline.
    /// </summary>
    public bool DrawFilled => Alpha > 0;

    public bool DrawOutline => OutlineThickness > 0;

    public int OutlineThickness { get; set; } = 1;

    /// <summary>
    /// Index into Points of the grip being dragged and of the selected grip; -1 is none.
    /// </summary>
    public int MovingGripId { get; set; } = -1;

    public int SelectedGripId { get; set; } = -1;

    public Shape ProcessingArea { get; set; }

    public bool HasProcessingArea => ProcessingArea != null;

    public ShapeChangeAbility ChangeAbility { get; set; } = ShapeChangeAbility.Moveable | ShapeChangeAbility.Resizeable;

    public bool IsMoveable => (ChangeAbility & ShapeChangeAbility.Moveable) != 0;

    public bool IsResizeable => (ChangeAbility & ShapeChangeAbility.Resizeable) != 0;

    public bool IsMoving { get; private set; }

    public bool IsChanging => MovingGripId != -1;

    /// <summary>
    /// Only shapes with an id (from 1 up) have a label to show.
    /// </summary>
    public bool ShowId
    {
      get { return showId && Id > 0; }
      set { showId = value; }
    }

    /// <summary>
    /// Asked at each move whether only the selected children of a combined shape move; without it
    /// the whole shape moves.
    /// </summary>
    public Func<bool> CheckIfOnlySelectedChildrenAreMoved { get; set; }

    #endregion

    /// <summary>
    /// Copies the state that is not given to the constructors. With scale, the processing area is
    /// copied scaled, as the painted copies need it.
    /// </summary>
    public void CopyFromOther(Shape other, bool scale, ZoomProvider zoomProvider = null) {
      Id = other.Id;
      IsSelected = other.IsSelected;
      Visible = other.Visible;
      Alpha = other.Alpha;
      OutlineColor = other.OutlineColor;
      OutlineThickness = other.OutlineThickness;
      MovingGripId = other.MovingGripId;
      SelectedGripId = other.SelectedGripId;
      ChangeAbility = other.ChangeAbility;
      showId = other.showId;
      IsMoving = other.IsMoving;
      CheckIfOnlySelectedChildrenAreMoved = other.CheckIfOnlySelectedChildrenAreMoved;
      if (other.HasProcessingArea)
        ProcessingArea = scale ? other.ProcessingArea.GetScaledCopy(zoomProvider) : other.ProcessingArea.Clone();
    }

    #region bounding box helpers

    /// <summary>
    /// Top left, top right, bottom right, bottom left; right and bottom are the exclusive edges, so
    /// GetRectangleFromPoints gives the box back.
    /// </summary>
    public List<Point> GetCornerPointsFromBoundingBox() {
      System.Drawing.Rectangle box = BoundingBox;
      return new List<Point> { box.Location, new Point(box.Right, box.Top), new Point(box.Right, box.Bottom), new Point(box.Left, box.Bottom) };
    }

    /// <summary>
    /// The corners clockwise from the top left, so the grip opposite grip i is grip (i + 2) % 4.
    /// </summary>
    public List<Point> GetSortedPointsFromBoundingBox() => GetCornerPointsFromBoundingBox();

    /// <summary>
    /// Moves the corner being dragged while the opposite one stays; dragged across, the grip
    /// becomes the corner it now is.
    /// </summary>
    protected void MoveBoundingBoxPoint(Point newPosition) {
      if (MovingGripId < 0)
        return;
      Point opposite = GetSortedPointsFromBoundingBox()[(MovingGripId + 2) % 4];
      BoundingBox = GraphicCalculations.GetRectangleFromPoints(new List<Point> { newPosition, opposite });
      List<Point> corners = GetSortedPointsFromBoundingBox();
      MovingGripId = corners.IndexOf(corners.OrderBy(c => GraphicCalculations.GetDistance(c, newPosition)).First());
    }

    public void MoveBoundingBox(Point shift, System.Drawing.Rectangle originalBoundingBox) {
      BoundingBox = GraphicCalculations.MoveRectangle(originalBoundingBox, shift);
    }

    protected List<Point> CreateCopyOfPoints() => new List<Point>(Points);

    #endregion

    public void UnselectChildren() {
      Children?.ForEach(c => c.IsSelected = false);
    }

    #region grips

    /// <summary>
    /// Takes the grip nearest to the point within the strategy's response radius for dragging; it
    /// also becomes the selected grip. False when no grip responds.
    /// </summary>
    public bool StartMovingGrip(Point interActivePoint) {
      if (!IsResizeable)
        return false;
      List<Point> grips = DrawingStrategy.FindRespondingGrip(this, interActivePoint);
      if (!grips.Any())
        return false;
      MovingGripId = SelectedGripId = Points.IndexOf(grips[0]);
      return true;
    }

    /// <summary>
    /// Moves the grip being dragged to the point; true while a grip is being dragged.
    /// </summary>
    public bool Change(Point interActivePoint) {
      if (!IsChanging)
        return false;
      MoveGrip(interActivePoint);
      return true;
    }

    public void StopMovingGrip(bool keepSelectedGrip) {
      shapeDefinition.StopMovingGrip(this, keepSelectedGrip);
    }

    public bool DeleteSelectedGrip() => shapeDefinition.DeleteSelectedGrip(this);

    #endregion

    #region interactive move

    /// <summary>
    /// The point, in image coordinates, that later MoveTo points are measured from.
    /// </summary>
    public void SetInterActivePointStartMove(Point interActivePoint) {
      this.interActivePoint = interActivePoint;
    }

    public void StartMove() {
      shapeBeforeMove = Clone();
      IsMoving = true;
    }

    /// <summary>
    /// Moves the shape by the distance from the start point to this one, cut by the strategy so
    /// that it stays inside the image. False when no move is running.
    /// </summary>
    public bool MoveTo(Point interActivePoint) {
      if (!IsMoving || !IsMoveable)
        return false;
      bool selectedChildrenOnly = CheckIfOnlySelectedChildrenAreMoved?.Invoke() ?? false;
      var shift = new Point(interActivePoint.X - this.interActivePoint.X, interActivePoint.Y - this.interActivePoint.Y);
      Move(DrawingStrategy.ValidateShiftForMove(this, shapeBeforeMove, shift, selectedChildrenOnly), shapeBeforeMove, selectedChildrenOnly);
      return true;
    }

    public void StopMove() {
      IsMoving = false;
      shapeBeforeMove = null;
    }

    #endregion
  }
}
