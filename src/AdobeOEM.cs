/*
 * Defines the Adobe Acrobat Sign partner-mode settings stored in the vault application's
 * configuration, and the token set used to call Adobe. The configuration class is serialized
 * through its DataContract and shown in the configuration editor. Its attributes set the labels,
 * defaults and visibility of each field and decide which administrator level may view or change
 * it. AdobeTokens is filled by JSON deserialization of a refresh response in
 * AdobeAuthorization.RefreshTokens; its expiry is then computed locally and checked by IsExpired
 * before each use.
 */
using System;
using System.Net.Http;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MFiles.VAF.Configuration.Logging;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using MFiles.VAF.Configuration;
using System.Net.Security;
using System.Reflection.Emit;
using System.IO.Compression;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// Only members marked DataMember are serialized. The service account fields can be seen and
    /// changed by vault administrators, while the endpoint URLs are hidden and limited to system
    /// administrators.
    /// </summary>
    [DataContract]
    public class AdobeSignOEMConfiguration
    {
        /// <summary>
        /// Like the other string settings, this starts as an empty string rather than null, so code
        /// reading it can call string methods without a null check.
        /// </summary>
        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the email address for the Adobe Acrobat Sign account.", Label = "Email Address of Service Account", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string Email { get; set; } = "";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the email address where to send email notifications when a specific percentage of the signature package is used.\n\nIf this address is not given, the email address of the service account is used for the notifications.", Label = "Email Address for Notifications", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string NotificationEmail { get; set; } = "";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the first name for the Adobe Acrobat Sign account.", Label = "First Name of Service Account", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string FirstName { get; set; } = "";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the last name for the Adobe Acrobat Sign account.", Label = "Last Name of Service Account", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string LastName { get; set; } = "";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the country code for the Adobe Acrobat Sign account.", Label = "Country Code of Service Account", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string CountryCode { get; set; } = "";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "When the user wants to have an agreement report, the M-Files subscription ID is used to find the correct account.", Label = "M-Files Subscription ID", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string MFilesSubscriptionId { get; set; } = "";

        /// <summary>
        /// Each endpoint default is set twice, once in the attribute for the editor and once in the
        /// initializer for new instances. Changing one without the other lets the editor default
        /// and the stored default differ.
        /// </summary>
        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "The Adobe Acrobat Sign Account Creation URL.", Label = "URL for Enabling Partner Mode", DefaultValue = "https://account-service.example/api/AccountHandler", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string PartnerModeEnablerUrl { get; set; } = "https://account-service.example/api/AccountHandler";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "The Adobe Acrobat Sign Account check URL.", Label = "URL for Checking Account Existence", DefaultValue = "https://account-service.example/api/IsChannelAccount", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string IsChannelAccountUrl { get; set; } = "https://account-service.example/api/IsChannelAccount";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the URL that is used to authenticate to the partner mode.", Label = "URL for Authenticating Partner Mode", DefaultValue = "https://authorization-service.example/api/AuthorizationHandler", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string PartnerModeAuthenticationUrl { get; set; } = "https://authorization-service.example/api/AuthorizationHandler";

        /// <summary>
        /// AdobeAuthorization.GetTokens posts expired tokens to this URL through RefreshTokens.
        /// </summary>
        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the URL that is used to refresh the access token for the partner mode.", Label = "URL for Refreshing Partner Mode Access Token", DefaultValue = "https://token-service.example/api/TokenHandler", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string PartnerModeTokenRefreshUrl { get; set; } = "https://token-service.example/api/TokenHandler";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the URL that is used to have agreement reports in partner mode.", Label = "URL for Agreement Reports in Partner Mode", DefaultValue = "https://usage-service.example/api/SetUsageInfo", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string PartnerModeReportingUrl { get; set; } = "https://usage-service.example/api/SetUsageInfo";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "The URL for Partner Mode agreement fetching.", Label = "Partner Mode Agreement Fetching Url", DefaultValue = "https://usage-service.example/api/GetUsageInfo", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string PartnerModeUsageUrl { get; set; } = "https://usage-service.example/api/GetUsageInfo";

        /// <summary>
        /// AdobeAuthorization.GetValidationKey downloads the webhook signing certificate from this
        /// URL, and the response body is expected to be a base64 certificate, possibly inside
        /// quotes.
        /// </summary>
        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "The JWT token URL for the certificate public key.", Label = "Certificate Public Key for Webhook Authentication", DefaultValue = "https://certificate-service.example/api/CertificateHandler", Hidden = true)]
        [Security(ViewBy = SecurityAttribute.UserLevel.SystemAdmin, ChangeBy = SecurityAttribute.UserLevel.SystemAdmin)]
        public string JwtValidationCertUrl { get; set; } = "https://certificate-service.example/api/CertificateHandler";
    }

    /// <summary>
    /// With no DataContract, Json.NET maps JSON fields by property name, so the snake_case names
    /// must stay as they are to match the refresh response.
    /// </summary>
    public class AdobeTokens
    {
        public string refresh_token { get; set; }

        public string access_token { get; set; }

        public string authorization_token { get; set; }

        /// <summary>
        /// Lifetime in seconds, as RefreshTokens adds it with AddSeconds to compute
        /// expiration_time.
        /// </summary>
        public int expires_in { get; set; }

        public string token_type { get; set; }

        /// <summary>
        /// Set by RefreshTokens to UTC now plus expires_in minus 120 seconds. Without that step it
        /// keeps its default, DateTime.MinValue, so a fresh instance reports itself as expired.
        /// </summary>
        public DateTime expiration_time { get; set; }

        /// <summary>
        /// Both sides are UTC because RefreshTokens builds expiration_time from DateTime.UtcNow.
        /// The comparison is inclusive, so the token counts as expired at the exact expiry instant.
        /// </summary>
        public bool IsExpired()
        {
            return DateTime.UtcNow >= expiration_time;
        }

        /// <summary>
        /// Returns an empty string rather than null when there is no access token, and
        /// AdobeAuthorization.GetAuthorization maps that to null.
        /// </summary>
        public string GetBearerToken()
        {
            if (!string.IsNullOrWhiteSpace(access_token))
            {
                return "Bearer " + access_token;
            }
            else
            {
                return "";
            }
        }
    }
}
