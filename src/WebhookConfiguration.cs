/*
 * Holds the webhook settings edited in the vault application's configuration. WebhookUrl gives the
 * public endpoint, with or without a scheme, and AdobeAuthorization.ValidateRequest takes the
 * expected hostname claim from it. The ShowWhen rule on ApplicationId shows that field only when
 * the sibling EnableAdobeOEM setting is false.
 */
using MFiles.VAF.Configuration;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace AdobeSignVaultApp
{
    [DataContract]
    public class WebhookConfiguration
    {
        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "Specifies the name of the registered webhook.", Label = "Webhook Name", DefaultValue = "M-Files")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, IsPassword = false, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string WebhookName { get; set; } = "M-Files";

        /// <summary>
        /// An empty value makes URI parsing in ValidateRequest fail, so every incoming webhook is
        /// rejected until this is set.
        /// </summary>
        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "The public vault address with the webhook endpoint. In other words, the hostname and the application where the webhook HTTPS service is hosted. For example, \"mycompany.cloudvault.example/anonymous\". Note that it must be available from the external Internet (from the Adobe servers ).", Label = "M-Files Webhook Endpoint", DefaultValue = "")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, IsPassword = false, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string WebhookUrl { get; set; } = "";

        [DataMember]
        [JsonConfEditor(IsRequired = false, HelpText = "The application ID of the Adobe Acrobat Sign application that is used for webhook registration.", Label = "Application ID ", DefaultValue = "<application-id>", ShowWhen = ".parent._children{ .key == 'EnableAdobeOEM' && .value == false }")]
        [Security(ViewBy = SecurityAttribute.UserLevel.VaultAdmin, IsPassword = false, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ApplicationId { get; set; } = "<application-id>";
    }
}
