namespace AdobeSignVaultApp
{
    /// <summary>
    /// Builds and recognizes the Adobe Sign text tags. Indexes run from 0 to 9999, so the numeric
    /// part has at most four digits.
    /// </summary>
    public static class MFTags
    {
        /// <summary>
        /// The default signature placeholder escapings for matching the tags in documents.
        /// </summary>
        static string[] SignaturePlaceholders = new string[] { "{{Sig_es_:signer", ":signature}}" };

        /// <summary>
        /// The default signature block placeholder escapings for matching the tags in documents.
        /// </summary>
        static string[] SignatureBlockPlaceholders = new string[] { "{{SigB_es_:signer", ":signatureblock}}" };

        /// <summary>
        /// The default digital signature placeholder escapings for matching the tags in documents.
        /// </summary>
        static string[] DigitalSignaturePlaceholders = new string[] { "{{digsig1_es_:signer", ":digitalsignature}}" };

        /// <summary>
        /// Builds a match for a signature placeholder from a running index.
        /// </summary>
        /// <param name="index">The running index of the placeholder.</param>
        /// <returns>Complete signature placeholder.</returns>
        public static string SignaturePlaceholder(int index)
        {
            // Indexes above 9999 would produce a fifth digit that the document search pattern
            // can't find.
            if (index > 9999)
            {
                throw new InformationalException("No signature placeholder available.");
            }
            // For example, index 12 gives "{{Sig_es_:signer12:signature}}".
            return SignaturePlaceholders[0] + index + SignaturePlaceholders[1];
        }

        /// <summary>
        /// Builds a match for a signature block placeholder from a running index.
        /// </summary>
        /// <param name="index">The running index of the placeholder.</param>
        /// <returns>Complete signature block placeholder.</returns>
        public static string SignatureBlockPlaceholder(int index)
        {
            if (index > 9999)
            {
                throw new InformationalException("No signature block placeholder available.");
            }
            // For example, index 3 gives "{{SigB_es_:signer3:signatureblock}}".
            return SignatureBlockPlaceholders[0] + index + SignatureBlockPlaceholders[1];
        }

        /// <summary>
        /// Builds a match for a digital signature placeholder from a running index.
        /// </summary>
        /// <param name="index">The running index of the placeholder.</param>
        /// <returns>Complete digital signature placeholder.</returns>
        public static string DigitalSignaturePlaceholder(int index)
        {
            if (index > 9999)
            {
                throw new InformationalException("No digital signature placeholder available.");
            }
            // For example, index 7 gives "{{digsig1_es_:signer7:digitalsignature}}".
            return DigitalSignaturePlaceholders[0] + index + DigitalSignaturePlaceholders[1];
        }

        /// <summary>
        /// Matches the given string against the <see cref="MFTags.SignaturePlaceholders"/>.
        /// </summary>
        /// <param name="match">The string to be matched.</param>
        /// <returns>Result of the match.</returns>
        public static bool MatchSignaturePlaceholder(string match)
        {
            // The prefix and suffix are stripped, and the remainder must parse as an integer below
            // 10000. For example, "{{Sig_es_:signer12:signature}}" leaves "12" and matches.
            // "{{SigB_es_" doesn't start with "{{Sig_es_", so block tags never match here.
            return match.StartsWith(MFTags.SignaturePlaceholders[0]) &&
                match.EndsWith(MFTags.SignaturePlaceholders[1]) &&
                int.TryParse(
                    match.Replace(MFTags.SignaturePlaceholders[0], "")
                        .Replace(MFTags.SignaturePlaceholders[1], ""),
                    out int index) &&
                index < 10000;

        }

        /// <summary>
        /// Matches the given string against the <see cref="MFTags.SignatureBlockPlaceholders"/>.
        /// </summary>
        /// <param name="match">The string to be matched.</param>
        /// <returns>Result of the match.</returns>
        public static bool MatchSignatureBlockPlaceholder(string match)
        {
            // Same rule as for signatures, using the signature block prefix and suffix.
            return match.StartsWith(MFTags.SignatureBlockPlaceholders[0]) &&
                   match.EndsWith(MFTags.SignatureBlockPlaceholders[1]) &&
                   int.TryParse(
                       match.Replace(MFTags.SignatureBlockPlaceholders[0], "")
                           .Replace(MFTags.SignatureBlockPlaceholders[1], ""),
                       out int index) &&
                   index < 10000;
        }

        /// <summary>
        /// Matches the given string against the <see cref="MFTags.DigitalSignaturePlaceholders"/>.
        /// </summary>
        /// <param name="match">The string to be matched.</param>
        /// <returns>Result of the match.</returns>
        public static bool MatchDigitalSignaturePlaceholder(string match)
        {
            // Same rule as for signatures, using the digital signature prefix and suffix.
            return match.StartsWith(MFTags.DigitalSignaturePlaceholders[0]) &&
                match.EndsWith(MFTags.DigitalSignaturePlaceholders[1]) &&
                int.TryParse(
                    match.Replace(MFTags.DigitalSignaturePlaceholders[0], "")
                        .Replace(MFTags.DigitalSignaturePlaceholders[1], ""),
                    out int index) &&
                index < 10000;
        }

    }
}
