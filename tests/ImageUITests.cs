/*
 * Tests the ImageUI drawing contexts on a real WinForms PictureBox. Each test builds a host form
 * and hands its picture box to a mask editor or a measurement tool. Mouse and wheel events go in
 * through reflection, and the tests read back shapes, saved data, button states or painted pixels.
 * CodedImage colours each pixel by its own coordinates, so a pixel read from Paint names the image
 * pixel behind that screen point. That lets the zoom, pan and rotation arithmetic be checked
 * directly. ZoomProvider, Polygon and ImageBox are also tested on their own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ImageUI;
using ImageUI.Shapes;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using Xunit;
using Rectangle = System.Drawing.Rectangle;

namespace Tests
{
  /// <summary>Run alone: forms and text drawn on several threads at once crashed libgdiplus (pango) here.</summary>
  [CollectionDefinition("ImageUI", DisableParallelization = true)]
  public class ImageUICollection { }

  /// <summary>
  /// The WinForms drawing side of ImageUI on a PictureBox in a form: painted through DrawToBitmap,
  /// mouse events through the drawing context's protected handlers. The test image codes its own
  /// coordinates (red = x, green = y), so a painted pixel tells which image pixel it shows. At the
  /// fitted zoom of 2 the 200 x 100 image fills screen (0, 100)-(400, 300) of the 400 x 400 box.
  /// </summary>
  [Collection("ImageUI")]
  public class ImageUITests
  {
    static Form Host(out PictureBox pictureBox)
    {
      // The form owns the picture box through its Controls collection, so disposing the returned
      // form in each test's using block disposes the box too. The box's 400 x 400 size fixes every
      // screen coordinate the tests use.
      var form = new Form { ClientSize = new Size(500, 450) };
      pictureBox = new PictureBox { Location = new Point(20, 10), Size = new Size(400, 400) };
      form.Controls.Add(pictureBox);
      return form;
    }

    static Bitmap CodedImage(int width = 200, int height = 100)
    {
      // Red carries x and green carries y, so both sizes must stay at or below 256, since
      // Color.FromArgb throws for a component above 255. Blue is a constant 128, which gives
      // blended colours a third channel to check.
      var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
          image.SetPixel(x, y, Color.FromArgb(x, y, 128));
      return image;
    }

    static Bitmap Paint(PictureBox pictureBox)
    {
      // DrawToBitmap renders the box with the drawing context's painting, so the result is what a
      // user would see; the caller owns the bitmap.
      var bitmap = new Bitmap(pictureBox.Width, pictureBox.Height);
      pictureBox.DrawToBitmap(bitmap, new Rectangle(Point.Empty, pictureBox.Size));
      return bitmap;
    }

    static void Mouse(DrawingContextForms context, string handler, int x, int y, MouseButtons button = MouseButtons.Left)
    {
      // The handlers are non-public instance methods found by name, such as OnImageAreaMouseDown.
      // A name that does not exist makes GetMethod return null, and the call then fails with
      // NullReferenceException. The sender is the context's own PictureBox, and each event carries
      // one click and no wheel delta.
      typeof(DrawingContextForms).GetMethod("OnImageArea" + handler, BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(context, new object[] { context.PictureBox, new MouseEventArgs(button, 1, x, y, 0) });
    }

    /// <summary>
    /// Press, release and click at one point, as a click on the picture box comes.
    /// </summary>
    static void Click(DrawingContextForms context, int x, int y)
    {
      Mouse(context, "MouseDown", x, y);
      Mouse(context, "MouseUp", x, y);
      Mouse(context, "MouseClick", x, y);
    }

    static void Drag(DrawingContextForms context, int x1, int y1, int x2, int y2)
    {
      // The midpoint is integer-divided: a drag from (200, 200) to (290, 245) passes (245, 222)
      // before its end, so handlers see the movement in two steps.
      Mouse(context, "MouseDown", x1, y1);
      Mouse(context, "MouseMove", (x1 + x2) / 2, (y1 + y2) / 2);
      Mouse(context, "MouseMove", x2, y2);
      Mouse(context, "MouseUp", x2, y2);
    }

    static void Wheel(Form form, int delta)
    {
      // OnMouseWheel is protected on Control, so reflection raises the form's MouseWheel event
      // directly. The tests expect -120 to zoom out one step and +120 to zoom in.
      typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta) });
    }

    static void AssertColor(int r, int g, int b, Color actual, int tolerance = 3)
    {
      // Alpha is not compared, and the default tolerance of 3 per channel absorbs rounding from
      // scaling and blending.
      Assert.True(Math.Abs(actual.R - r) <= tolerance && Math.Abs(actual.G - g) <= tolerance && Math.Abs(actual.B - b) <= tolerance,
        $"expected ({r}, {g}, {b}), painted {actual}");
    }

    [Fact]
    public void ShowsTheImageRotatedAndFittedWithTheOverlayAtSeventyPercent()
    {
      using (Host(out PictureBox pictureBox))
      {
        // DefaultImageRotation is set before Image, so the stored image itself is turned and
        // Image.Size reports 100 x 200.
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { DefaultImageRotation = Rotation4.Rotation90 };
        editor.Image = CodedImage();
        Assert.Equal(new Size(100, 200), editor.Image.Size);
        // Turned clockwise and fitted at 2: 200 x 400 at x 100; screen (150, 20) shows the turned
        // pixel (25, 10), which was (10, 74).
        Color besideImage;
        using (Bitmap painted = Paint(pictureBox))
        {
          AssertColor(10, 74, 128, painted.GetPixel(150, 20));
          // Screen (50, 20) lies in the 100-pixel margin left of the image, so it shows background
          // only.
          besideImage = painted.GetPixel(50, 20);
        }

        // The overlay has the turned image's size and is opaque lime. Each painted channel is 0.3
        // x image + 0.7 x overlay, so green is 0.3 x 74 + 0.7 x 255 = 200.7, which the cast
        // truncates to 200.
        var overlay = new Bitmap(100, 200);
        using (Graphics g = Graphics.FromImage(overlay))
          g.Clear(Color.Lime);
        editor.Overlay = overlay;
        using (Bitmap painted = Paint(pictureBox))
        {
          AssertColor((int)(0.3 * 10), (int)(0.3 * 74 + 0.7 * 255), (int)(0.3 * 128), painted.GetPixel(150, 20));
          // The overlay changes only pixels on the image, so the margin pixel is exactly what it
          // was.
          Assert.Equal(besideImage, painted.GetPixel(50, 20));
        }
      }
    }

    [Fact]
    public void ZoomsInAroundTheActiveShapeAndOutWithTheWheel()
    {
      using (Form form = Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox);
        var states = new List<bool>();
        // CanZoomOut is recorded each time button states are sent; the fitted view shown after
        // setting the image cannot zoom out further.
        editor.OnButtonStateChangedAction = s => states.Add(s.CanZoomOut);
        editor.Image = CodedImage();
        Assert.False(states.Last());
        editor.AddRectangle(new Rectangle(140, 60, 20, 20), Color.Yellow);
        editor.Shapes[0].IsSelected = true;
        // With a selected shape and ZoomOverActiveShape, zooming in aims at the shape's centre,
        // here (150, 70) for (140, 60, 20, 20).
        editor.ZoomOverActiveShape = true;

        editor.Zoom(false);
        // Zoom 3 towards (150, 70): the 134 image columns end at the right edge, from 66; all 100
        // rows at screen y 50.
        Assert.True(states.Last());
        using (Bitmap painted = Paint(pictureBox))
        {
          AssertColor(66, 3, 128, painted.GetPixel(1, 60));
          AssertColor(166, 50, 128, painted.GetPixel(300, 200));
        }

        // One notch back restores the fitted zoom of 2, so CanZoomOut is false again. Screen (100,
        // 150) then shows image (50, (150 - 100) / 2) = (50, 25).
        Wheel(form, -120);
        Assert.False(states.Last());
        AssertColor(50, 25, 128, Paint(pictureBox).GetPixel(100, 150));
        Wheel(form, 120);
        Assert.True(states.Last());

        editor.UnselectAllShapes();
        // After Zoom(null), one step in gives zoom 3 again, now centred on the image because
        // nothing is selected. The 134 columns therefore start at (200 - 134) / 2 = 33.
        editor.Zoom(null);
        editor.Zoom(false);
        AssertColor(33, 3, 128, Paint(pictureBox).GetPixel(1, 60));
        // The view is held at the left edge, column 0, while all rows still show, so screen y 60
        // stays on row 3.
        editor.MoveZoomToCenter(new Point(20, 20));
        AssertColor(0, 3, 128, Paint(pictureBox).GetPixel(1, 60));
      }
    }

    [Fact]
    public void PansByDragAndScrollsTowardsTheArrowClicked()
    {
      using (Form form = Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox);
        editor.Image = CodedImage();
        // Two steps in from the fitted 2 give 3 and then 4.5. That shows 400 / 4.5 = 88.9, so 89
        // pixels each way, centred from 55.5 and 5.5, which round to 56 and 6.
        editor.Zoom(false);
        editor.Zoom(false);
        // Zoom 4.5: 89 x 89 image pixels from (56, 6); more image lies beyond every edge.
        AssertColor(56 + 44, 6 + 44, 128, Paint(pictureBox).GetPixel(200, 200));

        // The drag covers 90 x 45 screen pixels, which is 20 x 10 image pixels at zoom 4.5. The
        // view moves left from 56 to 36 and up from 6 to -4, which is held at 0, so screen (200,
        // 200) shows (80, 44).
        Drag(editor, 200, 200, 290, 245);
        AssertColor(36 + 44, 0 + 44, 128, Paint(pictureBox).GetPixel(200, 200));

        // The bottom arrow scrolls down by half a view, the left arrow to the left edge.
        Click(editor, 200, 370);
        Paint(pictureBox).Dispose();
        Click(editor, 30, 200);
        // Half a view down from row 0 would be 44 rows, but the view can start no lower than 100 -
        // 89 = 11. The left arrow takes x to 0, so the centre shows (44, 55).
        AssertColor(0 + 44, 11 + 44, 128, Paint(pictureBox).GetPixel(200, 200));
        Click(editor, 200, 30);
        AssertColor(0 + 44, 0 + 44, 128, Paint(pictureBox).GetPixel(200, 200));

        // With true the picture box fills the form's 500 x 450 client area; false puts back its
        // own bounds.
        editor.ChangeSizeMode(true);
        Assert.Equal(new Rectangle(0, 0, 500, 450), pictureBox.Bounds);
        editor.ChangeSizeMode(false);
        Assert.Equal(new Rectangle(20, 10, 400, 400), pictureBox.Bounds);
      }
    }

    [Fact]
    public void ZoomProviderMapsScreenAndImageBothWays()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { Image = CodedImage() };
        // A ZoomProvider over the editor with a 400 x 400 screen works out the same fitted view:
        // zoom 2, with the image starting at screen y 100.
        var zoom = new ZoomProvider(editor, new Size(400, 400));
        Assert.Equal(new Rectangle(0, 100, 400, 200), zoom.ZoomRectangleScreen);
        // Image to screen multiplies by 2 and adds the 100 offset, so (30, 20) gives (60, 140).
        Assert.Equal(new Point(60, 140), zoom.ImageToScreenConversion(new Point(30, 20), true));
        // Screen to image truncates: (61, 141) gives (30.5, 20.5) and so (30, 20). For (5, 5),
        // above the image, y is held at 0.
        Assert.Equal(new Point(30, 20), zoom.ScreenToImageConversion(new Point(61, 141), true, true));
        Assert.Equal(new Point(2, 0), zoom.ScreenToImageConversion(new Point(5, 5), true, true));

        // Zooming to 3 around the image centre shows 134 columns from 33 and all 100 rows, which
        // start at screen y 50.
        zoom.Zoom(false, new Point(100, 50));
        Assert.Equal(new Rectangle(33, 0, 134, 100), zoom.ImageRectangleZoomed);
        // Every seventh visible column maps to the screen and back to itself at zoom 3.
        for (int x = 33; x < 167; x += 7)
          Assert.Equal(new Point(x, 42), zoom.ScreenToImageConversion(zoom.ImageToScreenConversion(new Point(x, 42), true), true, false));
        // Scaling subtracts the view origin and multiplies by 3: x is (40 - 33) x 3 = 21, y is 10
        // x 3 + 50 = 80, and 10 x 5 becomes 30 x 15.
        Assert.Equal(new Rectangle(21, 50 + 30, 30, 15), zoom.GetScaledRectangle(new Rectangle(40, 10, 10, 5)));
        Assert.Equal(10, zoom.ScreenToImageMapping(30));
        // Far-off screen points are held on the last image pixel, (199, 99).
        Assert.Equal(new Point(199, 99), zoom.ScreenToImageConversion(new Point(5000, 5000), true, true));
      }
    }

    [Fact]
    public void CreatesRectanglesEllipsesAndPolygonsWithTheMouseAndDeletesThem()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { Image = CodedImage() };
        var added = new List<Shape>();
        var removed = new List<Shape>();
        // One callback collects shapes as they are accepted and the other just before they are
        // removed, so the lists show when acceptance happens.
        editor.OnAfterShapeAdded = added.Add;
        editor.OnBeforeShapeRemoved = removed.Add;

        editor.CurrentShapeCreationState = ShapeCreationState.Rectangle;
        // Screen (20, 120) to (100, 180) spans image (10, 10) to (50, 40).
        Drag(editor, 20, 120, 100, 180);
        Assert.Empty(added);
        // The next press accepts the rectangle being created; a click alone makes one of 60 x 60.
        Click(editor, 300, 250);
        Assert.Equal(new Rectangle(10, 10, 40, 30), added.Single().BoundingBox);
        // Changing the creation state accepts the shape still being made, here the 60 x 60
        // rectangle centred on image (150, 75).
        editor.CurrentShapeCreationState = ShapeCreationState.Ellipse;
        Assert.Equal(new Rectangle(120, 45, 60, 60), added[1].BoundingBox);
        // Screen (200, 120) to (240, 160) gives a 20 x 20 image ellipse at (100, 10), which is
        // accepted when the state changes to Polygon.
        Drag(editor, 200, 120, 240, 160);
        editor.CurrentShapeCreationState = ShapeCreationState.Polygon;
        Assert.Equal(new Rectangle(100, 10, 20, 20), Assert.IsType<Ellipse>(added[2]).BoundingBox);

        // Each click adds a polygon point: image (10, 90), (50, 90), (30, 60) and (70, 80).
        Click(editor, 20, 280);
        Click(editor, 100, 280);
        Click(editor, 60, 220);
        Click(editor, 140, 260);
        // Delete in creation mode takes the selected point, the one added last.
        editor.DeleteShape();
        // Accepting finishes the polygon with the three points left after the delete.
        editor.AcceptCreatedShape();
        Assert.Equal(new[] { new Point(10, 90), new Point(50, 90), new Point(30, 60) }, added[3].Points);
        Assert.Equal(4, editor.Shapes.Count);
        // Accepted masks are yellow at the creation alpha 160 over the image, here pixel (30, 80).
        AssertColor(160 + 30 * 95 / 255, 160 + 80 * 95 / 255, 128 * 95 / 255, Paint(pictureBox).GetPixel(60, 260));

        editor.CurrentShapeCreationState = ShapeCreationState.Off;
        // With creation off, a click selects. Screen (60, 150) is image (30, 25), inside the first
        // rectangle, so DeleteShape removes that whole shape.
        Click(editor, 60, 150);
        editor.DeleteShape();
        Assert.Same(added[0], removed.Single());
        Assert.Equal(3, editor.Shapes.Count);
        // The pixel freed by the delete shows the plain image colour of (30, 25).
        AssertColor(30, 25, 128, Paint(pictureBox).GetPixel(60, 150));
      }
    }

    [Fact]
    public void AddsShapesFromCodeSelectsByClickAndMovesShapesAndGrips()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { Image = CodedImage() };
        editor.AddRectangle(new Rectangle(20, 20, 40, 30), Color.Red);
        editor.AddEllipse(new Rectangle(100, 20, 40, 40), Color.Green);
        editor.AddPolygon(new List<Point> { new Point(150, 60), new Point(190, 60), new Point(170, 90) }, Color.Blue);
        editor.AddLine(new Point(10, 80), new Point(60, 95), Color.Black);
        editor.AddReticle(new Point(120, 80), 10, Color.Black);
        Shape rectangle = editor.Shapes[0], ellipse = editor.Shapes[1], line = editor.Shapes[3];
        Assert.Equal(new[] { rectangle }, editor.GetHitShape(new Point(30, 30)));
        // Image (101, 21) lies inside the ellipse's bounding box but outside the ellipse, so hits
        // follow the shape, not its box.
        Assert.Empty(editor.GetHitShape(new Point(101, 21)));
        // The line from (10, 80) to (60, 95) passes y 87.5 at x 35, so (35, 88) counts as on it.
        Assert.Equal(new[] { line }, editor.GetHitShape(new Point(35, 88)));
        Assert.Equal(new[] { editor.Shapes[4] }, editor.GetHitShape(new Point(120, 80)));
        // Screen (80, 170) is image (40, 35), inside the rectangle. Pure red means this shape is
        // painted opaque, with no image colour showing through.
        AssertColor(255, 0, 0, Paint(pictureBox).GetPixel(80, 170));

        var selections = new List<int>();
        editor.OnSelectionStateChanged = (id, code) => selections.Add(id);
        Click(editor, 80, 170);
        Assert.True(rectangle.IsSelected);
        Assert.Single(selections);
        // 20 screen pixels are 10 image pixels at zoom 2, so the rectangle moves from (20, 20) to
        // (30, 30).
        Drag(editor, 80, 170, 100, 190);
        Assert.Equal(new Rectangle(30, 30, 40, 30), rectangle.BoundingBox);
        // The bottom right grip, dragged 10 image pixels further.
        Drag(editor, 140, 220, 160, 240);
        // The grip sits at image (70, 60), which is screen (140, 220). Moving it by (10, 10) grows
        // the box to 50 x 40 while its top left stays put.
        Assert.Equal(new Rectangle(30, 30, 50, 40), rectangle.BoundingBox);
        // Screen (150, 190) is image (75, 45), which lies outside the old box but inside the grown
        // one.
        AssertColor(255, 0, 0, Paint(pictureBox).GetPixel(150, 190));

        // All shapes move together, each only as far as the image lets it (the line by 5).
        editor.MoveAllShapes = true;
        // The press at image (150, 5) is on no shape, yet every shape moves. The 20 screen pixels
        // are 10 image rows, which the rectangle and ellipse move in full.
        Drag(editor, 300, 110, 300, 130);
        Assert.Equal(new Rectangle(30, 40, 50, 40), rectangle.BoundingBox);
        Assert.Equal(new Rectangle(100, 30, 40, 40), ellipse.BoundingBox);
        Assert.Equal(new[] { new Point(10, 85), new Point(60, 100) }, line.Points);
      }
    }

    [Fact]
    public void PolygonHitTestCountsTheInsideOnly()
    {
      // A U: the notch between its arms is outside.
      var u = new Polygon(new List<Point> { new Point(0, 0), new Point(10, 0), new Point(10, 20), new Point(20, 20),
        new Point(20, 0), new Point(30, 0), new Point(30, 30), new Point(0, 30) }, null, Color.Red);
      // (5, 10) lies in the left arm and (25, 25) in the bottom bar. (15, 10) is in the notch,
      // between x 10 and 20 above y 20, and (40, 10) is beyond the outline.
      Assert.True(u.HitTest(new Point(5, 10)));
      Assert.True(u.HitTest(new Point(25, 25)));
      Assert.False(u.HitTest(new Point(15, 10)));
      Assert.False(u.HitTest(new Point(40, 10)));
      // Two points enclose no area, so even the midpoint of their segment is no hit.
      Assert.False(new Polygon(new List<Point> { new Point(0, 0), new Point(30, 30) }, null, Color.Red).HitTest(new Point(15, 15)));
    }

    /// <summary>
    /// Fixed settings for the measurement tool. Its limit of two zones is what ends zone creation
    /// in the dual and repeat placement test.
    /// </summary>
    class DistanceSettings : IDistanceMonitoringConfiguration
    {
      public int MaximumNumberOfZonesAllowed => 2;
      public int MaximumNumberOfPixelsPerProcessingLine => 40;
      public int InitialNumberOfPixelsPerProcessingLine => 10;
      public int MaximumNumberOfProcessingLinesPerMeasurement => 40;
      public int InitialNumberOfProcessingLinesPerMeasurement => 20;
      public int EdgeThreshold => 0;
      public int MinimumGradientPerEdgePixel => 0;
      public GrayValueProfileChannelIndex ColorChannel => default;
      public GrayValueProfileFilterType FilterType => default;
      public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod => default;
      public Color ProcessingAreaColor => Color.Violet;
      public byte ProcessingAreaAlpha => 64;
    }

    class ReticleData : IReticleData
    {
      public int Id { get; set; }
      public int ParentId { get; set; }
      public Point Location { get; set; }
      public int ProcessingAreaWidth { get; set; }
      public int ProcessingAreaHeight { get; set; }
    }

    class ZoneData : IMeasurementData
    {
      /// <summary>
      /// The reticles are copied into a new list, which FillDataObject later reaches through
      /// ReticlesGeneric.
      /// </summary>
      public ZoneData(int id, params IReticleData[] reticles) { Id = id; ReticlesGeneric = reticles.ToList(); }
      public int Id { get; set; }
      public int ParentId { get; set; }
      public IList<IReticleData> ReticlesGeneric { get; set; }
      public double NegativeToleranceInMillimeter { get; set; }
      public double PositiveToleranceInMillimeter { get; set; }
      public MeasurementOrientation Orientation { get; set; }
      public GrayValueProfileEvaluationMode EvaluationMode { get; set; }
      public bool Failed { get; private set; }
      public bool ReferenceFailed { get; set; }
      public int RepeatIndexLastDefect { get; private set; }
      /// <summary>
      /// Only the failure flag and repeat index are kept; the display text is dropped.
      /// </summary>
      public void SetResult(bool failed, string displayResult, int repeatIndex) { Failed = failed; RepeatIndexLastDefect = repeatIndex; }
    }

    [Fact]
    public void LoadsSelectsMovesAndSavesAMeasurementZone()
    {
      using (Host(out PictureBox pictureBox))
      {
        var tool = new DrawingContextFormsMeasurementTool(pictureBox, new DistanceSettings()) { Image = CodedImage() };
        var selections = new List<(int, int)>();
        int moves = 0;
        tool.OnSelectionStateChanged = (id, reticle) => selections.Add((id, reticle));
        tool.OnMeasurementZoneMoved = () => moves++;
        // Two reticles 100 image pixels apart on row 50, each with a 30 x 16 processing area, make
        // up zone 1.
        tool.AddZoneFromDataObject(new ZoneData(1,
          new ReticleData { Location = new Point(50, 50), ProcessingAreaWidth = 30, ProcessingAreaHeight = 16 },
          new ReticleData { Location = new Point(150, 50), ProcessingAreaWidth = 30, ProcessingAreaHeight = 16 }));
        var zone = (MeasurementZone)tool.Shapes.Single();
        Assert.NotNull(zone.Connector);
        Assert.Equal(MeasurementZoneSelectionState.None, tool.SelectionState);
        // A zone that has not failed paints pure green at screen (50, 200), which is image (25,
        // 50).
        AssertColor(0, 255, 0, Paint(pictureBox).GetPixel(50, 200));

        // A click on the second reticle selects it alone; a drag then moves it, processing area and all.
        Click(tool, 300, 200);
        Assert.Equal(MeasurementZoneSelectionState.OneOfTwo, tool.SelectionState);
        // Selection reports pair the zone id with the reticle index, here zone 1 and its second
        // reticle.
        Assert.Equal((1, 1), selections.Last());
        // The (20, 10) screen drag moves the second reticle by (10, 5) to image (160, 55). The
        // first stays at (50, 50), and the connector is recomputed between them.
        Drag(tool, 300, 200, 320, 210);
        Assert.Equal(1, moves);
        Assert.Equal(new Point(50, 50), GraphicCalculations.GetCenterOfRectangle(zone.Reticles[0].BoundingBox));
        Assert.Equal(new[] { new Point(80, 51), new Point(130, 54) }, zone.Connector.Points);
        // (160, 55) maps back to screen 2 x 160 = 320 and 2 x 55 + 100 = 210.
        Assert.Equal(new Point(320, 210), tool.GetReticleCenterScreenById(1));
        // This widens the selected reticle's processing area to 40; its height stays 16.
        tool.ChangeSelectedReticleProcesingAreaExtension(true, 40);

        // Marking zone 1 as not valid turns the same pixel red.
        tool.SetValidStateOfMeasurementZone(1, false);
        AssertColor(255, 0, 0, Paint(pictureBox).GetPixel(50, 200));

        // saved starts with id 0 and two blank reticles. FillDataObject writes through the ref
        // parameters, so the ids, locations and sizes checked below come from the zone.
        IMeasurementData saved = new ZoneData(0, new ReticleData(), new ReticleData());
        IList<IReticleData> reticles = saved.ReticlesGeneric;
        zone.FillDataObject(ref saved, ref reticles);
        Assert.Equal(1, saved.Id);
        Assert.Equal(new Point(50, 50), reticles[0].Location);
        Assert.Equal(new Point(160, 55), reticles[1].Location);
        Assert.Equal((40, 16), (reticles[1].ProcessingAreaWidth, reticles[1].ProcessingAreaHeight));
        // The moved reticle saves parent 1 and id 2.
        Assert.Equal((1, 2), (reticles[1].ParentId, reticles[1].Id));
      }
    }

    [Fact]
    public void PlacesDualAndRepeatZonesByClickUpToTheMaximum()
    {
      using (Host(out PictureBox pictureBox))
      {
        var tool = new DrawingContextFormsMeasurementTool(pictureBox, new DistanceSettings()) { Image = CodedImage() };
        ButtonsActiveState buttons = null;
        tool.OnButtonStateChangedAction = b => buttons = b;
        // Entering dual creation mode sends button states with only the dual creation button on.
        tool.CurrentShapeCreationState = ShapeCreationState.MeasurementDual;
        Assert.True(buttons.CreateMeasurementZoneDual);
        Assert.False(buttons.CreateMeasurementZoneRepeat);
        // At (50, 30) and 100 pixels towards the image centre, held so that the processing area
        // (20 x 10) stays on the image.
        Click(tool, 100, 160);
        tool.CurrentShapeCreationState = ShapeCreationState.MeasurementRepeat;
        var dual = (MeasurementZone)tool.Shapes.Single();
        // The dual zone is accepted when the state changes to repeat creation, and it gets id 1.
        Assert.Equal(1, dual.Id);
        Assert.Equal(new[] { new Point(50, 30), new Point(150, 95) }, dual.Reticles.Select(r => GraphicCalculations.GetCenterOfRectangle(r.BoundingBox)));

        // A repeat zone has one reticle. It is placed at image (150, 25) and then dragged 20
        // screen pixels right to (160, 25).
        Click(tool, 300, 150);
        Drag(tool, 300, 150, 320, 150);
        tool.CurrentShapeCreationState = ShapeCreationState.Off;
        var repeat = (MeasurementZone)tool.Shapes[1];
        Assert.Equal((2, 1), (repeat.Id, repeat.Reticles.Count));
        Assert.Equal(new Point(160, 25), GraphicCalculations.GetCenterOfRectangle(repeat.Reticles[0].BoundingBox));
        // Two zones now exist, the most DistanceSettings allows, so neither creation button is on
        // after leaving creation mode.
        Assert.False(buttons.CreateMeasurementZoneRepeat || buttons.CreateMeasurementZoneDual);
        Assert.True(buttons.AllowMoveShapes);
      }
    }

    [Fact]
    public void ButtonStatesFollowTheCreationModeSelectionAndMovingAll()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox);
        var sent = new List<ButtonsActiveState>();
        editor.OnButtonStateChangedAction = sent.Add;
        editor.Image = CodedImage();
        // buttons is read once and checked again after later changes. This works because the same
        // instance is passed each time, which the last assertion confirms.
        ButtonsActiveState buttons = sent.Last();
        Assert.True(buttons.CreateRectangle && buttons.CreateEllipse && buttons.CreatePolygon);
        editor.CurrentShapeCreationState = ShapeCreationState.Ellipse;
        Assert.False(buttons.CreateRectangle || buttons.CreatePolygon || buttons.SelectedShapeExists);
        // A click in ellipse mode creates an ellipse and leaves it selected, which turns
        // SelectedShapeExists on.
        Click(editor, 100, 150);
        Assert.True(buttons.CreateEllipse && buttons.SelectedShapeExists);
        editor.CurrentShapeCreationState = ShapeCreationState.Off;
        editor.AddRectangle(new Rectangle(150, 10, 20, 20), Color.Red);
        Assert.True(buttons.AllowMoveShapes);
        // Moving all shapes turns the creation buttons off.
        editor.MoveAllShapes = true;
        Assert.False(buttons.CreateRectangle || buttons.CreateEllipse);
        Assert.True(buttons.MoveAllShapes);
        Assert.Same(buttons, sent.Last());
      }
    }

    [Fact]
    public void ReportsTheColourUnderTheMouseFor32And8BitImages()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { Image = CodedImage() };
        var reports = new List<(Point, Color?)>();
        editor.OnMouseAction = (point, color) => reports.Add((point, color));
        // Screen (101, 151) is image (50.5, 25.5), truncated to (50, 25).
        Mouse(editor, "MouseMove", 101, 151, MouseButtons.None);
        Assert.Equal((new Point(50, 25), (Color?)Color.FromArgb(50, 25, 128)), reports.Last());
        // Beside the image the point is held on its edge.
        Mouse(editor, "MouseMove", 10, 20, MouseButtons.None);
        Assert.Equal((new Point(5, 0), (Color?)Color.FromArgb(5, 0, 128)), reports.Last());

        var grey = new Bitmap(200, 100, PixelFormat.Format8bppIndexed);
        BitmapData data = grey.LockBits(new Rectangle(0, 0, 200, 100), ImageLockMode.WriteOnly, grey.PixelFormat);
        // Each row holds its column index as the byte, so image pixel (50, 25) holds 50. The
        // 200-byte stride keeps every value below 256.
        byte[] row = Enumerable.Range(0, data.Stride).Select(x => (byte)x).ToArray();
        for (int y = 0; y < 100; y++)
          System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
        grey.UnlockBits(data);
        editor.Image = grey;
        Mouse(editor, "MouseMove", 101, 151, MouseButtons.None);
        // The 8-bit value 50 is reported as the grey (50, 50, 50).
        Assert.Equal((Color?)Color.FromArgb(50, 50, 50), reports.Last().Item2);

        editor.Image = new Bitmap(200, 100, PixelFormat.Format24bppRgb);
        Mouse(editor, "MouseMove", 101, 151, MouseButtons.None);
        // A 24-bit image reports no colour.
        Assert.Null(reports.Last().Item2);
      }
    }

    [Fact]
    public void RotationToggleTurnsTheNextImageAndNamesItsRotateFlipType()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { DefaultImageRotation = Rotation4.Rotation270 };
        // CurrentRotationIndex starts at the default rotation, Rotation270.
        Assert.Equal(RotateFlipType.Rotate270FlipNone, DrawingContext.RotateFlipTypeFromImageRotation(editor.CurrentRotationIndex));
        // Toggling goes from 270 to none and then to 90, and that rotation applies to the image
        // set next.
        editor.ToggleImageRotation();
        Assert.Equal(Rotation4.RotationNone, editor.CurrentRotationIndex);
        editor.ToggleImageRotation();
        editor.Image = CodedImage();
        // Turned 90 degrees clockwise: 100 x 200, fitted at 2 from x 100; screen (110, 20) shows
        // the turned pixel (5, 10), which was (10, 94).
        Assert.Equal(new Size(100, 200), editor.Image.Size);
        AssertColor(10, 94, 128, Paint(pictureBox).GetPixel(110, 20));
        editor.ToggleImageRotation();
        editor.ToggleImageRotation();
        // Two more toggles bring RotationToggleIndex back to 0.
        Assert.Equal(0, editor.RotationToggleIndex);
        Assert.Equal(RotateFlipType.Rotate180FlipNone, DrawingContext.RotateFlipTypeFromRotationIndex(2));
        // Index 7 gives no rotation.
        Assert.Equal(RotateFlipType.RotateNoneFlipNone, DrawingContext.RotateFlipTypeFromRotationIndex(7));

        // An image box turns with its image, regions of interest and processing area alike.
        var box = new ImageBox(new Rectangle(10, 20, 30, 40), null, Color.Red);
        box.RegionsOfInterest.Add(new ImageUI.Shapes.Rectangle(new Rectangle(15, 25, 5, 5), null, Color.Blue));
        // Turning a 200 x 100 image 90 degrees clockwise maps a box to x' = 100 - y - height and
        // y' = x, with width and height swapped. So (10, 20, 30, 40) becomes (40, 10, 40, 30).
        box.ApplyRotation(Rotation4.Rotation90, new Size(200, 100));
        Assert.Equal(new Rectangle(40, 10, 40, 30), box.BoundingBox);
        // The region of interest (15, 25, 5, 5) turns by the same rule: x' = 100 - 25 - 5 = 70 and
        // y' = 15.
        Assert.Equal(new Rectangle(70, 15, 5, 5), box.RegionsOfInterest[0].BoundingBox);
        // 270 counts as a lateral rotation; 180 does not.
        Assert.True(ImageAreaTransformation.IsLateralImageRotation(Rotation4.Rotation270));
        Assert.False(ImageAreaTransformation.IsLateralImageRotation(Rotation4.Rotation180));
      }
    }
  }
}
