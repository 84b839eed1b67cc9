/*
 * Builds a PDF report of a roll with PdfSharp and saves it in the temporary folder.
 * CreatePdfReport first derives a file-safe name and the number of lanes to show. It then sets up
 * PdfRollDefectHistoryChart on the area below ChartTop of the page made by Nyquist.Pdf.PdfPage and
 * renders it. After that it opens the same page again in append mode to write the title, the
 * counter lines and the per-lane defective label counts above the chart. The report's own words
 * come from WordsOf, and the counter names come from UserMessages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TubePDFHistory;
using TubeResources;

namespace TubeRollHistory
{
    /// <summary>
    /// The language of the report's own words; the counters are named by UserMessages in its
    /// culture.
    /// </summary>
    public enum PdfTextLanguage
    {
        /// <summary>
        /// WordsOf returns the English words for any value.
        /// </summary>
        English
    }

    /// <summary>
    /// The report of a roll as a PDF: job, roll number and date, the roll's counters, each
    /// lane's defective labels, and the roll's chart (defects, lanes and inspection switched
    /// off). Text is written in the WinAnsi encoding, which the Latin scripts need only.
    /// </summary>
    public static class nqPdfReportCreator
    {
        /// <summary>
        /// Margin in points on the left, right and bottom of the page.
        /// </summary>
        private const double Left = 50;
        /// <summary>
        /// The header text ends above this y: the last counter line sits at 80 + 13 × 10 = 210, the
        /// lane caption at 224 and the lane counts from 226 to 234.
        /// </summary>
        private const double ChartTop = 250;

        private class Words
        {
            public string Title, Job, Roll, Date, Lane, MeasurementDefects;
        }

        private static Words WordsOf(PdfTextLanguage aLanguage)
        {
            return new Words { Title = "Roll report", Job = "Job", Roll = "Roll", Date = "Date", Lane = "Lane", MeasurementDefects = "Measurement defects" };
        }

        /// <summary>
        /// Writes the report into the temporary folder and returns its path.
        /// </summary>
        public static string CreatePdfReport(PdfRollDefectHistory aHistory, string aJobName, string aRollNumber, PdfTextLanguage aLanguage)
        {
            Words words = WordsOf(aLanguage);
            // Each character not allowed in a file name becomes '_', so job "A/B:1" gives "A_B_1";
            // the roll number goes into the name unchanged.
            string safeJobName = new string(aJobName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string path = Path.Combine(Path.GetTempPath(), string.Format(CultureInfo.InvariantCulture, "RollReport_{0}_{1}_{2:yyyyMMdd_HHmmss}.pdf",
                safeJobName, aRollNumber, DateTime.Now));
            // One past the highest lane with any label counted, and at least 1: counts at lanes 0
            // to 4 of 8 give 5. With no counts at all, LastOrDefault returns 0, which gives 1.
            int lanes = Math.Max(1, Enumerable.Range(0, aHistory.MaxNumberOfLanes).LastOrDefault(lane => aHistory.GetLabelCounterOfLane(lane) > 0) + 1);

            using (var document = new PdfDocument())
            {
                document.Info.Title = words.Title + " " + aJobName + " " + aRollNumber;
                // Pages[0] below relies on this wrapper having added the page to the document.
                var page = new Nyquist.Pdf.PdfPage(document);
                double width = document.Pages[0].Width.Point - 2 * Left;
                new PdfRollDefectHistoryChart(page, Left, ChartTop, width, document.Pages[0].Height.Point - ChartTop - Left, lanes, aHistory);
                // Rendered before the XGraphics below opens the page, so the header text is
                // appended after the chart content.
                page.DrawContent();

                using (XGraphics graphics = XGraphics.FromPdfPage(document.Pages[0], XGraphicsPdfPageOptions.Append))
                {
                    var options = new XPdfFontOptions(PdfFontEncoding.WinAnsi);
                    var title = new XFont("Arial", 16, XFontStyleEx.Bold, options);
                    var text = new XFont("Arial", 10, XFontStyleEx.Regular, options);
                    var small = new XFont("Arial", 6, XFontStyleEx.Regular, options);
                    graphics.DrawString(words.Title, title, XBrushes.Black, Left, 50);
                    string[] lines =
                    {
                        words.Job + ": " + aJobName,
                        words.Roll + ": " + aRollNumber,
                        words.Date + ": " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture),
                        "",
                        UserMessages.TOTAL_REPEATS + ": " + aHistory.RepeatCounterTotal,
                        UserMessages.DEFECTIVE_REPEATS + ": " + aHistory.DefectiveRepeatCounterTotal,
                        UserMessages.GOOD_REPEATS + ": " + aHistory.GoodRepeatCounterTotal,
                        UserMessages.TOTAL_LABELS + ": " + aHistory.LabelCounterTotal,
                        UserMessages.DEFECTIVE_LABELS + ": " + aHistory.DefectiveLabelCounterTotal,
                        UserMessages.GOOD_LABELS + ": " + aHistory.GoodLabelCounterTotal,
                        words.MeasurementDefects + ": " + aHistory.MeasurementDefectCounter,
                    };
                    for (int i = 0; i < lines.Length; i++)
                        graphics.DrawString(lines[i], text, XBrushes.Black, Left, 80 + 13 * i);

                    // Each lane's defective labels over its lane number.
                    double laneWidth = width / lanes;
                    graphics.DrawString(UserMessages.DEFECTIVE_LABELS + " / " + words.Lane, small, XBrushes.Black, Left, ChartTop - 26);
                    // Each count is centred in its lane's column: a width of 495 over 5 lanes
                    // gives 99 points each, with lane 2 starting at 50 + 198 = 248.
                    for (int lane = 0; lane < lanes; lane++)
                        graphics.DrawString(aHistory.GetDefectiveLabelCounterOfLane(lane).ToString(CultureInfo.InvariantCulture), small, XBrushes.Black,
                            new XRect(Left + lane * laneWidth, ChartTop - 24, laneWidth, 8), XStringFormats.Center);
                }
                document.Save(path);
            }
            return path;
        }
    }
}
