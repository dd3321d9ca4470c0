/*
 * Handles a signing-service webhook event for one agreement: it finds the vault object whose
 * agreement property holds the event's agreement ID, filters the event by type against the
 * object's stored status, and then downloads the agreement's documents into the vault.
 * HandleAgreement drives this flow. For a creation event it first calls ReportSentAgreement, which
 * posts a usage report when OEM mode is on and saves the account info that comes back. Events
 * whose status check shows nothing left to do return before any download.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using MFiles.VAF;
using MFiles.VAF.Common;
using MFilesAPI;
using Newtonsoft.Json;
using IO.Swagger.Api;
using AdobeSignVaultApp.src.Helper;
using MFiles.VAF.Configuration.Logging;

namespace AdobeSignVaultApp.src.WebhookEvents
{
    static class AgreementEventHandler
    {
        public static void HandleAgreement(VaultApplication vaultApplication, AdobeAcrobatSignEvent incomingAgreementEvent,
             Configuration configuration, Vault vault, MFAdobeSign mfAdobeSign, AgreementsApi agreementsApi, List<int> allWorkflowIDs,
             string authorization, string eventType = null)
        {
            // The alias is resolved to a property definition ID on every call, and that ID is what
            // the vault search by agreement ID needs.
            int adobeSignPropertyDefId = vault.PropertyDefOperations.GetPropertyDefIDByAlias(configuration.MF_PD_AdobeSign_Agreement.Alias);
            var objectVersionAndProperties = VaultAgreementHelper.GetAgreementFromVault(incomingAgreementEvent.agreement.id, adobeSignPropertyDefId, vault);

            // no document in document vault with this agreementid
            if (objectVersionAndProperties is null)
                return;

            // The usage report runs only after the agreement is found in this vault, so creation
            // events for agreements the vault does not hold are never reported. A null eventType
            // matches no branch below and goes straight to the upload with isFinished false.
            if (eventType != null && eventType.Equals("AGREEMENT_CREATED"))
            {
                ReportSentAgreement(vaultApplication, authorization, configuration);
            }

            MFilesAgreement agreementDetails = new MFilesAgreement
            {
                AgreementEvent = incomingAgreementEvent,
                ObjectVersionAndProperties = objectVersionAndProperties,
                XApiUser = VaultAgreementHelper.GetAgreementSender(objectVersionAndProperties, configuration.MF_PD_AdobeSign_Sender)
            };

            // isFinished becomes true only for a workflow-completed event whose stored status is
            // not yet completed. It is passed on to UploadToMFiles.
            bool isFinished = false;
            if (eventType != null && eventType.Equals("AGREEMENT_WORKFLOW_COMPLETED"))
            {
                // A stored status that is already completed means an earlier event was processed,
                // so a repeated completion event is logged and ignored.
                if (MFAdobeSign.Completed(VaultAgreementHelper.GetAgreementStatus(objectVersionAndProperties, vaultApplication)))
                {
                    LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log( MFiles.VAF.Configuration.Logging.LogLevel.Info, $@"Agreement ID: ""{incomingAgreementEvent.agreement.id}"" already in completed state.");
                    return; // nothing to do
                }
                else
                    isFinished = true;
            }
            else if (eventType != null && eventType.Equals("AGREEMENT_ACTION_REQUESTED"))
            {
                // after adding a signer this one comes but the state is still DRAFT
                if (!MFAdobeSign.Editing(VaultAgreementHelper.GetAgreementStatus(objectVersionAndProperties, vaultApplication)))
                    return;
            }
            else if (eventType != null && (eventType.Equals("AGREEMENT_RECALLED") || eventType.Equals("AGREEMENT_REJECTED")))
            {
                // A recall or rejection on an agreement whose status is already failed ends here.
                // Otherwise it falls through to the upload with isFinished false.
                if (MFAdobeSign.Failed(VaultAgreementHelper.GetAgreementStatus(objectVersionAndProperties, vaultApplication)))
                {
                    LogManager.GetLogger(typeof(VaultAgreementHelper))?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Info, $@"Agreement ID: ""{incomingAgreementEvent.agreement.id}"" already in canceled state.");
                    return; // nothing to do
                }
            }

            // The using block disposes the downloaded documents once the upload returns or throws.
            using (MFAdobeSignDocumentsIncoming adobeSignDocuments = mfAdobeSign.GetDocuments(agreementDetails))
            {
                VaultAgreementHelper.UploadToMFiles(vaultApplication, vault, adobeSignDocuments, agreementDetails, objectVersionAndProperties, true, isFinished,
                    agreementsApi, authorization, false, true);
            }
        }

        /// <summary>
        /// Any exception, from the URI, the request or the deserialization, is logged and not
        /// rethrown, so HandleAgreement continues to the upload even when reporting fails.
        /// </summary>
        public static void ReportSentAgreement(VaultApplication vaultApplication, string authorization, Configuration configuration)
        {
            // report used agreement if Adobe OEM enabled
            try
            {
                if (configuration.EnableAdobeOEM)
                {
                    var requestUri = new Uri(configuration.AdobeOEMConfiguration.PartnerModeReportingUrl);
                    var client = new HttpClient();
                    var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
                    var list = new List<KeyValuePair<string, string>>();
                    // The form body carries the subscription ID and the caller's authorization
                    // value as two fields.
                    list.Add(new KeyValuePair<string, string>("SubId", configuration.AdobeOEMConfiguration.MFilesSubscriptionId));
                    list.Add(new KeyValuePair<string, string>("Authorization", authorization));
                    request.Content = new FormUrlEncodedContent(list);
                    request.Headers.Add("x-functions-key", "YOUR_FUNCTIONS_KEY");
                    var response = client.SendAsync(request).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        // Only a success status leads to deserializing the body and storing it.
                        // Any other status is only logged.
                        var result = JsonConvert.DeserializeObject<AdobeSignAccount.UserInfoItem>(response.Content.ReadAsStringAsync().Result);
                        VaultApplication.SetAgreementReportToNVS(vaultApplication.PermanentVault, result);
                        vaultApplication.CheckNotificationSending();
                    }
                    else
                        LogManager.GetLogger(typeof(AgreementEventHandler))?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"Increasing agreement usage failed.");
                }
            }
            catch (Exception ex)
            {
                // The log names the subscription ID so that the failing report can be matched to
                // its subscription.
                LogManager.GetLogger(typeof(AgreementEventHandler))?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"Couldn't get a sent agreement report for the subscription {configuration.AdobeOEMConfiguration.MFilesSubscriptionId}.'\n\n'{ex}");
            }
        }
    }
}
