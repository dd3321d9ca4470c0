// Stand-in for Adobe Acrobat Sign's document processing (not the real service): signed copies, audit reports and
// combined documents, made with PdfPig.
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace AdobeSignService
{
    internal static class PdfFiles
    {
        /// <summary>The number of pages, or 0 when the data isn't a readable PDF.</summary>
        public static int Pages(byte[] data)
        {
            try
            {
                using PdfDocument d = PdfDocument.Open(data);
                return d.NumberOfPages;
            }
            catch (System.Exception) { return 0; }
        }

        /// <summary>The document's pages followed by text pages.</summary>
        public static byte[] Append(byte[] pdf, string title, IList<string> lines)
        {
            using PdfDocument d = PdfDocument.Open(pdf);
            PdfDocumentBuilder b = new PdfDocumentBuilder();
            for (int i = 1; i <= d.NumberOfPages; i++) b.AddPage(d, i);
            AddText(b, title, lines);
            return b.Build();
        }

        public static byte[] Text(string title, IList<string> lines)
        {
            PdfDocumentBuilder b = new PdfDocumentBuilder();
            AddText(b, title, lines);
            return b.Build();
        }

        public static byte[] Merge(IReadOnlyList<byte[]> pdfs) => PdfMerger.Merge(pdfs);

        static string Clean(string s) => new string(s.Select(ch => ch >= ' ' && ch <= '~' ? ch : '?').ToArray());

        static void AddText(PdfDocumentBuilder b, string title, IList<string> lines)
        {
            PdfDocumentBuilder.AddedFont font = b.AddStandard14Font(Standard14Font.Helvetica), bold = b.AddStandard14Font(Standard14Font.HelveticaBold);
            PdfPageBuilder page = null;
            double y = 0;
            // Lines wrapped at 95 characters; only printable ASCII (the standard font's encoding).
            IEnumerable<string> wrapped = lines.SelectMany(l => Enumerable.Range(0, System.Math.Max(1, (l.Length + 94) / 95))
                .Select(i => Clean(l.Substring(i * 95, System.Math.Min(95, l.Length - i * 95)))));
            foreach (string line in wrapped)
            {
                if (page == null || y < 50)
                {
                    page = b.AddPage(PageSize.A4);
                    page.AddText(Clean(title), 14, new PdfPoint(50, 790), bold);
                    y = 760;
                }
                page.AddText(line, 10, new PdfPoint(50, y), font);
                y -= 14;
            }
        }
    }
}
