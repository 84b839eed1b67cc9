/*
 * Draws a lane chart of an old_PdfRollDefectHistory on a PDF page, with two drawing routines.
 * DrawPageContent_old, the one the DrawPageContent override calls, reads cell states through
 * GetRollDefectIntervals and Get. DrawPageContent_new reads per-line bitmasks through
 * GetInspectionDisabledIntervals, GetLaneDisabledIntervals and GetImageDefects. Both hatch
 * inspection-off label lines across all lanes, then lane-off runs per lane, then place a symbol in
 * each marked lane cell, turning intervals into rectangles from PageOffset, laneSpace and
 * EntryHeight.
 */
using System.Drawing;
using Nyquist.Pdf.Charts;
using TubeRollHistory;

namespace TubePDFHistory
{
    public class old_PdfRollDefectHistoryChart : PdfLaneChart
    {
        internal old_PdfRollDefectHistory rollDefectHistory;

        /// <summary>
        /// The history must not be null, because its LabelLineCounter is read for the base call
        /// before the body runs.
        /// </summary>
        public old_PdfRollDefectHistoryChart(Nyquist.Pdf.PdfPage aPage, double aPosX, double aPosY,
            double aWidth, double aHeight, int aLanesCount, old_PdfRollDefectHistory aRollDefectHistory)
            : base(aPage, aPosX, aPosY, aWidth, aHeight, aLanesCount, aRollDefectHistory.LabelLineCounter)
        {
            rollDefectHistory = aRollDefectHistory;
        }

        /// <summary>
        /// The override picks DrawPageContent_old; DrawPageContent_new is protected and is not
        /// called within this class.
        /// </summary>
        protected override void DrawPageContent(Nyquist.Pdf.PdfPage pdfPage)
        {
            DrawPageContent_old(pdfPage);
        }

        protected void DrawPageContent_old(Nyquist.Pdf.PdfPage pdfPage)
        {
            Color defectColor = Color.Black;
            Color inspectionOffColor = Color.LightGreen;
            float symbolSpaceMm = 0.25f;
            float symbolSizeMm = 3.0f;

            if (rollDefectHistory != null)
            {
                // Global inspection-off runs are taken from lane 0's cells only and drawn across
                // every lane.
                TubeRollHistory.nqRollInterval[] inspectionIntervals = rollDefectHistory.GetRollDefectIntervals(nqRollDefectTypes.InspectionDisabled, 0);
                foreach (var inspectionInterval in inspectionIntervals)
                    AddInspectionDisabledRectangle(pdfPage, inspectionInterval, Color.Black, 0.25, 10);

                for (int laneIndex = 0; laneIndex < lanesCount; laneIndex++) {
                    // Each lane's LaneDisabled runs become hatched segments in that lane's column.
                    TubeRollHistory.nqRollInterval[] laneIntervals = rollDefectHistory.GetRollDefectIntervals(nqRollDefectTypes.LaneDisabled, laneIndex);
                    foreach (var laneInterval in laneIntervals)
                        AddLaneDisabledRectangle(pdfPage, laneIndex, laneInterval, Color.Black, 0.25, 10);
                }
                // One Get call per entry and lane, so drawing costs entriesCount × lanesCount
                // lookups; each cell marked Defect gets a symbol.
                for (int i = 0; i < entriesCount; i++)
                {
                    for (int laneIndex = 0; laneIndex < lanesCount; laneIndex++)
                    {
                        if (rollDefectHistory.Get(i, laneIndex) == nqRollDefectTypes.Defect)
                            AddSymbol(pdfPage, laneIndex, i, symbolSizeMm, symbolSpaceMm, defectColor, true);
                    }
                }
            }
        }

        /// <summary>
        /// Same order of rectangles and symbols as DrawPageContent_old, but the intervals come from
        /// the history's inspection-off bits, and lane n's symbols come from bit n of
        /// GetImageDefects.
        /// </summary>
        protected void DrawPageContent_new(Nyquist.Pdf.PdfPage pdfPage)
        {
            Color defectColor = Color.Black;
            Color inspectionOffColor = Color.LightGreen;
            float symbolSpaceMm = 0.25f;
            float symbolSizeMm = 3.0f;

            if (rollDefectHistory != null)
            {
                TubeRollHistory.nqRollInterval[] inspectionIntervals = rollDefectHistory.GetInspectionDisabledIntervals();
                foreach (var inspectionInterval in inspectionIntervals)
                    AddInspectionDisabledRectangle(pdfPage, inspectionInterval, Color.Black, 0.25, 10);

                for (int laneIndex = 0; laneIndex < lanesCount; laneIndex++) {
                    TubeRollHistory.nqRollInterval[] laneIntervals = rollDefectHistory.GetLaneDisabledIntervals(laneIndex);
                    foreach (var laneInterval in laneIntervals)
                        AddLaneDisabledRectangle(pdfPage, laneIndex, laneInterval, Color.Black, 0.25, 10);
                }
                for (int i = 0; i < entriesCount; i++)
                {
                    uint imageDefects = rollDefectHistory.GetImageDefects(i);
                    uint imageLaneMask = 1u;
                    for (int laneIndex = 0; laneIndex < lanesCount; laneIndex++)
                    {
                        if ((imageDefects & imageLaneMask) != 0)
                            AddSymbol(pdfPage, laneIndex, i, symbolSizeMm, symbolSpaceMm, defectColor, true);
                        imageLaneMask <<= 1;
                    }
                }
            }
        }

        private void AddLaneDisabledRectangle(Nyquist.Pdf.PdfPage pdfPage, int laneID,
            TubeRollHistory.nqRollInterval laneDisabledInterval, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            // An interval with Start 2 and Length 5 maps to y = PageOffset.Y + 2·EntryHeight and a
            // height of 5·EntryHeight, one laneSpace wide.
            RectangleF rect = new RectangleF((float)(PageOffset.X + laneID * laneSpace), 
                (float)(PageOffset.Y + laneDisabledInterval.Start * EntryHeight), (float)laneSpace, 
                (float)(laneDisabledInterval.Length * EntryHeight));
            AddLinePatternFilledRectangle(pdfPage, rect, borderColor, borderWidth, linePatternStepWidth);
        }

        private void AddInspectionDisabledRectangle(Nyquist.Pdf.PdfPage pdfPage, 
            TubeRollHistory.nqRollInterval inspectionDisabledInterval, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            // Same vertical mapping, but from PageOffset.X across lanesCount × laneSpace, so it
            // covers every lane.
            RectangleF rect = new RectangleF((float)PageOffset.X, (float)(PageOffset.Y + inspectionDisabledInterval.Start * EntryHeight),
                (float)(lanesCount * laneSpace),
                (float)(inspectionDisabledInterval.Length * EntryHeight));
            AddLinePatternFilledRectangle(pdfPage, rect, borderColor, borderWidth, linePatternStepWidth);
        }
    }
}
