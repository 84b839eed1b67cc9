using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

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
        /// A panel over the shape's bounds in the container; a polygon (in container
        /// coordinates) cuts the panel to its outline.
        /// </summary>
        private void AddShapePanel(Rectangle aBounds, Point[] aPolygon, Color aColor)
        {
            var panel = new Panel { Bounds = aBounds, BackColor = aColor, ForeColor = PanelForeColor };
            var outline = new GraphicsPath();
            if (aPolygon != null && aPolygon.Length > 2)
            {
                Point[] points = System.Array.ConvertAll(aPolygon, p => new Point(p.X - aBounds.X, p.Y - aBounds.Y));
                outline.AddPolygon(points);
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
