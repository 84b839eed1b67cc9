using System.IO;

namespace Brilato.Pdf
{
    /// <summary>
    /// A PDF document (over PDFsharp's), saved into a stream the caller keeps open.
    /// </summary>
    public class PdfDocument
    {
        private readonly PdfSharp.Pdf.PdfDocument document = new PdfSharp.Pdf.PdfDocument();

        /// <summary>
        /// Writes the document as a PDF file; a document without pages gets one blank page, as a
        /// PDF file holds at least one.
        /// </summary>
        public void SaveToStream(Stream aStream)
        {
            if (document.PageCount == 0)
                document.AddPage();
            document.Save(aStream, false);
        }
    }
}
