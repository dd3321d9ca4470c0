namespace AdobeSignVaultApp
{
    /// <summary>
    /// The Adobe Acrobat Sign account information returned by the partner functions.
    /// </summary>
    public class AdobeSignAccount
    {
        /// <summary>
        /// Per-user agreement counters deserialized from the partner functions' account data.
        /// </summary>
        public class UserInfoItem
        {
            public int sentAgreementsCount { get; set; }
            public int agreementsQuantity { get; set; }
        }
    }
}
