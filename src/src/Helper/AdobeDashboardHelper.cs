/*
 * Builds the panels of the application's administrative dashboard: authentication of the common
 * Acrobat Sign user, webhook registration, account creation and the license. Most methods first
 * settle their status text, styles and button labels, partly through network lookups in
 * AdobeApiHelper. Each then returns a panel whose content callback builds an XML fragment from the
 * captured values when the dashboard is rendered. Buttons are DashboardDomainCommand elements that
 * carry the IDs of the domain commands passed in. A failed lookup does not stop a panel from being
 * built; it only shows up as a missing email or an unregistered webhook.
 */
using MFiles.VAF.Configuration.Domain.Dashboards;
using System.Text.RegularExpressions;
using System.Xml;
using System;

namespace AdobeSignVaultApp.src.Helper
{
    public class AdobeDashboardHelper
    {
        /// <summary>
        /// Shows whether the common user is authenticated, with an Authenticate or Switch User
        /// button and, when connected, a logout button. connectionConfirmed alone decides the
        /// status. The account lookup only supplies the email, and if it fails or returns null the
        /// sentence leaves the name out.
        /// </summary>
        public static DashboardPanel GetAuthenticationPanel(bool connectionConfirmed, string errorMessage, MFiles.VAF.Configuration.AdminConfigurations.CustomDomainCommand authenticationCommand, MFiles.VAF.Configuration.AdminConfigurations.CustomDomainCommand logoutCommand, int sentAgreementCount, int agreementsQuantity, bool oemMode, string authorization, string apiAccessPoint)
        {
            // Defaults.
            string buttonText = "Authenticate";
            string authenticationStatus = "not authenticated";
            string authenticationStyle = "status-error";
            string adobeSignAccountEmail = "";

            if (connectionConfirmed)
            {
                try
                {
                    // With a null email the lookup sends no user address in x-api-user, so it
                    // reads the account tied to the authorization value alone.
                    var account = AdobeApiHelper.GetAdobeSignAccount(null, authorization, apiAccessPoint);
                    if (account != null)
                    {
                        adobeSignAccountEmail = account.email;
                    }
                }
                catch
                {
                }

                buttonText = "Switch User";
                authenticationStatus = "authenticated";
                authenticationStyle = "status-ok";
            }
            else
            {
                // This text, including errorMessage, is later set through InnerXml, so its <br />
                // tags and any other markup are parsed as elements.
                authenticationStatus = "not authenticated. <br />The OAuth tokens are invalid:<br /> " + errorMessage;
                authenticationStyle = "status-error";
            }

            return new DashboardPanel()
            {
                Background = PanelBackground.Light,
                Title = "Authentication",
                InnerContent = new DashboardCustomContent(
                    (XmlDocument xml) =>
                    {
                        // The email is put in single quotes only when it is known; without it the
                        // sentence just names "the common user".
                        string userEmailText = string.IsNullOrWhiteSpace(adobeSignAccountEmail) ? "" : "'" + adobeSignAccountEmail + "'";

                        var userInfo = xml.CreateDocumentFragment();
                        var connectionInfoXml = xml.CreateElement("p");
                        // The span's class comes from authenticationStyle, so a connected user is
                        // styled status-ok and any other case status-error.
                        connectionInfoXml.InnerXml = "The common user " + userEmailText + " is <span class='" + authenticationStyle + "'>" + authenticationStatus + "</span>.";
                        userInfo.AppendChild(connectionInfoXml);

                        // Display agreement data.
                        if (connectionConfirmed && oemMode)
                        {
                            var agreementsQuantityXml = xml.CreateElement("p");
                            // Shown only for a connected user in OEM mode. For example, with
                            // sentAgreementCount 3 and agreementsQuantity 10 it reads 3 of 10 sent
                            // and 7 available to be sent.
                            agreementsQuantityXml.InnerXml = $"<b>{sentAgreementCount}</b> agreements out of {agreementsQuantity} has " +
                                $"been sent to Adobe Acrobat Sign using this account. {agreementsQuantity - sentAgreementCount} agreements " +
                                $"available to be sent.";
                            userInfo.AppendChild(agreementsQuantityXml);
                        }

                        var userAuthenticationCommand = new DashboardDomainCommand();
                        // Links the button to the passed authentication command through its ID;
                        // the label is Authenticate or Switch User, depending on the connection.
                        userAuthenticationCommand.DomainCommandID = authenticationCommand.ID;
                        userAuthenticationCommand.Attributes["style"] = "margin-left: 0px;";
                        userAuthenticationCommand.Title = buttonText;
                        userInfo.AppendChild(userAuthenticationCommand.Generate(xml));

                        if (connectionConfirmed)
                        {
                            // The logout button appears only when connected and, unlike the fixed
                            // label above, takes its title from the command's display name.
                            var newLogoutCommand = new DashboardDomainCommand();
                            newLogoutCommand.DomainCommandID = logoutCommand.ID;
                            newLogoutCommand.Attributes["style"] = "margin-left: 0px;";
                            newLogoutCommand.Title = logoutCommand.DisplayName;
                            userInfo.AppendChild(xml.CreateElement("br"));
                            userInfo.AppendChild(newLogoutCommand.Generate(xml));
                        }

                        return userInfo;
                    }
                )
            };
        }

