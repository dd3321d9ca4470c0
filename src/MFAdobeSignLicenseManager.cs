using MFiles.VAF.Configuration;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// The license manager of the M-Files for Adobe Acrobat Sign vault application.
    /// </summary>
    public class MFAdobeSignLicenseManager : LicenseManagerBase
    {
        /// <summary>
        /// Is there license content loaded.
        /// </summary>
        public bool HasContent => this.Content != null;

        /// <summary>
        /// The loaded license content; its text lists the license fields line by line.
        /// </summary>
        public LicenseContent AccessContent()
        {
            return this.Content;
        }
    }
}
