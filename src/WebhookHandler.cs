/*
 * Answers the HTTP calls that Adobe Acrobat Sign makes to a registered webhook. GET and POST both
 * reply with the request's X-AdobeSign-ClientId header value copied into the response headers.
 * POST also reads the JSON body as an agreement event and, when it belongs to this webhook, passes
 * it to AgreementEventHandler together with the vault application's current configuration,
 * workflow IDs and the Acrobat Sign client and authorization given at construction. Events for the
 * same agreement are handled one at a time, through a lock object per agreement id kept in a map
 * the caller supplies.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using AdobeSignVaultApp.src.WebhookEvents;
using IO.Swagger.Api;
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// Answers the requests that Adobe Acrobat Sign sends to the registered webhook.
    /// </summary>
    public class WebhookHandler
    {
        private const string ClientIdHeader = "X-AdobeSign-ClientId";

        private readonly VaultApplication vaultApplication;
        private readonly Vault vault;
        private readonly AgreementsApi agreementsApi;
        private readonly string authorization;

        public WebhookHandler(VaultApplication vaultApplication, Vault vault, AgreementsApi agreementsApi, string authorization)
        {
            this.vaultApplication = vaultApplication;
            this.vault = vault;
            this.agreementsApi = agreementsApi;
            this.authorization = authorization;
        }

        /// <summary>
        /// Answers the verification of intent by echoing the client id of the request.
        /// </summary>
        public AnonymousExtensionMethodResult HandleGet(EventHandlerEnvironment env)
        {
            return EchoClientId(env);
        }

        /// <summary>
        /// Handles an agreement event of the given webhook.
        /// </summary>
        public AnonymousExtensionMethodResult HandlePost(string webhookId, EventHandlerEnvironment env, ConcurrentDictionary<string, object> lockMap)
        {
            // The response is built before the body is parsed, so an ignored event and a handled
            // one return the same header.
            AnonymousExtensionMethodResult response = EchoClientId(env);

            // A null body is read as an empty string, for which Json.NET returns null; the check
            // below then ignores it.
            AdobeAcrobatSignEvent incomingEvent = JsonConvert.DeserializeObject<AdobeAcrobatSignEvent>(Encoding.UTF8.GetString(env.InputBytes ?? new byte[0]));
            // An event with no agreement id, or sent for a webhook id other than this route's, is
            // acknowledged without any processing.
            if (incomingEvent?.agreement?.id == null || incomingEvent.webhookId != webhookId)
            {
                return response;
            }

            // GetOrAdd hands out one lock object per agreement id, so two posts for the same
            // agreement run HandleAgreement one after the other, while posts for different
            // agreements can run at the same time.
            lock (lockMap.GetOrAdd(incomingEvent.agreement.id, new object()))
            {
                AgreementEventHandler.HandleAgreement(this.vaultApplication, incomingEvent, this.vaultApplication.CurrentConfiguration(), this.vault,
                    this.vaultApplication.MFAdobeSign, this.agreementsApi, this.vaultApplication.allWorkflowIDs, this.authorization, incomingEvent.@event);
            }

            return response;
        }

        private static AnonymousExtensionMethodResult EchoClientId(EventHandlerEnvironment env)
        {
            NamedValues headers = new NamedValuesClass();
            headers.set_Value(ClientIdHeader, env.InputHttpHeaders.GetValueOrEmpty(ClientIdHeader));
            return new AnonymousExtensionMethodResult { OutputHttpHeadersValue = headers };
        }
    }
}
