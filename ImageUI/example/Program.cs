using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ImageUI;

namespace ImageUIExample
{
  /// <summary>
  /// Example of the mask editor on a generated image: pick a shape, drag (or click) on the image to
  /// draw it, Accept; in Select mode click a shape to select it, drag it or its grips to change it,
  /// Delete removes it; the wheel zooms, dragging the image or its edge arrows moves the view.
  /// </summary>
  static class Program
  {
    [STAThread]
    static void Main()
    {
      var form = new Form { Text = "ImageUI example: mask editor", ClientSize = new Size(800, 560), KeyPreview = true };
      var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
      var status = new Label { Dock = DockStyle.Bottom, Height = 20 };
      var pictureBox = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.DimGray };
      form.Controls.Add(pictureBox);
      form.Controls.Add(tools);
      form.Controls.Add(status);

      var editor = new DrawingContextFormsMaskEditor(pictureBox);
      Button Tool(string text, Action action)
      {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (s, e) => action();
        tools.Controls.Add(button);
        return button;
      }
      Tool("Select", () => editor.CurrentShapeCreationState = ShapeCreationState.Off);
      Button rectangle = Tool("Rectangle", () => editor.CurrentShapeCreationState = ShapeCreationState.Rectangle);
      Button ellipse = Tool("Ellipse", () => editor.CurrentShapeCreationState = ShapeCreationState.Ellipse);
      Button polygon = Tool("Polygon", () => editor.CurrentShapeCreationState = ShapeCreationState.Polygon);
      Tool("Accept", () => editor.AcceptCreatedShape());
      Button delete = Tool("Delete", () => editor.DeleteShape());
      Tool("Fit", () => editor.Zoom(null));
      Button zoomOut = Tool("Zoom out", () => editor.Zoom(true));
      Tool("Zoom in", () => editor.Zoom(false));
      form.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) editor.DeleteShape(); };

      editor.OnButtonStateChangedAction = state =>
      {
        rectangle.Enabled = state.CreateRectangle;
        ellipse.Enabled = state.CreateEllipse;
        polygon.Enabled = state.CreatePolygon;
        delete.Enabled = state.SelectedShapeExists;
        zoomOut.Enabled = state.CanZoomOut;
      };
      editor.OnMouseAction = (point, color) => status.Text = $"image point {point.X}, {point.Y}   colour {color}   shapes {editor.Shapes.Count}";
      editor.Image = GenerateImage();
      editor.AddEllipse(new Rectangle(420, 260, 120, 80), Color.Orange);
      Application.Run(form);
    }

    /// <summary>
    /// A 640 x 480 colour gradient with a grid every 40 pixels and a few discs.
    /// </summary>
    static Bitmap GenerateImage()
    {
      var image = new Bitmap(640, 480);
      using (Graphics g = Graphics.FromImage(image))
      using (var gradient = new LinearGradientBrush(new Rectangle(0, 0, 640, 480), Color.SteelBlue, Color.Khaki, 30f))
      {
        g.FillRectangle(gradient, 0, 0, 640, 480);
        for (int i = 0; i <= 640; i += 40)
        {
          g.DrawLine(Pens.White, i, 0, i, 480);
          g.DrawLine(Pens.White, 0, i, 640, i);
        }
        g.FillEllipse(Brushes.DarkRed, 80, 80, 120, 120);
        g.FillEllipse(Brushes.DarkGreen, 300, 120, 60, 60);
        g.DrawString("ImageUI", SystemFonts.DefaultFont, Brushes.Black, 20, 440);
      }
      return image;
    }
  }
}
