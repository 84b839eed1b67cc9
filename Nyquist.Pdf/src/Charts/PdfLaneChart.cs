using System;
using System.Drawing;
using System.Globalization;
using PdfSharp.Drawing;

namespace Nyquist.Pdf.Charts
{
    /// <summary>
    /// A chart of lanes side by side on a PDF page: one column per lane, one row per entry, the
    /// lane numbers above the columns and a frame around them. A derived chart draws its content
    /// in DrawPageContent with AddSymbol and AddLinePatternFilledRectangle. Positions and sizes
    /// are PDF points; symbol sizes are millimetres.
    /// </summary>
    public abstract class PdfLaneChart
    {
        private const double PointsPerMm = 72 / 25.4;
        private const double LaneNumberFontSize = 7;

        protected int lanesCount;
        protected int entriesCount;
        /// <summary>
        /// Width of one lane column.
        /// </summary>
        protected double laneSpace;
        private readonly double height;

        protected PdfLaneChart(PdfPage page, double posX, double posY, double width, double height, int lanesCount, int entriesCount)
        {
            this.lanesCount = lanesCount;
            this.entriesCount = entriesCount;
            this.height = height;
            PageOffset = new XPoint(posX, posY);
            laneSpace = lanesCount > 0 ? width / lanesCount : width;
            EntryHeight = entriesCount > 0 ? height / entriesCount : height;
            page.Add(this);
        }

        /// <summary>
        /// Top left corner of the chart on the page.
        /// </summary>
        protected XPoint PageOffset { get; }

        /// <summary>
        /// Height of one entry row.
        /// </summary>
        protected double EntryHeight { get; }

        protected abstract void DrawPageContent(PdfPage pdfPage);

        internal void Draw(PdfPage pdfPage)
        {
            XGraphics graphics = pdfPage.Graphics;
            XFont font = new XFont("Arial", LaneNumberFontSize);
            XPen framePen = new XPen(XColors.Black, 0.5);
            DrawPageContent(pdfPage);
            for (int laneIndex = 0; laneIndex < lanesCount; laneIndex++)
            {
                double x = PageOffset.X + laneIndex * laneSpace;
                graphics.DrawString((laneIndex + 1).ToString(CultureInfo.InvariantCulture), font, XBrushes.Black,
                    new XRect(x, PageOffset.Y - 2 * LaneNumberFontSize, laneSpace, 2 * LaneNumberFontSize), XStringFormats.Center);
                graphics.DrawRectangle(framePen, x, PageOffset.Y, laneSpace, height);
            }
        }

        /// <summary>
        /// Draws a round symbol in the middle of the cell of a lane and an entry, at most as wide
        /// as the lane less the space on both sides.
        /// </summary>
        protected void AddSymbol(PdfPage pdfPage, int laneIndex, int entryIndex, float symbolSizeMm, float symbolSpaceMm, Color color, bool filled)
        {
            double size = Math.Min(symbolSizeMm * PointsPerMm, laneSpace - 2 * symbolSpaceMm * PointsPerMm);
            if (size <= 0)
                return;
            XRect rect = new XRect(PageOffset.X + (laneIndex + 0.5) * laneSpace - size / 2,
                PageOffset.Y + (entryIndex + 0.5) * EntryHeight - size / 2, size, size);
            if (filled)
                pdfPage.Graphics.DrawEllipse(new XSolidBrush(ToXColor(color)), rect);
            else
                pdfPage.Graphics.DrawEllipse(new XPen(ToXColor(color), 0.5), rect);
        }

        /// <summary>
        /// Draws a rectangle hatched with diagonal lines that lie linePatternStepWidth points apart
        /// along its width.
        /// </summary>
        protected void AddLinePatternFilledRectangle(PdfPage pdfPage, RectangleF rect, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            XGraphics graphics = pdfPage.Graphics;
            XPen pen = new XPen(ToXColor(borderColor), borderWidth);
            XRect area = new XRect(rect.X, rect.Y, rect.Width, rect.Height);
            XGraphicsState state = graphics.Save();
            graphics.IntersectClip(area);
            for (double x = area.Left - area.Height; x < area.Right; x += Math.Max(1, linePatternStepWidth))
                graphics.DrawLine(pen, x, area.Bottom, x + area.Height, area.Top);
            graphics.Restore(state);
            graphics.DrawRectangle(pen, area);
        }

        private static XColor ToXColor(Color color)
        {
            return XColor.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
