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
  /// <summary>
  /// The WinForms drawing side of ImageUI on a PictureBox in a form: painted through DrawToBitmap,
  /// mouse events through the drawing context's protected handlers. The test image codes its own
  /// coordinates (red = x, green = y), so a painted pixel tells which image pixel it shows. At the
  /// fitted zoom of 2 the 200 x 100 image fills screen (0, 100)-(400, 300) of the 400 x 400 box.
  /// </summary>
  public class ImageUITests
  {
    static Form Host(out PictureBox pictureBox)
    {
      var form = new Form { ClientSize = new Size(500, 450) };
      pictureBox = new PictureBox { Location = new Point(20, 10), Size = new Size(400, 400) };
      form.Controls.Add(pictureBox);
      return form;
    }

    static Bitmap CodedImage(int width = 200, int height = 100)
    {
      var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
          image.SetPixel(x, y, Color.FromArgb(x, y, 128));
      return image;
    }

    static Bitmap Paint(PictureBox pictureBox)
    {
      var bitmap = new Bitmap(pictureBox.Width, pictureBox.Height);
      pictureBox.DrawToBitmap(bitmap, new Rectangle(Point.Empty, pictureBox.Size));
      return bitmap;
    }

    static void Mouse(DrawingContextForms context, string handler, int x, int y, MouseButtons button = MouseButtons.Left)
    {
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
      Mouse(context, "MouseDown", x1, y1);
      Mouse(context, "MouseMove", (x1 + x2) / 2, (y1 + y2) / 2);
      Mouse(context, "MouseMove", x2, y2);
      Mouse(context, "MouseUp", x2, y2);
    }

    static void Wheel(Form form, int delta)
    {
      typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta) });
    }

    static void AssertColor(int r, int g, int b, Color actual, int tolerance = 3)
    {
      Assert.True(Math.Abs(actual.R - r) <= tolerance && Math.Abs(actual.G - g) <= tolerance && Math.Abs(actual.B - b) <= tolerance,
        $"expected ({r}, {g}, {b}), painted {actual}");
    }

    [Fact]
    public void ShowsTheImageRotatedAndFittedWithTheOverlayAtSeventyPercent()
    {
      using (Host(out PictureBox pictureBox))
      {
        var editor = new DrawingContextFormsMaskEditor(pictureBox) { DefaultImageRotation = Rotation4.Rotation90 };
        editor.Image = CodedImage();
        Assert.Equal(new Size(100, 200), editor.Image.Size);
        // Turned clockwise and fitted at 2: 200 x 400 at x 100; screen (150, 20) shows the turned
        // pixel (25, 10), which was (10, 74).
        Color besideImage;
        using (Bitmap painted = Paint(pictureBox))
        {
          AssertColor(10, 74, 128, painted.GetPixel(150, 20));
          besideImage = painted.GetPixel(50, 20);
        }

        var overlay = new Bitmap(100, 200);
        using (Graphics g = Graphics.FromImage(overlay))
          g.Clear(Color.Lime);
        editor.Overlay = overlay;
        using (Bitmap painted = Paint(pictureBox))
        {
          AssertColor((int)(0.3 * 10), (int)(0.3 * 74 + 0.7 * 255), (int)(0.3 * 128), painted.GetPixel(150, 20));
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
        editor.OnButtonStateChangedAction = s => states.Add(s.CanZoomOut);
        editor.Image = CodedImage();
        Assert.False(states.Last());
        editor.AddRectangle(new Rectangle(140, 60, 20, 20), Color.Yellow);
        editor.Shapes[0].IsSelected = true;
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

        Wheel(form, -120);
        Assert.False(states.Last());
        AssertColor(50, 25, 128, Paint(pictureBox).GetPixel(100, 150));
        Wheel(form, 120);
        Assert.True(states.Last());

        editor.UnselectAllShapes();
        editor.Zoom(null);
        editor.Zoom(false);
        AssertColor(33, 3, 128, Paint(pictureBox).GetPixel(1, 60));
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
        editor.Zoom(false);
        editor.Zoom(false);
        // Zoom 4.5: 89 x 89 image pixels from (56, 6); more image lies beyond every edge.
        AssertColor(56 + 44, 6 + 44, 128, Paint(pictureBox).GetPixel(200, 200));

        Drag(editor, 200, 200, 290, 245);
        AssertColor(36 + 44, 0 + 44, 128, Paint(pictureBox).GetPixel(200, 200));

        // The bottom arrow scrolls down by half a view, the left arrow to the left edge.
        Click(editor, 200, 370);
        Paint(pictureBox).Dispose();
        Click(editor, 30, 200);
        AssertColor(0 + 44, 11 + 44, 128, Paint(pictureBox).GetPixel(200, 200));
        Click(editor, 200, 30);
        AssertColor(0 + 44, 0 + 44, 128, Paint(pictureBox).GetPixel(200, 200));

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
        var zoom = new ZoomProvider(editor, new Size(400, 400));
        Assert.Equal(new Rectangle(0, 100, 400, 200), zoom.ZoomRectangleScreen);
        Assert.Equal(new Point(60, 140), zoom.ImageToScreenConversion(new Point(30, 20), true));
        Assert.Equal(new Point(30, 20), zoom.ScreenToImageConversion(new Point(61, 141), true, true));
        Assert.Equal(new Point(2, 0), zoom.ScreenToImageConversion(new Point(5, 5), true, true));

        zoom.Zoom(false, new Point(100, 50));
        Assert.Equal(new Rectangle(33, 0, 134, 100), zoom.ImageRectangleZoomed);
        for (int x = 33; x < 167; x += 7)
          Assert.Equal(new Point(x, 42), zoom.ScreenToImageConversion(zoom.ImageToScreenConversion(new Point(x, 42), true), true, false));
        Assert.Equal(new Rectangle(21, 50 + 30, 30, 15), zoom.GetScaledRectangle(new Rectangle(40, 10, 10, 5)));
        Assert.Equal(10, zoom.ScreenToImageMapping(30));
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
        editor.OnAfterShapeAdded = added.Add;
        editor.OnBeforeShapeRemoved = removed.Add;

        editor.CurrentShapeCreationState = ShapeCreationState.Rectangle;
        Drag(editor, 20, 120, 100, 180);
        Assert.Empty(added);
        // The next press accepts the rectangle being created; a click alone makes one of 60 x 60.
        Click(editor, 300, 250);
        Assert.Equal(new Rectangle(10, 10, 40, 30), added.Single().BoundingBox);
        editor.CurrentShapeCreationState = ShapeCreationState.Ellipse;
        Assert.Equal(new Rectangle(120, 45, 60, 60), added[1].BoundingBox);
        Drag(editor, 200, 120, 240, 160);
        editor.CurrentShapeCreationState = ShapeCreationState.Polygon;
        Assert.Equal(new Rectangle(100, 10, 20, 20), Assert.IsType<Ellipse>(added[2]).BoundingBox);

        Click(editor, 20, 280);
        Click(editor, 100, 280);
        Click(editor, 60, 220);
        Click(editor, 140, 260);
        // Delete in creation mode takes the selected point, the one added last.
        editor.DeleteShape();
        editor.AcceptCreatedShape();
        Assert.Equal(new[] { new Point(10, 90), new Point(50, 90), new Point(30, 60) }, added[3].Points);
        Assert.Equal(4, editor.Shapes.Count);
        // Accepted masks are yellow at the creation alpha 160 over the image, here pixel (30, 80).
        AssertColor(160 + 30 * 95 / 255, 160 + 80 * 95 / 255, 128 * 95 / 255, Paint(pictureBox).GetPixel(60, 260));

        editor.CurrentShapeCreationState = ShapeCreationState.Off;
        Click(editor, 60, 150);
        editor.DeleteShape();
        Assert.Same(added[0], removed.Single());
        Assert.Equal(3, editor.Shapes.Count);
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
        Assert.Empty(editor.GetHitShape(new Point(101, 21)));
        Assert.Equal(new[] { line }, editor.GetHitShape(new Point(35, 88)));
        Assert.Equal(new[] { editor.Shapes[4] }, editor.GetHitShape(new Point(120, 80)));
        AssertColor(255, 0, 0, Paint(pictureBox).GetPixel(80, 170));

        var selections = new List<int>();
        editor.OnSelectionStateChanged = (id, code) => selections.Add(id);
        Click(editor, 80, 170);
        Assert.True(rectangle.IsSelected);
        Assert.Single(selections);
        Drag(editor, 80, 170, 100, 190);
        Assert.Equal(new Rectangle(30, 30, 40, 30), rectangle.BoundingBox);
        // The bottom right grip, dragged 10 image pixels further.
        Drag(editor, 140, 220, 160, 240);
        Assert.Equal(new Rectangle(30, 30, 50, 40), rectangle.BoundingBox);
        AssertColor(255, 0, 0, Paint(pictureBox).GetPixel(150, 190));

        // All shapes move together, each only as far as the image lets it (the line by 5).
        editor.MoveAllShapes = true;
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
      Assert.True(u.HitTest(new Point(5, 10)));
      Assert.True(u.HitTest(new Point(25, 25)));
      Assert.False(u.HitTest(new Point(15, 10)));
      Assert.False(u.HitTest(new Point(40, 10)));
      Assert.False(new Polygon(new List<Point> { new Point(0, 0), new Point(30, 30) }, null, Color.Red).HitTest(new Point(15, 15)));
    }
  }
}