        /// <summary>
        /// Shows whether this vault's webhook is registered and offers to remove or register it.
        /// The host to match comes from configuration.WebhookConfiguration.WebhookUrl and is passed
        /// to GetWebhook. registeredWebhookId returns the found ID, or an empty string when not
        /// connected or when nothing was found, so the caller gets the ID of the webhook being
        /// displayed.
        /// </summary>
        public static DashboardPanel GetWebhooksPanel(Configuration configuration, bool connectionConfirmed, string errorMessage, MFiles.VAF.Configuration.AdminConfigurations.CustomDomainCommand createWebhookCommand, MFiles.VAF.Configuration.AdminConfigurations.CustomDomainCommand deleteWebhookCommand, string authorization, string apiAccessPoint, out string registeredWebhookId)
        {
            // Defaults.
            string buttonText = "Register Webhook ";
            string webhookStatus = "The webhook is not registered";
            string webhookStyle = "status-error";
            IO.Swagger.model.webhooks.UserWebhook webhookInfo = null;
            bool webhookRegistered = false;

            if (connectionConfirmed)
            {
                try
                {
                    // GetWebhook returns null when nothing matches; the Id access then throws, and
                    // the catch sets the ID to an empty string.
                    webhookInfo = AdobeApiHelper.GetWebhook(configuration.WebhookConfiguration.WebhookUrl, authorization, apiAccessPoint, out errorMessage);
                    registeredWebhookId = webhookInfo.Id;
                }
                catch
                {
                    registeredWebhookId = "";
                }

                // Registered state rests only on a non-blank ID; a failed lookup keeps the
                // defaults, so the panel offers registration.
                if (!string.IsNullOrWhiteSpace(webhookInfo?.Id))
                {
                    webhookRegistered = true;
                    buttonText = "Remove Webhook Registration";
                    webhookStatus = "registered";
                    webhookStyle = "status-ok";
                }
            }
            else
            {
                webhookStatus = "Please log in to authenticate the common user. After this, you can register the webhook.";
                webhookStyle = "status-error";
                registeredWebhookId = "";
            }

            return new DashboardPanel()
            {
                Background = PanelBackground.Light,
                Title = "Webhook",
                InnerContent = new DashboardCustomContent(
                    (XmlDocument xml) =>
                    {
                        var userInfo = xml.CreateDocumentFragment();
                        var connectionInfoXml = xml.CreateElement("p");
                        // Only a registered webhook is described by name and ID; otherwise the
                        // styled status text stands alone.
                        if (webhookRegistered)
                            connectionInfoXml.InnerXml = $"The webhook \"{webhookInfo?.Name}\" with the ID \"{webhookInfo?.Id}\" is now <span class='{webhookStyle}'>{webhookStatus}</span>.";
                        else
                            connectionInfoXml.InnerXml = $"<span class='{webhookStyle}'>{webhookStatus}</span>.";

                        userInfo.AppendChild(connectionInfoXml);

                        // Can be registered or removed.
                        if (webhookRegistered)
                        {
                            // Registered: only the remove button is shown, under a line break, and
                            // it is tied to the delete command.
                            var deleteWebhook = new DashboardDomainCommand();
                            deleteWebhook.DomainCommandID = deleteWebhookCommand.ID;
                            deleteWebhook.Attributes["style"] = "margin-left: 0px;";
                            deleteWebhook.Title = buttonText;
                            userInfo.AppendChild(xml.CreateElement("br"));
                            userInfo.AppendChild(deleteWebhook.Generate(xml));
                        }
                        else if (connectionConfirmed)
                        {
                            // Not registered but connected: the register button is shown. When not
                            // connected neither button appears, only the prompt to log in.
                            var registerWebhook = new DashboardDomainCommand();
                            registerWebhook.DomainCommandID = createWebhookCommand.ID;
                            registerWebhook.Attributes["style"] = "margin-left: 0px;";
                            registerWebhook.Title = buttonText;
                            userInfo.AppendChild(registerWebhook.Generate(xml));
                        }
                        return userInfo;
                    }
                )
            };
        }

