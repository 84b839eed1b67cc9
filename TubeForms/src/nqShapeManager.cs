using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TubeBase;

namespace TubeForms
{
    /// <summary>
    /// The zones drawn over the reference image: one see-through panel for each shape, placed
    /// in ContainerControl in screen coordinates, coloured by its list and outlined in
    /// PanelForeColor. The panels follow the reference image up and down, and are hidden while
    /// the image is changed.
    /// </summary>
    public partial class nqShapeManager : Component
    {
        private readonly List<Panel> panels = new List<Panel>();
        private readonly List<int> panelTops = new List<int>();

        public Control ContainerControl { get; set; }

        public Color PanelForeColor { get; set; } = Color.Yellow;

        public void DeleteAllShapePanels()
        {
            foreach (Panel panel in panels)
                panel.Dispose();
            panels.Clear();
            panelTops.Clear();
        }

        /// <summary>
        /// The panels lie aShift pixels below where the shapes put them.
        /// </summary>
        public void RecalculateVerticalShapePosition(int aShift)
        {
            for (int i = 0; i < panels.Count; i++)
                panels[i].Top = panelTops[i] + aShift;
        }

        public void ShapesSetVisibleState(bool aVisible)
        {
            foreach (Panel panel in panels)
                panel.Visible = aVisible;
        }

        /// <summary>
        /// Replaces the panels by one for each shape of the lists, in the colour of its list
        /// (aColors[i] for aShapeLists[i]); aImageToScreen maps a copy of each shape from reference
        /// image to container coordinates, so the settings' shapes stay as they are.
        /// </summary>
        public void FromShapeList(List<List<nqShape>> aShapeLists, List<Color> aColors, Func<nqShape, nqShape> aImageToScreen)
        {
            DeleteAllShapePanels();
            for (int i = 0; i < aShapeLists.Count; i++)
            {
                if (aShapeLists[i] == null)
                    continue;
                foreach (nqShape shape in aShapeLists[i])
                {
                    nqShape screen = aImageToScreen(new nqShape { ShapeType = shape.ShapeType, Location = shape.Location, Size = shape.Size, PolygonPoints = new List<Point>(shape.PolygonPoints) });
                    AddShapePanel(new Rectangle(screen.Location, screen.Size), screen.ShapeType == nqShapeType.Polygon ? screen.PolygonPoints.ToArray() : null, aColors[i], screen.ShapeType == nqShapeType.Ellipse);
                }
            }
        }

        /// <summary>
        /// A panel over the shape's bounds in the container; a polygon (in container
        /// coordinates) or an ellipse cuts the panel to its outline.
        /// </summary>
        private void AddShapePanel(Rectangle aBounds, Point[] aPolygon, Color aColor, bool aEllipse = false)
        {
            var panel = new Panel { Bounds = aBounds, BackColor = aColor, ForeColor = PanelForeColor };
            var outline = new GraphicsPath();
            if (aPolygon != null && aPolygon.Length > 2)
            {
                Point[] points = System.Array.ConvertAll(aPolygon, p => new Point(p.X - aBounds.X, p.Y - aBounds.Y));
                outline.AddPolygon(points);
                panel.Region = new Region(outline);
            }
            else if (aEllipse)
            {
                outline.AddEllipse(0, 0, aBounds.Width - 1, aBounds.Height - 1);
                panel.Region = new Region(outline);
            }
            else
                outline.AddRectangle(new Rectangle(0, 0, aBounds.Width - 1, aBounds.Height - 1));
            panel.Paint += (sender, e) => { using (var pen = new Pen(panel.ForeColor)) e.Graphics.DrawPath(pen, outline); };
            panel.Disposed += (sender, e) => outline.Dispose();
            panels.Add(panel);
            panelTops.Add(aBounds.Top);
            ContainerControl?.Controls.Add(panel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DeleteAllShapePanels();
            base.Dispose(disposing);
        }
    }
}
