/*
 * Draws a roll's defect history as a lane chart on a PDF page. It hatches the label lines where
 * inspection was globally off and the runs where single lanes were off, then puts a symbol in
 * every lane cell whose defect bit is set. All drawing reads the per-line bitmasks of the
 * PdfRollDefectHistory in rollDefectHistory, through its interval getters and GetImageDefects.
 * Label-line intervals become page rectangles through the base chart's PageOffset, laneSpace and
 * EntryHeight.
 */
using System.Drawing;

namespace TubePDFHistory
{
    public class PdfRollDefectHistoryChart : Nyquist.Pdf.Charts.PdfLaneChart
    {
        internal TubeRollHistory.PdfRollDefectHistory rollDefectHistory;

        /// <summary>
        /// The history must not be null here, because its LabelLineCounter is read for the base
        /// call before the body runs; that count is what the base chart receives.
        /// </summary>
        public PdfRollDefectHistoryChart(Nyquist.Pdf.PdfPage aPage, double aPosX, double aPosY,
            double aWidth, double aHeight, int aLanesCount, TubeRollHistory.PdfRollDefectHistory aRollDefectHistory)
            : base(aPage, aPosX, aPosY, aWidth, aHeight, aLanesCount, aRollDefectHistory.LabelLineCounter)
        {
            rollDefectHistory = aRollDefectHistory;
        }

        protected override void DrawPageContent(Nyquist.Pdf.PdfPage pdfPage)
        {
            Color defectColor = Color.Black;
            Color inspectionOffColor = Color.LightGreen;
            float symbolSpaceMm = 0.25f;
            float symbolSizeMm = 3.0f;

            if (rollDefectHistory != null)
            {
                // Each interval is a run of label lines whose global inspection bit is clear, and
                // its rectangle spans every lane.
                TubeRollHistory.nqRollInterval[] inspectionIntervals = rollDefectHistory.GetInspectionDisabledIntervals();
                foreach (var inspectionInterval in inspectionIntervals)
                    AddInspectionDisabledRectangle(pdfPage, inspectionInterval, Color.Black, 0.25, 10);

                // Lane n's runs come from bit n of the same per-line inspection-off mask, giving
                // one hatched column segment per run.
                for (int laneIndex = 0; laneIndex < lanesCount; laneIndex++) {
                    TubeRollHistory.nqRollInterval[] laneIntervals = rollDefectHistory.GetLaneDisabledIntervals(laneIndex);
                    foreach (var laneInterval in laneIntervals)
                        AddLaneDisabledRectangle(pdfPage, laneIndex, laneInterval, Color.Black, 0.25, 10);
                }
                // i is both the chart entry and the label line. Bit n of GetImageDefects(i) marks
                // lane n, so the mask walks up from bit 0 with the lane index; a mask of 0x5 puts
                // symbols in lanes 0 and 2.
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
            // Interval Start 4, Stop 6 has Length 3: the rectangle sits at PageOffset.Y +
            // 4·EntryHeight, is 3·EntryHeight tall, and is one laneSpace wide at lane laneID's x
            // offset.
            RectangleF rect = new RectangleF((float)(PageOffset.X + laneID * laneSpace), 
                (float)(PageOffset.Y + laneDisabledInterval.Start * EntryHeight), (float)laneSpace, 
                (float)(laneDisabledInterval.Length * EntryHeight));
            AddLinePatternFilledRectangle(pdfPage, rect, borderColor, borderWidth, linePatternStepWidth);
        }

        private void AddInspectionDisabledRectangle(Nyquist.Pdf.PdfPage pdfPage, 
            TubeRollHistory.nqRollInterval inspectionDisabledInterval, Color borderColor, double borderWidth, int linePatternStepWidth)
        {
            // Same vertical placement, but it runs from PageOffset.X across lanesCount ×
            // laneSpace, so it covers every lane.
            RectangleF rect = new RectangleF((float)PageOffset.X, (float)(PageOffset.Y + inspectionDisabledInterval.Start * EntryHeight),
                (float)(lanesCount * laneSpace),
                (float)(inspectionDisabledInterval.Length * EntryHeight));
            AddLinePatternFilledRectangle(pdfPage, rect, borderColor, borderWidth, linePatternStepWidth);
        }
    }
}