        /// <summary>
        /// Offers to create an Acrobat Sign account when the vault application reports support for
        /// anonymous extension methods on PermanentVault. Otherwise it shows the same
        /// unsupported-version notice as GetAdobeSignNotSupportedPanel.
        /// </summary>
        public static DashboardPanel GetAdobeSignOEMPanel(MFiles.VAF.Configuration.AdminConfigurations.CustomDomainCommand enableCommand, VaultApplication vaultApp)
        {
            var ret = new DashboardPanel();
            ret.Background = PanelBackground.Light;
            ret.Title = "Create Adobe Acrobat Sign Account";

            if (vaultApp.AnonymousExtensionMethodsSupported(vaultApp.PermanentVault))
            {
                ret.InnerContent = new DashboardCustomContent(
                    (XmlDocument xml) =>
                    {
                        var fragment = xml.CreateDocumentFragment();

                        var connectionInfoXml = xml.CreateElement("p");
                        connectionInfoXml.InnerXml = "You can create the Adobe Acrobat Sign account under the M-Files partner channel<br />if you have a suitable M-Files subscription. Before you create the account, please make sure that you have<br />" +
                            "added the service account details to \"Configuration for M-Files for Adobe Acrobat Sign E-Signature Package\"." +
                            "<br /><br />To continue with your own Adobe Acrobat Sign account, click \"Authenticate\".<br /><br />";
                        fragment.AppendChild(connectionInfoXml);

                        DashboardDomainCommand button = new DashboardDomainCommand();
                        button.DomainCommandID = enableCommand.ID;
                        button.Attributes["style"] = "margin-left: 0px;";
                        button.Title = $"Create Account ";
                        // The Create Account button is appended inside the paragraph, after the
                        // explanatory text, instead of as a separate node of the fragment.
                        connectionInfoXml.AppendChild(button.Generate(xml));

                        return fragment;
                    }
                );
            }
            else
            {
                ret.InnerContent = new DashboardCustomContent(
                    (XmlDocument xml) =>
                    {
                        var fragment = xml.CreateDocumentFragment();

                        var connectionInfoXml = xml.CreateElement("p");
                        connectionInfoXml.InnerXml = "The current M-Files version does not support Adobe Acrobat Sign version 2.<br />" +
                            "M-Files for Adobe Acrobat Sign E-Signature Package version 2 is supported with M-Files Server for M-Files November '22 Update and later.";
                        fragment.AppendChild(connectionInfoXml);

                        return fragment;
                    }
                );
            }

            return ret;
        }

        /// <summary>
        /// Builds a panel that only shows the unsupported-version notice and has no button.
        /// </summary>
        public static DashboardPanel GetAdobeSignNotSupportedPanel(VaultApplication vaultApp)
        {
            var ret = new DashboardPanel();
            ret.Background = PanelBackground.Light;
            ret.Title = "Create Adobe Acrobat Sign Account";

            ret.InnerContent = new DashboardCustomContent(
                (XmlDocument xml) =>
                {
                    var fragment = xml.CreateDocumentFragment();

                    var connectionInfoXml = xml.CreateElement("p");
                    connectionInfoXml.InnerXml = "The current M-Files version does not support Adobe Acrobat Sign version 2.<br />" +
                        "M-Files for Adobe Acrobat Sign E-Signature Package version 2 is supported with M-Files Server for M-Files November '22 Update and later.";
                    fragment.AppendChild(connectionInfoXml);

                    return fragment;
                }
            );

            return ret;
        }

        /// <summary>
        /// Shows the license status and the license details from the license manager, or a plain
        /// notice when the manager has no content.
        /// </summary>
        public static DashboardPanel GetLicensePanel(MFAdobeSignLicenseManager license)
        {
            return new DashboardPanel()
            {
                Title = "License",
                Background = PanelBackground.Light,
                InnerContent = new DashboardCustomContent(
                    (xmlLicense) =>
                    {
                        var fragment = xmlLicense.CreateDocumentFragment();

                        var paragraph = xmlLicense.CreateElement("p");
                        if (license.HasContent)
                        {
                            string statusOfLicense = license.AccessContent().ToString();
                            // Every line break becomes <br />. The first alternative takes a
                            // doubled CRLF as one break, so both "A\r\n\r\nB" and "A\nB" become
                            // "A<br />B"; a lone CRLF or CR is replaced as well.
                            statusOfLicense = Regex.Replace(statusOfLicense, @"(\r\n\r\n|\r\n)|\n|\r", "<br />");
                            // Only the Valid status is shown as valid; any other status shows
                            // Invalid. The text is set through InnerXml, so the spans and <br />
                            // tags become elements.
                            paragraph.InnerXml = "License status: " + ((license.LicenseStatus == MFilesAPI.MFApplicationLicenseStatus.MFApplicationLicenseStatusValid) ? "<span class='status-ok' style='font-weight:bold'>Valid</span><br />" : "<span class='status-error' style='font-weight:bold'>Invalid</span><br />")
                                + $"<br/><span>The license information of the application:</span><br />{statusOfLicense}";
                            fragment.AppendChild(paragraph);
                        }
                        else
                        {
                            // InnerText is used because this fixed notice contains no markup.
                            paragraph.InnerText = "The application has no license information.";
                            fragment.AppendChild(paragraph);
                        }

                        return fragment;
                    }
                )
            };
        }
    }
}
