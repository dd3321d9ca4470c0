// Stand-in for Aspose.PDF (not the real product): text search in a PDF's pages, the text read by PdfPig (in content order, lines kept apart) and matched with .NET regular expressions.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Aspose.Pdf.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Aspose.Pdf
{
    /// <summary>This stand-in has no licensed mode: SetLicense makes and reads no licence.</summary>
    public class License
    {
        public void SetLicense(string licenseName) { }
    }

    public class Document
    {
        readonly byte[] data;

        public Document(string filename) : this(File.OpenRead(filename)) { }

        public Document(Stream input)
        {
            using (input)
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                data = ms.ToArray();
            }
            Pages = new PageCollection(this);
        }

        public PageCollection Pages { get; }

        public class PageCollection
        {
            readonly Document doc;

            internal PageCollection(Document doc) { this.doc = doc; }

            public void Accept(TextFragmentAbsorber absorber)
            {
                using (PdfDocument pdf = PdfDocument.Open(doc.data))
                    foreach (UglyToad.PdfPig.Content.Page page in pdf.GetPages())
                        absorber.Visit(ContentOrderTextExtractor.GetText(page));
            }
        }
    }
}

namespace Aspose.Pdf.Text
{
    public class TextSearchOptions
    {
        public TextSearchOptions(bool isRegularExpressionUsed) { IsRegularExpressionUsed = isRegularExpressionUsed; }

        public bool IsRegularExpressionUsed { get; set; }
    }

    /// <summary>
    /// Here a fragment carries only its matched text; in Aspose.PDF a TextFragment also gives its
    /// page, position, rectangle and text state.
    /// </summary>
    public class TextFragment
    {
        public TextFragment(string text) { Text = text; }

        public string Text { get; set; }
    }

    public class TextFragmentCollection : List<TextFragment> { }

    public class TextFragmentAbsorber
    {
        readonly string phrase;

        public TextFragmentAbsorber(string phrase) { this.phrase = phrase ?? ""; }

        public TextSearchOptions TextSearchOptions { get; set; } = new TextSearchOptions(false);

        public TextFragmentCollection TextFragments { get; } = new TextFragmentCollection();

        internal void Visit(string pageText)
        {
            string pattern = TextSearchOptions?.IsRegularExpressionUsed == true ? phrase : Regex.Escape(phrase);
            foreach (Match m in Regex.Matches(pageText ?? "", pattern))
                if (m.Length > 0) TextFragments.Add(new TextFragment(m.Value));
        }
    }
}
