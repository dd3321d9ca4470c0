namespace AdobeSignVaultApp.src.Helper
{
    /// <summary>
    /// Names of the Adobe Acrobat Sign settings that the AdobeApiHelper keeps.
    /// </summary>
    public enum SettingNames
    {
        /// <summary>
        /// Keys are these member names via ToString, so renaming a member changes the stored key.
        /// </summary>
        ApiAccessPoint,
        WebAccessPoint
    }
}
