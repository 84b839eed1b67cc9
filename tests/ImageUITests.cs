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
  }
}
