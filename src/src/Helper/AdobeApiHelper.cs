/*
 * Talks to the Adobe Acrobat Sign REST API for the vault application: it looks up the account's
 * API and web base URIs, reads the user behind an authorization value, and creates, finds and
 * deletes the account-level webhook. The instance methods keep the two base URIs in the Settings
 * dictionary. ReadSettings fills it over the network through GetBaseUris, and SetAccessPoints
 * fills it from values already at hand; GetValue and ValidateSettings then read from it. The
 * static methods take the authorization value and API access point as arguments and share no
 * state. Exceptions inside the try blocks are caught and turned into empty values, null, false or
 * an error message instead of being thrown.
 */
using AdobeSignVaultApp.src.WebhookEvents;
using IO.Swagger.Api;
using IO.Swagger.Client;
using IO.Swagger.model.agreements;
using IO.Swagger.model.webhooks;
using MFiles.VAF.Configuration.Logging;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace AdobeSignVaultApp.src.Helper
{
    public class AdobeApiHelper
    {
        /// <summary>
        /// Records failures to retrieve the base URIs and lookups of keys that are not in Settings.
        /// </summary>
        private ILogger Logger { get; } = LogManager.GetLogger(typeof(AdobeApiHelper));

        /// <summary>
        /// Holds the ApiAccessPoint and WebAccessPoint entries, keyed by the SettingNames text.
        /// ReadSettings and SetAccessPoints replace it as a whole, and it stays null until one of
        /// them runs.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; }

        /// <summary>
        /// Refreshes Settings from the base URI service and returns a message for display. The
        /// message is an empty string when GetBaseUris succeeded, its exception message when it
        /// failed, or a fixed notice when the token is blank. A blank token leaves Settings empty
        /// rather than null, so GetValue then logs every lookup as a missing key.
        /// </summary>
        public string ReadSettings(string accessToken)
        {
            try
            {
                Settings = new Dictionary<string, string>();

                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    string message = "";
                    // The dictionary was just emptied, so after the merge Settings holds exactly
                    // the two keys from GetBaseUris; after a failure those keys hold empty strings
                    // and ValidateSettings reports false.
                    Settings = Settings.Concat(GetBaseUris(accessToken, out message)).ToDictionary(x => x.Key, x => x.Value);

                    return message;
                }

                return "No access token has been set.";
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, $"The Adobe Acrobat Sign API base URIs couldn't be retrieved.\n\n{ex.ToString()}");
                return ex.Message;
            }
        }

        /// <summary>
        /// True only when both base URIs are present and not blank; a missing key makes GetValue
        /// return null, which IsNullOrWhiteSpace counts as blank.
        /// </summary>
        public bool ValidateSettings()
        {
            if (string.IsNullOrWhiteSpace(GetValue(SettingNames.ApiAccessPoint.ToString())))
            {
                return false;
            }
                
            if (string.IsNullOrWhiteSpace(GetValue(SettingNames.WebAccessPoint.ToString())))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the fixed Acrobat Sign endpoint for the regional base URIs of the account behind
        /// the authorization value. Even on an exception both keys are returned, set to empty
        /// strings, with errorMsg carrying the exception message, so callers always receive both
        /// keys.
        /// </summary>
        public Dictionary<string, string> GetBaseUris(string authorization, out string errorMsg)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            errorMsg = "";

            try
            {
                BaseUrisApi api = new BaseUrisApi();

                // Sets the base URL dynamically.
                api.Configuration.BasePath = "https://api.echosign.com/api/rest/v6";

                // Start communicating with the API.
                var result = api.GetBaseUris(authorization);

                // The suffix is joined with no separator, so the returned access point must end in
                // a slash. If result is null this entry becomes just the suffix and the web entry
                // below becomes null.
                settings.Add(SettingNames.ApiAccessPoint.ToString(), result?.ApiAccessPoint + "api/rest/v6");
                settings.Add(SettingNames.WebAccessPoint.ToString(), result?.WebAccessPoint);
            }
            catch (Exception ex)
            {
                Logger?.Log(LogLevel.Error, $"The Adobe Acrobat Sign API base URIs couldn't be retrieved.\n\n{ex.ToString()}");

                settings = new Dictionary<string, string>();
                settings.Add(SettingNames.ApiAccessPoint.ToString(), "");
                settings.Add(SettingNames.WebAccessPoint.ToString(), "");
                errorMsg = ex.Message;
            }

            return settings;
        }

        /// <summary>
        /// Reports whether the authorization value resolves to an Acrobat Sign user. A null account
        /// from GetAdobeSignAccount makes the id access throw, and the catch turns that into false.
        /// </summary>
        internal static bool AdobeSignUserAccountExists(string email, string authorization, string apiAccessPoint)
        {
            try
            {
                DetailedUserInfoEx account = GetAdobeSignAccount(email, authorization, apiAccessPoint);
                if (String.IsNullOrWhiteSpace(account.id))
                    return false;
                else
                    return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches the users/me record from the given API access point. When an email is given, the
        /// x-api-user header names that user as "email:" plus the address. Returns null for a blank
        /// authorization or access point, for a response that fails to deserialize or deserializes
        /// to null, or for a record with no id.
        /// </summary>
        internal static DetailedUserInfoEx GetAdobeSignAccount(string email, string authorization, string apiAccessPoint)
        {
            if (String.IsNullOrWhiteSpace(authorization) || String.IsNullOrWhiteSpace(apiAccessPoint))
                return null;

            try
            {
                var client = new RestSharp.RestClient(apiAccessPoint);

                var request = new RestRequest($"users/me", Method.GET);
                request.AddHeader("Authorization", authorization);
                request.AddHeader("x-api-user", string.IsNullOrWhiteSpace(email) ? null : "email:" + email);

                var response = client.Execute(request);
                DetailedUserInfoEx info = JsonConvert.DeserializeObject<DetailedUserInfoEx>(response.Content);

                if (!String.IsNullOrWhiteSpace(info.id))
                {
                    return info;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates an active, account-scoped webhook and returns its stored details, read back in a
        /// second call by the new ID. The vault endpoint is Base64 encoded from its UTF-8 bytes and
        /// passed as the id query parameter of the fixed handler address. GetWebhook later decodes
        /// this value to find this vault's webhook.
        /// </summary>
        internal static WebhookInfo RegisterWebhook(string name, string endpoint, string authorization, string apiAccessPoint, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                // Encode the endpoint value.
                string webhookUrl = "https://webhook-handler.example/api/webhook";
                string encodedEndpoint = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(endpoint));
                string queryString = $"id={encodedEndpoint}";
                webhookUrl = webhookUrl + "?" + queryString;

                // Creates the webhook.
                WebhooksApi webhookApi = new WebhooksApi(apiAccessPoint);

                // Webhook information.
                WebhookInfo webhookInfo = new WebhookInfo();
                webhookInfo.Name = name;
                webhookInfo.WebhookUrlInfo = new WebhookUrlInfo();
                webhookInfo.WebhookUrlInfo.Url = webhookUrl;
                webhookInfo.State = WebhookInfo.StateEnum.ACTIVE;
                webhookInfo.Scope = WebhookInfo.ScopeEnum.ACCOUNT;
                // The agreement events the handler receives: creation, sharing for signing,
                // signing by all participants, the agreement being signed, rejection, cancellation
                // and expiry.
                webhookInfo.WebhookSubscriptionEvents = new List<WebhookInfo.WebhookSubscriptionEventsEnum>
                {
                    WebhookInfo.WebhookSubscriptionEventsEnum.AGREEMENTCREATED,
                    WebhookInfo.WebhookSubscriptionEventsEnum.PARTICIPANTSIGNEDALL,
                    WebhookInfo.WebhookSubscriptionEventsEnum.AGREEMENTSHAREDFORSIGNING,
                    WebhookInfo.WebhookSubscriptionEventsEnum.AGREEMENTSIGNED,
                    WebhookInfo.WebhookSubscriptionEventsEnum.AGREEMENTREJECTED,
                    WebhookInfo.WebhookSubscriptionEventsEnum.AGREEMENTCANCELLED,
                    WebhookInfo.WebhookSubscriptionEventsEnum.AGREEMENTEXPIRED,
                };

                webhookInfo.WebhookConditionalParams = new WebhookConditionalParams();
                webhookInfo.WebhookConditionalParams.WebhookAgreementEvents = new WebhookAgreementEvents();
                // Event payloads carry agreement, document and participant details but not the
                // signed files themselves.
                webhookInfo.WebhookConditionalParams.WebhookAgreementEvents.IncludeDetailedInfo = true;
                webhookInfo.WebhookConditionalParams.WebhookAgreementEvents.IncludeDocumentsInfo = true;
                webhookInfo.WebhookConditionalParams.WebhookAgreementEvents.IncludeParticipantsInfo = true;
                webhookInfo.WebhookConditionalParams.WebhookAgreementEvents.IncludeSignedDocuments = false;
                
                // Creates the webhook and gets the information with the given returned ID.
                WebhookCreationResponse response = webhookApi.CreateWebhook(authorization, webhookInfo);

                // Check the status.
                if (!string.IsNullOrWhiteSpace(response?.Id))
                {
                    return webhookApi.GetWebhookInfo(authorization, response?.Id);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            // This line runs after an exception and also when creation returned no ID; in the
            // second case the message ends with the prefix alone.
            errorMessage = "Couldn't create a webhook in Adobe Acrobat Sign. " + errorMessage;
            return null;
        }

        internal static UserWebhook GetWebhook(string vaultHost, string authorization, string apiAccessPoint, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                // A null response or a null list counts as no webhooks, which leads to the
                // not-found message.
                List<UserWebhook> webhooks = new WebhooksApi(apiAccessPoint).GetWebhooks(authorization)?.UserWebhookList ?? new List<UserWebhook>();
                
                foreach (UserWebhook webhook in webhooks)
                {
                    // Try to separate the endpoint URL (vault host).
                    System.Uri uriResult = null;
                    if (Uri.TryCreate(webhook.WebhookUrlInfo.Url, UriKind.Absolute, out uriResult) && !string.IsNullOrWhiteSpace(uriResult.Query))
                    {
                        // Parse the query string in the URI.
                        string encodedEndpointUrl = HttpUtility.ParseQueryString(uriResult.Query).Get("id");
                        if (!string.IsNullOrWhiteSpace(encodedEndpointUrl))
                        {
                            // Compare the actual values: remove https from the vault host.
                            if (vaultHost.StartsWith("https://"))
                                vaultHost = vaultHost.Remove(0, 8);

                            byte[] data = Convert.FromBase64String(encodedEndpointUrl);
                            Uri encodedEndpointUri = new Uri(System.Text.Encoding.UTF8.GetString(data));

                            if (encodedEndpointUri.Host.Equals(vaultHost))
                            {
                                // This is the webhook for the current vault.
                                return webhook;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            errorMessage = "Registered webhook couldn't be found. " + errorMessage;
            return null;
        }

        /// <summary>
        /// Deletes the webhook by ID and passes the eTag value along with it. On an exception it
        /// returns false, and errorMessage holds the exception text.
        /// </summary>
        internal static bool RemoveWebhook(string webhookId, string eTag, string authorization, string apiAccessPoint, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                new WebhooksApi(apiAccessPoint)?.DeleteWebhook(authorization, eTag, webhookId);
            }
            catch (Exception ex)
            {
                errorMessage = "Couldn't remove the webhook from Adobe Acrobat Sign: \n\n." + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces Settings with the two access points from a record already obtained. A null
        /// record gives an empty API entry and a null web entry, and ValidateSettings then reports
        /// false.
        /// </summary>
        public void SetAccessPoints(AdobeAccessPoints adobeAccessPoints)
        {
            var apiAccessPoints = new Dictionary<string, string>();

            try
            {
                apiAccessPoints.Add(SettingNames.ApiAccessPoint.ToString(), adobeAccessPoints?.api_access_point ?? "");
                apiAccessPoints.Add(SettingNames.WebAccessPoint.ToString(), adobeAccessPoints?.web_access_point);

                Settings = apiAccessPoints;
            }
            catch (Exception)
            {
                apiAccessPoints = new Dictionary<string, string>();
                apiAccessPoints.Add(SettingNames.ApiAccessPoint.ToString(), "");
                apiAccessPoints.Add(SettingNames.WebAccessPoint.ToString(), "");
            }
        }
        /// <summary>
        /// Looks up a setting by key. Returns an empty string when Settings is null. When the key
        /// is missing it logs an error and returns null, because TryGetValue resets the out value
        /// to its default.
        /// </summary>
        public string GetValue(string key)
        {
            string value = "";

            try
            {
                if (!ReferenceEquals(Settings, null) && !Settings.TryGetValue(key, out value))
                {
                    Logger?.Log(LogLevel.Error, $"The key \"{key}\" isn't in the dictionary.");
                }
            }
            catch (Exception)
            {
                value = "";
            }

            return value;
        }
    }
}
