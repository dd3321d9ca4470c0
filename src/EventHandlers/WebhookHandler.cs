/*
 * Serves the anonymous adobe_agreement endpoint for webhook traffic from Acrobat Sign.
 * ReceiveWebhook first rejects requests whose headers fail validation and logs the request. It
 * then builds a WebhookHandler with a fresh AgreementsApi and token and sends GET requests to
 * HandleGet and POST requests to HandlePost; any other method throws. The response is logged
 * before it is returned.
 */
using AdobeSignVaultApp.src.Helper;
using IO.Swagger.Api;
using MFiles.VAF;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;
using System;

namespace AdobeSignVaultApp
{
    public partial class VaultApplication
    {
        /// <summary>
        /// Authorize and handle the incoming webhook event.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [MFiles.VAF.Common.VaultAnonymousExtensionMethod("adobe_agreement")]
        private AnonymousExtensionMethodResult ReceiveWebhook(EventHandlerEnvironment env)
        {
            if (!AdobeAuthorization.ValidateRequest(env.InputHttpHeaders, this.Configuration, this.PermanentVault.GetGUID()))
            {
                throw new System.ApplicationException("Access denied.");
            }

            Helper.ReportIncomingWebhookToEventLog(env, this.Configuration.AdvancedConf.AdobeSign_Write_Debug_Information);

            //Check Sign API connection
            string err = "";
            // A failed connection check is only logged; the request is still processed.
            if (!this.ConfirmAdobeApiConnection(out err))
            {
                this.Logger.Error($"Could not process incoming webhook event (Connection to Adobe Acrobat Sign API failed: {err})");
            }

            //Global variable setting
            AgreementsApi adobeSignApiInstance = new AgreementsApi(this.AdobeApiHelper.GetValue(SettingNames.ApiAccessPoint.ToString()));
            string xAuthToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);

            WebhookHandler webhookHandler = new WebhookHandler(this, this.PermanentVault, adobeSignApiInstance, xAuthToken);

            AnonymousExtensionMethodResult response = new AnonymousExtensionMethodResult();
            if(env.InputHttpMethod.Equals("GET"))
            {
                response = webhookHandler.HandleGet(env);
            }
            else if(env.InputHttpMethod.Equals("POST"))
            {
                this.Logger.Info($"Webhook ID '{RegisteredWebhookId}'");
                // When no webhook ID is cached, it is looked up by the configured webhook URL. A
                // failed lookup leaves it null, and HandlePost receives that null.
                if (string.IsNullOrWhiteSpace(RegisteredWebhookId))
                {
                    string err2;
                    RegisteredWebhookId = src.Helper.AdobeApiHelper.GetWebhook(this.Configuration.WebhookConfiguration.WebhookUrl, xAuthToken, this.AdobeApiHelper.GetValue(SettingNames.ApiAccessPoint.ToString()), out err2)?.Id;
                    this.Logger.Info($"Updated webhook ID '{RegisteredWebhookId}'");
                }
                // The static GlobalLockMap is passed in so that handling can share lock objects
                // across calls.
                response = webhookHandler.HandlePost(this.RegisteredWebhookId, env, GlobalLockMap);
            }
            else
            {
                throw new System.NotImplementedException($"{env.InputHttpMethod} is not supported.");
            }

            Helper.ReportOutgoingWebhookToEventLog(response, this.Configuration.AdvancedConf.AdobeSign_Write_Debug_Information);

            return response;
        }
    }
}
