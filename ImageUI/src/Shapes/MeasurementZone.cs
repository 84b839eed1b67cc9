/*
 * A composite shape made of one or two reticles, each carrying a translucent processing-area
 * rectangle, plus a connector line when there are two. The zone can be built from a measurement
 * data object, from an existing reticle list, or from a bounding box that is cloned and offset to
 * form the partner. The zone keeps no geometry of its own: the Id, bounding box, validity and hit
 * test all come from the children. After a child moves, Relocate rebuilds the connector from the
 * reticle centers. Selecting the connector selects both reticles, and FillDataObject writes the
 * positions back into data objects.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageUI.Strategies;
using TubeContracts.Inspection;

namespace ImageUI.Shapes
{
  public class MeasurementZone : Shape
  {
    /// <summary>
    /// Shared defaults for every processing area created later by AddReticle and SetProcessingArea;
    /// the static setters change them for all zones.
    /// </summary>
    static MeasurementZone() {
      ProcessingAreaColor = Color.Violet;
      ProcessingAreaDefaultSize = new Size(20, 20);
      ProcessingAreaAlpha = 64;
    }

    public MeasurementZone(IMeasurementData dataObject, int shapeSize, IDrawingStrategy drawingStrategy, Color color, int outlineThickness) : base(new System.Drawing.Rectangle(), drawingStrategy, color, ShapeDefinition) {
      ChangeAbility = ShapeChangeAbility.Moveable;
      outlineColor = color;
      foreach (IReticleData reticleData in dataObject.ReticlesGeneric) {
        // Integer halving, so a shapeSize of 21 gives a radius of 10 and a 21x21 box starting 10
        // pixels up and left of the location.
        var radius = shapeSize / 2;
        var reticleLocation = new Point(reticleData.Location.X - radius, reticleData.Location.Y - radius);
        // Centers the processing area on the reticle location: a width of 40 at X 100 gives a left
        // edge of 80.
        var paLocation = new Point(reticleData.Location.X - reticleData.ProcessingAreaWidth / 2, reticleData.Location.Y - reticleData.ProcessingAreaHeight / 2);
        var reticle = new Reticle(new System.Drawing.Rectangle(reticleLocation, new Size(shapeSize, shapeSize)), drawingStrategy, color, outlineThickness) {
          ChangeAbility = ShapeChangeAbility.Moveable
        };
        SetProcessingArea(reticle, new System.Drawing.Rectangle(paLocation, new Size(reticleData.ProcessingAreaWidth, reticleData.ProcessingAreaHeight)));
        reticles.Add(reticle);
      }
      // Only reticles 0 and 1 are joined; the connector exists only with at least two reticles.
      if (HasPartner) {
        CreateConnector(reticles[0], reticles[1], Color);
      }
      // Must follow the loop because the Id is stored on the reticles, not on the zone.
      Id = dataObject.Id;

      // Each reticle is moved by whatever shift the strategy returns for a requested zero shift.
      ValidateReticlePositions();
    }

    public MeasurementZone(List<Reticle> reticles, IDrawingStrategy drawingStrategy, Color color, int outlineThickness) : base(new System.Drawing.Rectangle(), drawingStrategy, color, ShapeDefinition) {
      // The list reference itself is kept, so the caller and this zone share one list.
      this.reticles = reticles;
      if (HasPartner) {
        CreateConnector(this.reticles[0], this.reticles[1], Color);
      }
      // Unlike the data-object constructor, this one keeps the reticle positions and Ids exactly
      // as given.
      ChangeAbility = ShapeChangeAbility.Moveable;
    }

    public MeasurementZone(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color, int outlineThickness) : base(new System.Drawing.Rectangle(), drawingStrategy, color, ShapeDefinition) {
      Init(new Reticle(boundingBox, drawingStrategy, color, outlineThickness));
    }

    public MeasurementZone(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color, int outlineThickness, Point reticleDistance, Color connectorColor) : base(new System.Drawing.Rectangle(), drawingStrategy, color, ShapeDefinition) {
      Init(new Reticle(boundingBox, drawingStrategy, color, outlineThickness), true, reticleDistance, connectorColor);
    }

    public override bool IsSelected
    {
      get { return base.IsSelected; }
      set
      {
        base.IsSelected = value;
        // Deselecting the zone also clears child selections; selecting it does not select the
        // children.
        if (!value)
          UnselectChildren();
      }
    }

    public bool HasPartner
    {
      get { return reticles.Count > 1; }
    }

    public static Color ProcessingAreaColor { get; set; }

    public static Size ProcessingAreaDefaultSize { get; set; }

    public List<Reticle> Reticles
    {
      get { return reticles; }
    }

    public static byte ProcessingAreaAlpha { get; set; }

    public Line Connector
    {
      get { return connector; }
    }

    public override Color OutlineColor
    {
      get { return outlineColor; }
      set
      {
        outlineColor = value;
        foreach (Reticle reticle in reticles)
          reticle.OutlineColor = outlineColor;
        if (connector != null)
          connector.OutlineColor = outlineColor;
      }
    }

    public override List<Shape> Children
    {
      get
      {
        List<Shape> children = new List<Shape>();
        foreach (Reticle reticle in reticles)
          children.Add(reticle);
        if (connector != null)
          children.Add(connector);
        return children;
      }
    }

    public override int Id
    {
      // The first reticle holds the zone Id; the setter mirrors it onto the partner so both report
      // the same value.
      get { return reticles[0].Id; }
      set
      {
        reticles[0].Id = value;
        if (HasPartner) {
          reticles[1].Id = value;
        }
      }
    }

    private static IShapeDefinition ShapeDefinition
    {
      get { return new ShapeDefinitionCombined(); }
    }

    private double ReticleRadius
    {
      // Half of the first reticle's width, used as the circle radius; a width of 21 gives 10.5.
      get { return reticles[0].BoundingBox.Width / 2.0; }
    }

    public override void Relocate(Shape originator) {
      // A lone reticle has no connector, and a move of the connector itself does not rebuild it.
      if (!HasPartner || originator == connector)
        return;
      // With two reticles, Children holds three entries, so a count of 3 means every child is
      // selected and moved together; the connector is then not rebuilt.
      bool onlyConnectorIsSelected = Children.Where(s => s.IsSelected).Count() == 3;
      if (onlyConnectorIsSelected)
        return;
      // Replaces the connector with a new Line and carries over its current colour; its selection
      // is recomputed from the reticles.
      CreateConnector(reticles[0], reticles[1], connector.OutlineColor);
    }

    public override void Draw() {
      if (!Visible)
        return;
      DrawingStrategy.DrawMeasurementZone(this);
    }

    public override Shape GetScaledCopy(ZoomProvider zoomProvider) {
      // Only the reticles are scaled; the new zone's constructor builds a fresh connector between
      // the scaled copies.
      var reticleCopies = new List<Reticle>() { reticles[0].GetScaledCopy(zoomProvider) as Reticle };
      if (HasPartner)
        reticleCopies.Add(reticles[1].GetScaledCopy(zoomProvider) as Reticle);
      var copy = new MeasurementZone(reticleCopies, DrawingStrategy, Color, OutlineThickness);
      copy.CopyFromOther(this, true, zoomProvider);
      return copy;
    }

    private void Init(Reticle reticle) {
      // Single-reticle path; the distance and colour arguments are not used when hasPartner is
      // false.
      Init(reticle, false, new Point(0, 0), Color.Black);
    }

    private void Init(Reticle first, bool hasPartner, Point reticleDistance, Color connectorColor) {
      ChangeAbility = ShapeChangeAbility.Moveable;
      first.ChangeAbility = ShapeChangeAbility.Moveable;
      AddReticle(first);
      if (hasPartner) {
        // The partner is a clone of the first reticle shifted by reticleDistance: a box at (10,10)
        // with distance (50,0) lands at (60,10).
        var second = first.Clone() as Reticle;
        second.BoundingBox = GraphicCalculations.MoveRectangle(second.BoundingBox, reticleDistance);
        AddReticle(second);
        CreateConnector(first, second, connectorColor);
      }

      ValidateReticlePositions();
    }

    private void ValidateReticlePositions() {
      // Computed once before the loop, so moving one reticle does not change the flag for the
      // next.
      bool isOnlyOneSelected = reticles.Count(r => r.IsSelected) == 1;
      foreach (var reticle in reticles) {
        var shift = DrawingStrategy.ValidateShiftForMove(reticle, reticle, new Point(0, 0), isOnlyOneSelected);
        reticle.Move(shift, reticle, isOnlyOneSelected);
      }
    }

    private void AddReticle(Reticle reticle) {
      var center = GraphicCalculations.GetCenterOfRectangle(reticle.BoundingBox);
      // The default area is centered on the reticle: the default 20x20 size around center (50,50)
      // starts at (40,40).
      var width = ProcessingAreaDefaultSize.Width / 2;
      var height = ProcessingAreaDefaultSize.Height / 2;
      SetProcessingArea(reticle, new System.Drawing.Rectangle(new Point(center.X - width, center.Y - height), ProcessingAreaDefaultSize));
      reticles.Add(reticle);
    }

    private void SetProcessingArea(Reticle reticle, System.Drawing.Rectangle rectangle) {
      // Each processing area is a new Rectangle using the current static colour and alpha.
      var pa = new Shapes.Rectangle(rectangle, DrawingStrategy, ProcessingAreaColor) { Alpha = ProcessingAreaAlpha };
      reticle.ProcessingArea = pa;
    }

    private void OnConnectorSelectedChanged(bool isSelected) {
      if (isSelected)
        foreach (var reticle in reticles)
          reticle.IsSelected = true;
    }

    private void CreateConnector(Reticle first, Reticle second, Color connectorColor) {
      // Both endpoints come from GetIntersectionPoint using the reticle radius, called once in
      // each direction between the two centers.
      var radius = ReticleRadius;
      Point firstCenter = GraphicCalculations.GetCenterOfRectangle(first.BoundingBox);
      Point secondCenter = GraphicCalculations.GetCenterOfRectangle(second.BoundingBox);
      var firstIntersection = GraphicCalculations.GetIntersectionPoint(firstCenter, secondCenter, radius);
      var secondIntersection = GraphicCalculations.GetIntersectionPoint(secondCenter, firstCenter, radius);
      // The connector starts selected only when both reticles are selected.
      connector = new Line(firstIntersection, secondIntersection, DrawingStrategy, connectorColor) {
        OutlineThickness = first.OutlineThickness,
        OutlineColor = connectorColor,
        ChangeAbility = ShapeChangeAbility.Moveable,
        IsSelected = first.IsSelected && second.IsSelected
      };
    }

    public override System.Drawing.Rectangle BoundingBox
    {
      get
      {
        // Collects the corner points of every reticle, so the box spans all of them; the setter
        // discards values.
        List<Point> points = new List<Point>();
        foreach (Reticle reticle in reticles)
          points = points.Concat(reticle.GetCornerPointsFromBoundingBox()).ToList();
        return GraphicCalculations.GetRectangleFromPoints(points);
      }
      set { }
    }

    public override List<Point> Points
    {
      // Grips follow the combined bounding box rather than any stored point list.
      get { return GetSortedPointsFromBoundingBox(); }
    }

    public override bool IsValid
    {
      get
      {
        // The zone is valid only if every reticle and the connector are valid.
        List<Shape> children = Children;
        if (children == null)
          return false;
        foreach (Shape child in children) {
          if (!child.IsValid)
            return false;
        }
        return true;
      }
    }

    public override Shape Clone() {
      var reticleClones = new List<Reticle>() { reticles[0].Clone() as Reticle };
      if (HasPartner) {
        reticleClones.Add(reticles[1].Clone() as Reticle);
      }
      var clone = new MeasurementZone(reticleClones, DrawingStrategy, Color, OutlineThickness);
      clone.CopyFromOther(this, false);
      return clone;
    }

    public override bool HitTest(Point p) {
      if (HasPartner) {
        // A hit on either reticle or on the connector counts as a hit on the zone.
        return (reticles[0].HitTest(p) || reticles[1].HitTest(p) || connector.HitTest(p));
      }
      else {
        return reticles[0].HitTest(p);
      }
    }

    public override void DoSelect(Point imagePoint) {
      base.DoSelect(imagePoint);

      // Clears child selections before selecting by position. The first reticle wins over the
      // partner, and a hit on the connector selects both reticles and the connector.
      UnselectChildren();
      if (reticles[0].HitTest(imagePoint)) {
        reticles[0].DoSelect(imagePoint);
      }
      else if (HasPartner) {
        if (reticles[1].HitTest(imagePoint)) {
          reticles[1].DoSelect(imagePoint);
        }
        else if (connector.HitTest(imagePoint)) {
          reticles[0].DoSelect(imagePoint);
          reticles[1].DoSelect(imagePoint);
          connector.DoSelect(imagePoint);
        }
      }
    }

    /// <summary>
    /// reticlesObject needs one entry per reticle. Entries get child Ids 1 and 2, and ParentId is
    /// set to the zone Id before each reticle writes its location.
    /// </summary>
    public void FillDataObject(ref IMeasurementData dataObject, ref IList<IReticleData> reticlesObject) {
      dataObject.Id = Id;

      IReticleData reticle = reticlesObject[0];
      reticle.ParentId = Id;
      reticle.Id = 1;
      reticles[0].FillDataObject(ref reticle);

      if (HasPartner) {
        reticle = reticlesObject[1];
        reticle.ParentId = Id;
        reticle.Id = 2;
        reticles[1].FillDataObject(ref reticle);
      }
    }

    protected override void SelectFromChild(Shape requestingChild) {
      base.SelectFromChild(requestingChild);
      if (!HasPartner)
        return;
      // Selection requested by the connector spreads to both reticles so the pair moves as one.
      if (connector == requestingChild) {
        foreach (var reticle in reticles) {
          reticle.IsSelected = true;
        }
      }
    }

    /// <summary>
    /// The zone has no grips of its own; moving goes through the children via the combined shape
    /// definition.
    /// </summary>
    protected override void MoveGrip(Point newPosition) { }

    private List<Reticle> reticles = new List<Reticle>();
    /// <summary>
    /// Stays null until two reticles exist; checked before use in OutlineColor and Children.
    /// </summary>
    private Line connector;
  }
}
