using Aspose.Pdf;
using Aspose.Pdf.Text;
using System.Collections.Generic;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// Collects the distinct signature placeholder tags found in one PDF file, in the order they
    /// are first found.
    /// </summary>
    public class MFAdobeSignDocumentTags
    {
        /// <summary>
        /// A list of signatures found in the document.
        /// </summary>
        public List<string> Signatures { get; private set; }

        /// <summary>
        /// The document id copied from M-Files file GUID.
        /// </summary>
        public string DocumentId { get; private set; }

        /// <summary>
        /// The document name copied from M-Files title property.
        /// </summary>
        public string DocumentName { get; private set; }

        /// <summary>
        /// The file path of the temporary file.
        /// </summary>
        public string FilePath { get; private set; }

        public MFAdobeSignDocumentTags(MFAdobeSignDocument document):this(document.FilePath, document.FileID, document.Name)
        {
        }

        /// <summary>
        /// Builds a object with information of Aspose.Pdf tagged placeholders found in a given Pdf file.
        /// </summary>
        /// <param name="filePath">The temporary cached Pdf file in which the pdf tags should be searched.</param>
        public MFAdobeSignDocumentTags(string filePath, string documentId, string documentName)
        {
            this.DocumentId = documentId;
            this.DocumentName = documentName;
            this.FilePath = filePath;
            this.Signatures = new List<string>();
            // Each alternative allows one to four digits after "signer", which matches the 0–9999
            // range that MFTags accepts.
            TextFragmentAbsorber textFragmentAbsorber =
                new TextFragmentAbsorber("{{Sig_es_:signer[0-9]?[0-9]?[0-9]?[0-9]:signature}}|{{SigB_es_:signer[0-9]?[0-9]?[0-9]?[0-9]:signatureblock}}|{{digsig1_es_:signer[0-9]?[0-9]?[0-9]?[0-9]:digitalsignature}}");
            // The true argument makes the absorber treat the search phrase as a regular expression
            // rather than literal text.
            textFragmentAbsorber.TextSearchOptions = new TextSearchOptions(true);
            // Opens the file from disk, so filePath must point to a readable PDF when the
            // constructor runs.
            Document pdf = new Document(filePath);
            pdf.Pages.Accept(textFragmentAbsorber);
            foreach (TextFragment textFragment in textFragmentAbsorber.TextFragments)
            {
                // Regex hits are checked again with the exact MFTags matchers, so only well-formed
                // tags are kept.
                if (MFTags.MatchSignaturePlaceholder(textFragment.Text) || MFTags.MatchSignatureBlockPlaceholder(textFragment.Text) || MFTags.MatchDigitalSignaturePlaceholder(textFragment.Text))
                {
                    // A tag that appears several times in the document is listed only once.
                    if(!Signatures.Exists(i => i == textFragment.Text)) {
                        Signatures.Add(textFragment.Text);
                    }
                }
            }
        }
    }
}
