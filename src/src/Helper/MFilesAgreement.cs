using AdobeSignVaultApp.src.WebhookEvents;
using IO.Swagger.model.agreements;

namespace AdobeSignVaultApp.src.Helper
{
    /// <summary>
    /// Wrapper class that contains a valid documentVer and an agreement.
    /// </summary>
    public class MFilesAgreement
    {
        public AgreementInfo AgreementInfo { get; set; }
        /// <summary>
        /// Groups agreement details, its Adobe Acrobat Sign event and the M-Files object version;
        /// unset properties stay null.
        /// </summary>
        public AdobeAcrobatSignEvent AgreementEvent { get; set; }
        public MFilesAPI.ObjectVersionAndProperties ObjectVersionAndProperties { get; set; }

        /// <summary>
        /// If this wrapper is for a webhook in OEM mode. This contains the user's email
        /// value.
        /// </summary>
        public string XApiUser { get; set; }
    }
}
