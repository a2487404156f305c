// Stand-in for DevExpress.Pdf (not served by any registry): only the types that the project's files call.
// Page count and appending go to iTextSharp.LGPLv2.Core, text to PdfPig. CreateBitmap is a plain stand-in: a white
// page of the PDF page's proportions with the page's text written on it, not a rendering of the page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DevExpress.Pdf
{
    public class PdfPageCollection { internal int count; public int Count { get { return count; } } }
    public class PdfDocument { public PdfPageCollection Pages { get; } = new PdfPageCollection(); }

    public class PdfDocumentProcessor : IDisposable
    {
        readonly List<byte[]> parts = new List<byte[]>();
        public PdfDocument Document { get; private set; }

        public void LoadDocument(Stream stream) { parts.Clear(); Document = new PdfDocument(); AppendDocument(stream); }

        public void AppendDocument(Stream stream)
        {
            var bytes = new MemoryStream(); stream.CopyTo(bytes);
            var reader = new iTextSharp.text.pdf.PdfReader(bytes.ToArray());
            Document.Pages.count += reader.NumberOfPages;
            reader.Close();
            parts.Add(bytes.ToArray());
        }

        public void SaveDocument(Stream stream)
        {
            var document = new iTextSharp.text.Document();
            var copy = new iTextSharp.text.pdf.PdfCopy(document, stream) { CloseStream = false };
            document.Open();
            foreach (var part in parts)
            {
                var reader = new iTextSharp.text.pdf.PdfReader(part);
                for (int i = 1; i <= reader.NumberOfPages; i++) copy.AddPage(copy.GetImportedPage(reader, i));
                copy.FreeReader(reader);
                reader.Close();
            }
            document.Close();
        }

        public string GetText()
        {
            var text = new System.Text.StringBuilder();
            foreach (var part in parts)
                using (var pdf = UglyToad.PdfPig.PdfDocument.Open(part))
                    foreach (var page in pdf.GetPages()) text.AppendLine(page.Text);
            return text.ToString();
        }

        /// <summary>pageNumber starts at 1; the longer side of the bitmap is largestEdgeLength pixels.</summary>
        public Bitmap CreateBitmap(int pageNumber, int largestEdgeLength)
        {
            var all = parts.SelectMany(p => { var pdf = UglyToad.PdfPig.PdfDocument.Open(p); return pdf.GetPages().Select(x => new { x.Width, x.Height, x.Text }).ToList(); }).ToList();
            var page = all[pageNumber - 1];
            float scale = (float)(largestEdgeLength / Math.Max(page.Width, page.Height));
            var bitmap = new Bitmap(Math.Max(1, (int)(page.Width * scale)), Math.Max(1, (int)(page.Height * scale)));
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 10f))
            {
                g.Clear(Color.White);
                g.DrawString(page.Text, font, Brushes.Black, new RectangleF(10, 10, bitmap.Width - 20, bitmap.Height - 20));
            }
            return bitmap;
        }

        public void Dispose() { parts.Clear(); }
    }
}
