using System.Collections.Generic;
using PdfSharp.Drawing;

namespace Nyquist.Pdf
{
    /// <summary>
    /// A page of a PDF document with the content elements placed on it. Each element registers
    /// itself when it is created; DrawContent draws them in that order. Coordinates are PDF
    /// points from the top left corner of the page.
    /// </summary>
    public class PdfPage
    {
        private readonly List<Charts.PdfLaneChart> contents = new List<Charts.PdfLaneChart>();

        static PdfPage()
        {
            FontResolver.Install();
        }

        public PdfPage(PdfSharp.Pdf.PdfDocument document)
        {
            Page = document.AddPage();
        }

        internal PdfSharp.Pdf.PdfPage Page { get; }

        /// <summary>
        /// The drawing surface of the page while DrawContent runs.
        /// </summary>
        internal XGraphics Graphics { get; private set; }

        internal void Add(Charts.PdfLaneChart content)
        {
            contents.Add(content);
        }

        public void DrawContent()
        {
            using (XGraphics graphics = XGraphics.FromPdfPage(Page))
            {
                Graphics = graphics;
                foreach (Charts.PdfLaneChart content in contents)
                    content.Draw(this);
                Graphics = null;
            }
        }
    }
}
