/*
 * Connects an M-Files vault application to the Adobe Acrobat Sign REST API. It sends vault
 * documents out as new agreements, reads agreement and participant state back for vault objects,
 * and cancels running agreements. On the outgoing path, ExecuteUploadTask runs Upload on a worker
 * thread. Upload sends each file as a transient document, builds the creation request, checks for
 * a duplicate by external id, creates the agreement, polls it and attaches a sender view URL. On
 * the incoming path, Retrieve, GetChangedAgreementInfos and voidSigningProcess fetch AgreementInfo
 * per agreement id, and signerSigningStatus writes per-signer changes into dictionaries shared
 * through VaultApplication. Most network methods first confirm the API connection and return null
 * or an empty result when it fails, and calls carry an x-api-user header of "email:" plus the
 * sender, or null to act as the integration account.
 */
using IO.Swagger.model.agreements;
using MFilesAPI;
using AdobeSignVaultApp.src.WebhookEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using Task = System.Threading.Tasks.Task;
using FileInfo = IO.Swagger.model.agreements.FileInfo;
using System.IO;
using IO.Swagger.Api;
using System.Globalization;
using RestSharp;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace AdobeSignVaultApp
{
    /// <summary>
    /// Keeps no per-call state beyond the VaultApp reference: each public method builds its own API
    /// client from the ApiAccessPoint setting and fetches a fresh bearer token through
    /// GetAdobeAuthorization, unless the caller passes both in.
    /// </summary>
    public class MFAdobeSign
    {

        /// <summary>
        /// Every logging call goes through the null-conditional operator, so a missing logger
        /// silently drops the message instead of throwing.
        /// </summary>
        private MFiles.VAF.Configuration.Logging.ILogger Logger { get; } = MFiles.VAF.Configuration.Logging.LogManager.GetLogger(typeof(MFAdobeSign));

        /// <summary>
        /// Minimal deserialization target for the raw JSON of GET agreements/{id};
        /// AgreementLastEventDate reads only lastEventDate through it, and Newtonsoft ignores all
        /// other JSON fields when mapping onto this type.
        /// </summary>
        internal class AgreementInfoExtended
        {
            public string LastEventDate { get; set; }
        }

        /// <summary>
        /// Supplies configuration, the API and web access point settings, stored tokens and the
        /// per-object signer dictionaries that signerSigningStatus clears and refills.
        /// </summary>
        public VaultApplication VaultApp { get; private set; }
        

        public MFAdobeSign(VaultApplication vaultApp)
        {
            VaultApp = vaultApp;
        }

        #region Upload

        /// <summary>
        /// Synchronous entry for sending documents: it blocks until Upload finishes on a
        /// thread-pool thread and returns the created agreement info. It throws
        /// InformationalException when Upload returned null, which happens only after a failed
        /// connection check. The ref apiUser is emptied when the agreement's sender email differs
        /// from it, which tells the caller that the integration account sent the agreement instead
        /// of the named user.
        /// </summary>
        public IO.Swagger.model.agreements.AgreementInfo ExecuteUploadTask(MFAdobeSignDocumentsOutgoing mfDocs, MFAdobeSignSigners mfSigners, string documentName, string message, MFilesAPI.ObjectVersionAndProperties objVersionAndProperties, List<int> allowedSignerGroupPropertyIDs, bool editing, ref string apiUser)
        {
        
            // The en-US culture is used only as the source of its sortable pattern,
            // yyyy-MM-ddTHH:mm:ss.
            CultureInfo usCultureInfo = CultureInfo.CreateSpecificCulture("en-US");

            // A fresh DateTimeFormatInfo starts from invariant settings; only its full date-time
            // pattern is replaced, so "F" formatting during the upload yields the sortable form.
            DateTimeFormatInfo dateFormat = new DateTimeFormatInfo();
            dateFormat.FullDateTimePattern = usCultureInfo.DateTimeFormat.SortableDateTimePattern;

            // The current culture is cloned because a culture object returned by CurrentCulture
            // can be read-only, while a clone is writable and can take the new format info.
            CultureInfo currentCultureModified = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            currentCultureModified.DateTimeFormat = dateFormat;

            IO.Swagger.model.agreements.AgreementInfo agreementInfo = null;

            // Lambdas can't capture ref parameters, so the value is copied into a local for the
            // task.
            string apiUserAccount = apiUser;
            var t = Task.Run(async () => {
                // The culture is set inside the task, so culture-dependent formatting during
                // Upload sees the sortable pattern while the calling thread keeps its own culture.
                System.Globalization.CultureInfo.CurrentCulture = currentCultureModified;
                agreementInfo = Upload(mfDocs, mfSigners, documentName, message, objVersionAndProperties, allowedSignerGroupPropertyIDs, editing, apiUserAccount);
            });
            // Wait rethrows any exception from Upload wrapped in an AggregateException, so callers
            // see that wrapper rather than the InformationalException itself.
            t.Wait();

            if (agreementInfo == null)
            {
                throw new InformationalException("The Adobe Acrobat Sign API connection couldn't be set up. For more information, contact your M-Files administrator.");
            }

            if (!agreementInfo.SenderEmail.Equals(apiUser, StringComparison.InvariantCultureIgnoreCase))
            {
                apiUser = "";
            }

            return agreementInfo;
        }

        /// <summary>
        /// Uploads the documents and creates an agreements using Adobe Sign API
        /// </summary>
        /// <param name="mfDocs"></param>
        /// <param name="mfSigners"></param>
        /// <param name="documentName"></param>
        /// <param name="message"></param>
        /// <param name="objVersionAndProperties"></param>
        /// <param name="allowedSignerGroupPropertyIDs"></param>
        /// <param name="editing"></param>
        /// <param name="apiUser"></param>
        /// <returns> A newly created agreement's info </returns>
        private AgreementInfo Upload(MFAdobeSignDocumentsOutgoing mfDocs, MFAdobeSignSigners mfSigners, string documentName, string message, MFilesAPI.ObjectVersionAndProperties objVersionAndProperties, List<int> allowedSignerGroupPropertyIDs, bool editing, string apiUser)
        {
            // Without a named sender, editing is always refused, and signing is allowed only when
            // the configuration permits the integration account.
            if (string.IsNullOrEmpty(apiUser))
            {
                if (editing)
                {
                    throw new InformationalException("Sorry, but sending documents for editing requires an Adobe Acrobat Sign account. Without an account, you can send documents for signing only.");
                }
                else if (!VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Use_Integration_Account)
                {
                    throw new InformationalException("Sorry, but sending documents for signing requires an Adobe Acrobat Sign account");
                }
            }

            // Upload the documents and get transientDocumentIDs
            string sign_output = "";
            // Connection failure is logged with the diagnostic output and reported as null, which
            // ExecuteUploadTask turns into a user-facing message.
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return null;
            }
            // Transient documents are uploaded first; the agreement later refers to them only by
            // the returned transient IDs.
            var transientDocumentsApi = new IO.Swagger.Api.TransientDocumentsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            // One bearer token is used for every request of this upload.
            string authorization = GetAdobeAuthorization();
            string transientDocumentId = "";
            string agreementId = "";
            AgreementInfo currentAgreementInfo = null;

            try
            {
                // Restricted names are resolved before any file is sent, so an unknown name stops
                // the whole upload without creating anything remotely.
                var restrictedDocumentIDList = GetAdobeSignRestrictedDocumentIDList(objVersionAndProperties.Properties, mfDocs.MFDocs);
                // Allowed IDs are all file IDs minus the restricted ones; for files f1, f2 and f3
                // with f2 restricted this gives [f1, f3], and Except also drops duplicate IDs.
                var allowedDocumentIDList = mfDocs.MFDocs.Select(d => d.FileID).Except(restrictedDocumentIDList).ToList();

                // Get participantSetsInfo with fileInfos
                List<ParticipantSetInfo> participantSetsInfo = mfSigners.ToAdobeSignSigners(mfDocs, null, allowedDocumentIDList, restrictedDocumentIDList, allowedSignerGroupPropertyIDs, editing);

                // Files keep the order of mfDocs.MFDocs, and each label is the document's FileID,
                // the same IDs used for the cc visible pages below.
                List<IO.Swagger.model.agreements.FileInfo> files = new List<IO.Swagger.model.agreements.FileInfo>();
                foreach (MFAdobeSignDocument doc in mfDocs.MFDocs)
                {
                    // Each file is opened only for its own upload and closed right after;
                    // FileMode.Open throws when the path doesn't exist.
                    using (FileStream fs = new FileStream(doc.FilePath, FileMode.Open))
                    {
                        string filePath = doc.Name; // Needs something because non-empty filePath calls customUpload method in the Adobe API, which leads to an error if VersionNumberHeader not defined (not even null). Value doesn't affect anything.
                        string mimeType = "";

                        // Retry Upload when using the integration account
                        try
                        {
                            // The first attempt always goes out as the named user when one is set;
                            // the header is null for the integration account.
                            transientDocumentId = transientDocumentsApi.CreateTransientDocument(authorization, fs, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser, null, filePath, mimeType).TransientDocumentId;
                        }
                        catch (Exception ex)
                        {
                            // Only an INVALID_USER error triggers a fallback; any other failure
                            // propagates unchanged.
                            if (ex.Message.Contains("INVALID_USER"))
                            {
                                if (editing)
                                {
                                    throw new InformationalException("Sorry, but sending documents for editing requires an Adobe Acrobat Sign account, which seems to be missing for the user " + apiUser + ". Without an account, you can send documents for signing only.\n\n" + ex.Message, ex);
                                }
                                else if (VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Use_Integration_Account)
                                {
                                    // The first attempt may have read part of the stream, so it is
                                    // rewound before the retry without a user.
                                    fs.Position = 0;
                                    transientDocumentId = transientDocumentsApi.CreateTransientDocument(authorization, fs, null, null, filePath, mimeType).TransientDocumentId;
                                    // Clearing the user makes the remaining documents, the
                                    // duplicate check, the creation and the polling all run as the
                                    // integration account.
                                    apiUser = "";
                                }
                                else
                                {
                                    throw new InformationalException("Sorry, but sending documents for signing requires an Adobe Acrobat Sign account, which seems to be missing for the user " + apiUser + ".\n\n" + ex.Message, ex);
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }

                    // Logged once per document while the integration account is in use.
                    if (string.IsNullOrWhiteSpace(apiUser))
                        Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Info, $"The document (ID: {objVersionAndProperties.ObjVer.ID}) was sent to Adobe Acrobat Sign with the Adobe Acrobat Sign integration user account.");

                    // The transient ID pairs with the FileID label so that participant and cc page
                    // visibility can name documents.
                    files.Add(new FileInfo { TransientDocumentId = transientDocumentId, Label = doc.FileID });
                }

                // Create agreementCreationInfo
                AgreementCreationInfo agreementCreationInfo = new AgreementCreationInfo { FileInfos = files };

                // Expiration is optional: with 14 days configured, the agreement expires 14 days
                // after this moment in UTC.
                if (this.VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Default_Agreement_Expire_Enabled)
                {
                    var daysToExpire = this.VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Agreement_Expire_After_days;
                    DateTime? expirationTimeDate = DateTime.UtcNow.AddDays(daysToExpire);
                    agreementCreationInfo.ExpirationTime = expirationTimeDate;
                }

                agreementCreationInfo.ParticipantSetsInfo = participantSetsInfo;
                agreementCreationInfo.SignatureType = AgreementCreationInfo.SignatureTypeEnum.ESIGN;
                agreementCreationInfo.Name = documentName;
                agreementCreationInfo.Message = message;

                // Document visibility is turned on only when at least one document is restricted;
                // otherwise every recipient sees every file.
                agreementCreationInfo.DocumentVisibilityEnabled = restrictedDocumentIDList.Any();

                // By default, agreements are saved as drafts
                if (editing)
                {
                    // For editing, the agreement becomes a DRAFT when recipients may be added
                    // later, and an AUTHORING agreement otherwise.
                    agreementCreationInfo.State = VaultApp.AllowAddingRecipients() ? AgreementCreationInfo.StateEnum.DRAFT : AgreementCreationInfo.StateEnum.AUTHORING;
                }
                else
                {
                    if (mfSigners.Signers.Count == 1 && apiUser != null && mfSigners.Signers[0].EmailLwr == apiUser.ToLower())
                    {
                        agreementCreationInfo.State = AgreementCreationInfo.StateEnum.AUTHORING;
                    }

                    // A signing request is created in the IN_PROCESS state, so the agreement is
                    // sent out at once.
                    agreementCreationInfo.State = AgreementCreationInfo.StateEnum.IN__PROCESS;
                }

                // Add Cc's here. If restricted documents are used, other ccs except Sender and SigningStatus won't be notified after signing (In Progress setSigherInfo)
                string ccEmailString = Helper.GetValue(objVersionAndProperties.Properties, VaultApp.CurrentConfiguration().AdvancedPropConf.MF_PD_AdobeSign_CC, "");
                // A blank or missing cc property leaves Ccs unset.
                if (!string.IsNullOrWhiteSpace(ccEmailString))
                {
                    var emailStringList = ccEmailString.Split(new char[] { ',', ';', '\n', ' ' }).Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p));

                    // If restricted documents are used, the Cc's listed in a below mentioned property are able to see also the restricted documents
                    bool canSeeAdobeSignRestrictedDocuments = false;
                    // The permission property is read only when restricted documents exist and the
                    // property is configured.
                    if (restrictedDocumentIDList.Any() && Helper.CheckPropertyValue(VaultApp.CurrentConfiguration().AdvancedPropConf.MF_PD_AdobeSign_CC_Can_See_Restricted_Documents))
                    {
                        PropertyValue prop = objVersionAndProperties.Properties.GetProperty(VaultApp.CurrentConfiguration().AdvancedPropConf.MF_PD_AdobeSign_CC_Can_See_Restricted_Documents);
                        // A missing or NULL permission value leaves the cc restricted to the
                        // allowed documents.
                        if (prop != null && !prop.Value.IsNULL())
                            canSeeAdobeSignRestrictedDocuments = Convert.ToBoolean(prop.TypedValue.Value);
                    }

                    List<AgreementCcInfo> ccs = new List<AgreementCcInfo>();
                    foreach (var email in emailStringList)
                    {
                        AgreementCcInfo cc = new AgreementCcInfo(email);
                        // Visible pages are set only with restricted documents present; otherwise
                        // the cc keeps the default of seeing everything.
                        if (restrictedDocumentIDList.Any())
                        {
                            // With files f1, f2 and f3 and f2 restricted, a permitted cc sees [f1,
                            // f3, f2] and any other cc sees [f1, f3].
                            if (canSeeAdobeSignRestrictedDocuments)
                                cc.VisiblePages = allowedDocumentIDList.Concat(restrictedDocumentIDList).ToList();
                            else
                                cc.VisiblePages = allowedDocumentIDList;
                        }
                        ccs.Add(cc);
                    }
                    agreementCreationInfo.Ccs = ccs;
                }

                // The external id joins the document name, the version number and the ObjID text
                // with no separator; it is both the duplicate-check key and the id stored on the
                // agreement.
                string documentID = documentName + objVersionAndProperties.ObjVer.Version.ToString() + objVersionAndProperties.ObjVer.ObjID.ToString();
                agreementCreationInfo.ExternalId = new ExternalId() { Id = documentID };

                // Check for duplicates before uploading
                var agreementsApiForDuplicateCheck = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
                // The duplicate check runs under the same user as the creation, so it searches
                // only agreements that user can see.
                string adobeApiUser = string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser;

                // Any agreement already carrying this external id stops the upload with a plain
                // Exception, not an InformationalException.
                var res = agreementsApiForDuplicateCheck.GetAgreements(authorization, adobeApiUser,
                    externalId: documentID);

                if (res != null && res.UserAgreementList != null && res.UserAgreementList.Count > 0)
                {
                    throw new Exception("Duplicate document found in Adobe Sign");
                }

                AgreementsApi agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
                // Send a POST request via API to Adobe Acrobat Sign and get the ID of the newly created agreement
                agreementId = agreementsApi.CreateAgreement(authorization, agreementCreationInfo, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser).Id;

                // Retreive the agreement info after its fields have broadly been set
                for ( int i = 0; i < 10; i++)
                {
                    // Polls up to 10 times, 500 ms apart (about 5 seconds), until the documents
                    // are processed; after the last try the latest info is used whatever its
                    // status.
                    currentAgreementInfo = agreementsApi.GetAgreementInfo(authorization, agreementId, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
                    if (currentAgreementInfo.Status != AgreementInfo.StatusEnum.DOCUMENTS_NOT_YET_PROCESSED) break;
                    System.Threading.Thread.Sleep(500);
                }

                // Inject correct lw signing url (with agreement ID instead of document key) in ExternalId.ID field
                string lwAuthoringUrl = "";
                // A sender view URL is requested only for a named user; with the integration
                // account the URL stays empty.
                if (!string.IsNullOrWhiteSpace(apiUser))
                {
                    // AUTHORING maps to SENDERVIEWAUTHORING, DRAFT to SENDERVIEWEDIT, and any
                    // other state to SENDERECIPIENTVIEWING.
                    AgreementViewInfo.NameEnum agreementViewType = agreementCreationInfo.State == AgreementCreationInfo.StateEnum.AUTHORING
                                                                    ? AgreementViewInfo.NameEnum.SENDERVIEWAUTHORING
                                                                    : agreementCreationInfo.State == AgreementCreationInfo.StateEnum.DRAFT
                                                                        ? AgreementViewInfo.NameEnum.SENDERVIEWEDIT : AgreementViewInfo.NameEnum.SENDERECIPIENTVIEWING;
                    lwAuthoringUrl = GetAgreementUrl(currentAgreementInfo.Id, agreementViewType, apiUser, agreementsApi, authorization);
                }
                // The returned info carries the view URL in ExternalId.Id instead of the external
                // id sent at creation, and an empty string when the integration account was used.
                currentAgreementInfo.ExternalId = new ExternalId() { Id = lwAuthoringUrl };
            }
            catch (Exception)
            {
                throw;
            }
            
            // Logs the serialized object version and the full agreement info for tracing.
            this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Info, $"Agreement created for M - Files object\n\n {JsonConvert.SerializeObject(objVersionAndProperties.ObjVer)}\n\n{JsonConvert.SerializeObject(currentAgreementInfo)}");

            return currentAgreementInfo;
        }

        /// <summary>
        /// Gives a list of IDs of Adobe Acrobat Sign docs which should be shown as restricted in the receivers' email
        /// </summary>
        /// <param name="values"></param>
        /// <param name="allDocList"></param>
        /// <returns></returns>
        private List<string> GetAdobeSignRestrictedDocumentIDList(PropertyValues values, List<MFAdobeSignDocument> allDocList)
        {
            // Docs which should be sent as restricted are stored in a MF property
            string restrictedDocNames = Helper.GetValue(values, VaultApp.CurrentConfiguration().AdvancedPropConf.MF_PD_AdobeSign_Restricted_Document_Names, "");

            // An empty result means no document is restricted.
            List<string> adobeSignRestrictedDocIDs = new List<string>();
            // A missing property yields the default "", so nothing is restricted.
            if (restrictedDocNames != "")
            {
                // Only commas separate names here, unlike the cc list; "A.pdf, B.pdf" yields the
                // two trimmed names.
                foreach (string docName in restrictedDocNames.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)))
                {
                    // Matching is exact and case-sensitive against the document name, and the
                    // first match wins.
                    var restrictedDocument = allDocList.Find(i => i.Name == docName) ;
                    if (restrictedDocument != null)
                    {
                        adobeSignRestrictedDocIDs.Add(restrictedDocument.FileID);
                    }
                    else
                    {
                        // A name that matches no document being sent aborts the send with a
                        // user-facing message.
                        throw new InformationalException($"The document can't be sent for signing because the document \"{docName}\" specified as a property value doesn't exist.");
                    }
                }
            }

            return adobeSignRestrictedDocIDs;
        }

        /// <summary>
        /// Reads the agreement's ETag from the response headers of a raw GET, which
        /// voidSigningProcess needs for its state update. If the body reports INVALID_USER, it
        /// retries without a user when the integration account is allowed and clears the ref
        /// apiUser, so the caller switches to the integration account; otherwise it throws a
        /// message about the missing account. It returns null when no ETag header is present.
        /// </summary>
        private string AgreementETag(string agreementID, string authorization, ref string apiUser)
        {
            RestClient restClient = new RestClient(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            RestRequest restRequest = new RestRequest("agreements/" + agreementID, Method.GET);
            restRequest.AddHeader("Authorization", authorization);
            restRequest.AddHeader("x-api-user", string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);

            IRestResponse restResponse = restClient.Execute(restRequest);

            // The check looks at the response body text, so it also fires on any other response
            // containing that text.
            if (restResponse.Content.Contains("INVALID_USER"))
            {
                if (!string.IsNullOrWhiteSpace(apiUser) && VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Use_Integration_Account)
                {
                    // Retry with account limitations
                    RestRequest restRequestRetryWithoutUser = new RestRequest("agreements/" + agreementID, Method.GET); ;
                    restRequestRetryWithoutUser.AddHeader("Authorization", authorization);
                    restRequestRetryWithoutUser.AddHeader("x-api-user", null);
                    restResponse = restClient.Execute(restRequestRetryWithoutUser);
                    // Cleared so that the ETag and every later call in voidSigningProcess use the
                    // same identity.
                    apiUser = "";
                }
                else
                {
                    throw new InformationalException($"Sorry, but canceling document signing requires an Adobe Acrobat Sign account, which seems to be missing for the user \"{apiUser}\".");
                }
            }

            // Header names are compared exactly, so only a header spelled "ETag" is found.
            var eTagParameter = restResponse.Headers.ToList().Find(x => x.Name == "ETag");
            return eTagParameter?.Value?.ToString();
        }

        /// <summary>
        /// Same ETag lookup for a webhook, always as the integration account and without a user
        /// fallback; it returns null when the header is absent.
        /// </summary>
        public string WebhookETag(string webhookID, string authorization)
        {
            RestClient restClient = new RestClient(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            RestRequest restRequest = new RestRequest($"webhooks/{webhookID}", Method.GET);
            restRequest.AddHeader("Authorization", authorization);
            restRequest.AddHeader("x-api-user", null);

            IRestResponse restResponse = restClient.Execute(restRequest);

            var eTagParameter = restResponse.Headers.ToList().Find(x => x.Name == "ETag");
            return eTagParameter?.Value?.ToString();
        }

        /// <summary>
        /// Returns the date when the last event happened to the agreement
        /// </summary>
        /// <param name="agreementID">Agreement ID</param>
        /// <param name="apiUser">The email of the user on which behalf the API call is made</param>
        /// <returns>The date when the last event happened</returns>
        private DateTime? AgreementLastEventDate(string agreementID, string authorization, string apiUser)
        {
            RestClient restClient = new RestClient(this.VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            RestRequest restRequest = new RestRequest("agreements/" + agreementID, Method.GET);
            restRequest.AddHeader("Authorization", authorization);
            restRequest.AddHeader("x-api-user", string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);

            IRestResponse restResponse = restClient.Execute(restRequest);
            AgreementInfoExtended info = JsonConvert.DeserializeObject<AgreementInfoExtended>(restResponse.Content);
            DateTime ret = DateTime.UtcNow;
            // TryParse uses the current culture; a parsed value whose Kind is local or unspecified
            // is treated as local time by ToUniversalTime.
            if (DateTime.TryParse(info.LastEventDate, out ret))
            {
                ret = ret.ToUniversalTime();
            }
            return ret;
        }

        /// <summary>
        /// Returns the bearer header value from the tokens held by VaultApp; each call may trigger
        /// the token logic in AdobeAuthorization.
        /// </summary>
        private string GetAdobeAuthorization()
        {
            return AdobeAuthorization.GetTokens(VaultApp.AdobeTokens, VaultApp).GetBearerToken();
        }

        #endregion Upload

        #region Retrieve

        /// <summary>
        /// Gets all the workflow related info about the documents in an agreement and the agreement from 
        /// Adobe Acrobat Sign and retrieve the latest version of the documents from Adobe
        /// </summary>
        /// <param name="agreementObjectDict"></param>
        /// <returns> List of documents in the incoming documents format </returns>
        public List<MFAdobeSignDocumentsIncoming> Retrieve(Dictionary<string, MFilesAPI.ObjectVersionAndProperties> agreementObjectDict)
        {

            List<MFAdobeSignDocumentsIncoming> structDocsMapping = new List<MFAdobeSignDocumentsIncoming>();

            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                // Connection failure yields an empty list, which callers can't tell apart from
                // "nothing changed".
                return structDocsMapping;
            }

            var agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            string authorization = GetAdobeAuthorization();

            List<AdobeSignVaultApp.src.Helper.MFilesAgreement> agreements = new List<AdobeSignVaultApp.src.Helper.MFilesAgreement>();

            // Despite its name, the flag records that the summary warning was already written, so
            // without debug logging it appears only once per call.
            bool firstExceptionWriteNeeded = false;
            // Get AgreementInfo and convert them into eventStructs for later parsing. In this case this uses instead of APi event notifications, AgreementInfos.
            foreach (var key in agreementObjectDict.Keys)
            {
                try
                {
                    var pair = agreementObjectDict[key];
                    // An empty sender email makes the request run as the integration account.
                    string apiUser = AdobeAuthorization.GetEmailFromProperty(pair, VaultApp.CurrentConfiguration().MF_PD_AdobeSign_Sender.ID);
                    AgreementInfo currentAgreementInfo = agreementsApi.GetAgreementInfo(authorization, key, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);

                    agreements.Add(new AdobeSignVaultApp.src.Helper.MFilesAgreement { AgreementInfo = currentAgreementInfo, ObjectVersionAndProperties = pair, XApiUser = apiUser });
                }
                catch (Exception ex)
                {
                    // This is here because when webhooks notified the deleting of an agreement, it's no more available in Adobe Acrobat Sign side and it was properly removed from MFiles at that time
                    if (VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Write_Debug_Information)
                    {
                        this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"Error occured when trying to get info of agreement ´{key}.\n\n {ex.Message}");
                    }
                    else if (!firstExceptionWriteNeeded)
                    {
                        this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"Error occured when trying to get info of some of the agreements.");
                        firstExceptionWriteNeeded = true;
                    }
                    continue;
                }
            }

            foreach (var agreement in agreements)
            {
                try
                {
                    AgreementEventList agreementEvents = null;
                    bool signerSigningChanged = false;

                    try
                    {
                        // Events are passed by ref so a list loaded inside is reused below; any
                        // failure is logged and counts as no signer change.
                        signerSigningChanged = this.signerSigningStatus(agreementsApi, authorization, ref agreementEvents, agreement);
                    }
                    catch (Exception ex)
                    {
                        this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"{ex.Message}");
                    }

                    // Trigger retrieval of the agreement and its documents, if signers' signing status changed, or agreement status changed if
                    // it's different than DRAFT or AUTHORING
                    if (signerSigningChanged || Failed(agreement.AgreementInfo.Status.Value.ToString()) || Completed(agreement.AgreementInfo.Status.Value.ToString()))
                    {
                        try
                        {
                            // Events are fetched here only when signerSigningStatus did not
                            // already load them.
                            if (agreementEvents == null)
                            {
                                agreementEvents = agreementsApi.GetEvents(authorization, agreement.AgreementInfo.Id, string.IsNullOrWhiteSpace(agreement.XApiUser) ? null : "email:" + agreement.XApiUser);
                            }

                            // Precedence is the latest failure-type event date, then the latest
                            // completion event date, then the original creation date; CreatedDate
                            // thus carries the date of the outcome.
                            agreement.AgreementInfo.CreatedDate = FailedDate(agreementEvents) ?? CompletedDate(agreementEvents) ?? agreement.AgreementInfo.CreatedDate;
                            // Message becomes the first failure comment, or "" when there is none.
                            agreement.AgreementInfo.Message = FailedComment(agreementEvents);
                        }
                        catch (Exception ex)
                        {
                            this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"{ex.Message}");

                            // When events can't be read, the agreement's lastEventDate stands in
                            // for the outcome date.
                            agreement.AgreementInfo.CreatedDate = AgreementLastEventDate(agreement.AgreementInfo.Id, authorization, agreement.XApiUser);
                        }

                        // Created only for agreements that passed the filter above; the shared API
                        // client and token are handed over.
                        structDocsMapping.Add(new MFAdobeSignDocumentsIncoming(agreementsApi, authorization, agreement, VaultApp));
                    }
                }
                // Warn if some error
                catch (Exception ex)
                {
                    // One failing agreement is logged and skipped without stopping the others.
                    this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"Error occured when retrieving agreement {agreement.AgreementInfo.Id}.\n\n {ex.Message}");
                    continue;
                }
            }

            return structDocsMapping;
        }

        /// <summary>
        /// Returns the agreements of the given keys that need processing: any agreement not in
        /// DRAFT or AUTHORING, plus AUTHORING agreements whose vault status property still reads
        /// DRAFT. Plain drafts are skipped. Unlike Retrieve, it neither reads events nor computes
        /// signer changes.
        /// </summary>
        public List<AdobeSignVaultApp.src.Helper.MFilesAgreement> GetChangedAgreementInfos(Dictionary<string, MFilesAPI.ObjectVersionAndProperties> agreementObjectDict)
        {

            List<AdobeSignVaultApp.src.Helper.MFilesAgreement> agreements = new List<AdobeSignVaultApp.src.Helper.MFilesAgreement>();

            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                // Connection failure yields an empty list.
                return agreements;
            }

            var agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            string authorization = GetAdobeAuthorization();

            bool firstExceptionWriteNeeded = false;
            // Get AgreementInfo and convert them into eventStructs for later parsing. In this case this uses instead of APi event notifications, AgreementInfos.
            foreach (var key in agreementObjectDict.Keys)
            {
                try
                {
                    var pair = agreementObjectDict[key];
                    string apiUser = AdobeAuthorization.GetEmailFromProperty(pair, VaultApp.CurrentConfiguration().MF_PD_AdobeSign_Sender.ID);

                    // GetAgreementFromAdobe confirms the connection again for every key; a null
                    // result makes the status access below throw, and that key is logged and
                    // skipped.
                    AgreementInfo currentAgreementInfo = GetAgreementFromAdobe(key, apiUser, agreementsApi, authorization);

                    // Statuses are compared by enum name, so OUT_FOR_SIGNATURE is kept at once.
                    if (!Editing(currentAgreementInfo.Status.Value.ToString()))
                    {
                        agreements.Add(new AdobeSignVaultApp.src.Helper.MFilesAgreement { AgreementInfo = currentAgreementInfo, ObjectVersionAndProperties = pair, XApiUser = apiUser });
                    }
                    // An agreement being authored needs a further check against the status stored in the object
                    else if (currentAgreementInfo.Status == AgreementInfo.StatusEnum.AUTHORING)
                    {
                        PropertyValue propStatus;
                        pair.Properties.TryGetProperty(VaultApp.CurrentConfiguration().MF_PD_AdobeSign_Status, out propStatus);
                        // A missing property gives null, and the object is then not added.
                        string objectCurrentStatus = propStatus?.Value.GetValueAsText(false);
                        // Only if the object still has the draft status
                        if (objectCurrentStatus == IO.Swagger.model.agreements.AgreementInfo.StatusEnum.DRAFT.ToString())
                        {
                            // The object was saved as a draft while the remote agreement has moved
                            // to authoring, so it is reported as changed.
                            agreements.Add(new AdobeSignVaultApp.src.Helper.MFilesAgreement { AgreementInfo = currentAgreementInfo, ObjectVersionAndProperties = pair, XApiUser = apiUser });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This is here because when webhooks notified the deleting of an agreement, it's no more available in Adobe Acrobat Sign side and it was properly removed from MFiles at that time
                    if (VaultApp.CurrentConfiguration().AdvancedConf.AdobeSign_Write_Debug_Information)
                    {
                        this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"Error occured when trying to get info of agreement {key}\n\n{ex.Message}");
                    }
                    else if (!firstExceptionWriteNeeded)
                    {
                        this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"Error occured when trying to get info of some of the agreements.");
                        firstExceptionWriteNeeded = true;
                    }

                    // Failed keys are skipped with the same once-only summary warning as in
                    // Retrieve.
                    continue;
                }
            }

            return agreements;
        }

        /// <summary>
        /// Reads an agreement and reshapes it for display. For any state other than AUTHORING or
        /// DRAFT, CreatedDate becomes the latest failure-type date, else the first REQUIREDACTION
        /// date, else the creation date, and Message the failure comment. Unless the agreement is
        /// cancelled or expired, Status is replaced by the status implied by the role of the first
        /// participant set. Returns null when the connection check fails.
        /// </summary>
        public AgreementInfo GetAgreementInfo(string agreementID, string apiUser, IO.Swagger.Api.AgreementsApi agreementsApi = null, string authorization = "")
        {
            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return null;
            }

            // The client and token are created only when the caller did not pass them, so loops
            // can reuse one of each.
            if (agreementsApi == null)
            {
                agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            }

            if (string.IsNullOrWhiteSpace(authorization))
            {
                authorization = GetAdobeAuthorization();
            }

            AgreementInfo currentAgreementInfo = agreementsApi.GetAgreementInfo(authorization, agreementID, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);

            if (currentAgreementInfo.Status != AgreementInfo.StatusEnum.AUTHORING && currentAgreementInfo.Status != AgreementInfo.StatusEnum.DRAFT)
            {
                var agreementEvents = agreementsApi.GetEvents(authorization, currentAgreementInfo.Id, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
                currentAgreementInfo.CreatedDate = FailedDate(agreementEvents) ?? ActionRequestedDate(agreementEvents) ?? currentAgreementInfo.CreatedDate;
                currentAgreementInfo.Message = FailedComment(agreementEvents);

                // A first participant set with role SIGNER gives OUT_FOR_SIGNATURE, and APPROVER
                // gives OUT_FOR_APPROVAL.
                if (!Failed(currentAgreementInfo.Status.Value.ToString()))
                {
                    // This will update status depending on who has interaction need
                    currentAgreementInfo.Status = RoleToStatus(currentAgreementInfo.ParticipantSetsInfo.FirstOrDefault().Role);
                }
            }

            return currentAgreementInfo;
        }

        /// <summary>
        /// Unprocessed read of one agreement, with the same connection check and optional reuse of
        /// client and token; returns null on connection failure.
        /// </summary>
        public AgreementInfo GetAgreementFromAdobe(string agreementID, string apiUser, IO.Swagger.Api.AgreementsApi agreementsApi = null, string authorization = "")
        {
            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return null;
            }

            if (agreementsApi == null)
            {
                agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            }

            if (string.IsNullOrWhiteSpace(authorization))
            {
                authorization = GetAdobeAuthorization();
            }

            return agreementsApi.GetAgreementInfo(authorization, agreementID, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
        }

        /// <summary>
        /// Builds the incoming documents for one agreement with a new client and token; returns
        /// null on connection failure, and the caller must dispose the result.
        /// </summary>
        public MFAdobeSignDocumentsIncoming GetDocuments(AdobeSignVaultApp.src.Helper.MFilesAgreement agreement)
        {
            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return null;
            }

            var agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            string authorization = GetAdobeAuthorization();

            return new MFAdobeSignDocumentsIncoming(agreementsApi, authorization, agreement, VaultApp);
        }

        /// <summary>
        /// Cancels an agreement and writes the result to the vault object. It gets the ETag first,
        /// which may switch the method to the integration account, reads the pre-cancel info and
        /// sends a CANCELLED state that notifies the participants. A former draft is stored as
        /// cancelled right away. Otherwise it polls, takes the date and comment from the events,
        /// records signer changes and uploads the result to the vault, disposing the incoming
        /// documents afterwards. Returns null when the connection check fails.
        /// </summary>
        public AgreementInfo voidSigningProcess(string agreementID, string voidSigningMessage, ObjectVersionAndProperties objVersionAndProperties, Vault vault, string apiUser)
        {
            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return null;
            }

            AgreementsApi agreementsApi = new AgreementsApi(this.VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            string authorization = GetAdobeAuthorization();

            // Called before any other request because it may clear apiUser, and every later call
            // must use the identity that worked.
            string agreementETag = AgreementETag(agreementID, authorization, ref apiUser);

            // Read before cancelling because afterwards the status no longer shows whether the
            // agreement was a draft.
            AgreementInfo processStopAgreementInfo = agreementsApi.GetAgreementInfo(authorization, agreementID, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);

            try
            {
                // The ETag goes with the update as the version the change applies to.
                agreementsApi.UpdateAgreementState(authorization, agreementETag, agreementID, new AgreementStateInfo()
                {
                    State = AgreementStateInfo.StateEnum.CANCELLED,
                    AgreementCancellationInfo = new AgreementCancellationInfo()
                    {
                        Comment = voidSigningMessage,
                        NotifyOthers = true
                    }
                },
                string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
            }
            catch (Exception ex)
            {
                // Ignore exception if it's caused by the tried action to change. Failed earlier
                AgreementInfo failedAgreementInfo = agreementsApi.GetAgreementInfo(authorization, agreementID, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
                // A failed update is judged by the current remote state: completed agreements get
                // a user-facing message.
                if (Completed(failedAgreementInfo.Status.Value.ToString()))
                {
                    throw new InformationalException("Sorry, but you can't cancel the signing process because it has already been completed.\n\n" + ex.Message, ex);
                }
                else if (!Failed(failedAgreementInfo.Status.Value.ToString()))
                {
                    // Cancelled or expired agreements fall through and are processed as cancelled;
                    // any other state rethrows the original error.
                    throw;
                }
            }

            // A draft has no events, so its cancellation is stored directly
            if (processStopAgreementInfo.Status == AgreementInfo.StatusEnum.DRAFT)
            {
                // A draft has no cancel event to read a date from, so the status and current UTC
                // time are set locally.
                processStopAgreementInfo.Status = AgreementInfo.StatusEnum.CANCELLED;
                processStopAgreementInfo.CreatedDate = DateTime.UtcNow;

                AdobeSignVaultApp.src.Helper.MFilesAgreement mfAgreement = new AdobeSignVaultApp.src.Helper.MFilesAgreement() { AgreementInfo = processStopAgreementInfo, ObjectVersionAndProperties = objVersionAndProperties, XApiUser = apiUser };
                // No incoming documents are passed for a draft; only the agreement state is
                // written to the object.
                VaultAgreementHelper.UploadToMFiles(VaultApp, vault, null, mfAgreement, objVersionAndProperties, false, true, agreementsApi, authorization, true, false);
                return processStopAgreementInfo;
            }            

            AgreementInfo currentAgreementInfo = null;
            // Wait until the agreement is available or max 5 sec 
            for (int i = 0; i < 10; i++)
            {
                // Polls at most 10 times, 500 ms apart, and then continues with the last info
                // read.
                currentAgreementInfo = agreementsApi.GetAgreementInfo(authorization, agreementID, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
                if (currentAgreementInfo.Status != AgreementInfo.StatusEnum.DOCUMENTS_NOT_YET_PROCESSED) break;
                System.Threading.Thread.Sleep(500);
            }

            // Secure not calculating voiding date locally
            AgreementEventList events = null;
            try
            {
                events = agreementsApi.GetEvents(authorization, agreementID, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser);
                // The latest failure-type event date is used, with current UTC time only when no
                // such event exists.
                currentAgreementInfo.CreatedDate = FailedDate(events) ?? DateTime.UtcNow;
                currentAgreementInfo.Message = FailedComment(events);
            }
            catch (Exception ex)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"{ex.Message}");
                // If events can't be read, the date comes from lastEventDate, and Message keeps
                // the remote value.
                currentAgreementInfo.CreatedDate = AgreementLastEventDate(agreementID, authorization, apiUser);
            }

            var structMapping = new List<MFAdobeSignDocumentsIncoming>();
            // signerSigningStatus reads the id, createdDate and status of AgreementEvent, so they
            // are built here from the info; createdDate is formatted with the current culture.
            AdobeSignVaultApp.src.Helper.MFilesAgreement currentMFAgreement = new AdobeSignVaultApp.src.Helper.MFilesAgreement() { ObjectVersionAndProperties = objVersionAndProperties, AgreementEvent = new AdobeAcrobatSignEvent() { agreement = new AgreementBase() { id = currentAgreementInfo.Id, createdDate = currentAgreementInfo.CreatedDate.ToString(), status = currentAgreementInfo.Status.ToString() } }, XApiUser = apiUser };
            structMapping.Add(new MFAdobeSignDocumentsIncoming(agreementsApi, authorization, currentMFAgreement, VaultApp));
            try
            {
                // Runs before the upload so the per-object dictionaries on VaultApp hold this
                // agreement's signer changes when UploadToMFiles is called; failures are only
                // logged.
                signerSigningStatus(agreementsApi, authorization, ref events, currentMFAgreement);
            }
            catch (Exception ex)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"{ex.Message}");
            }

            try
            {
                foreach (var structDoc in structMapping)
                {
                    VaultAgreementHelper.UploadToMFiles(VaultApp, vault, structDoc, currentMFAgreement, objVersionAndProperties, true, true, agreementsApi, authorization, true, true);
                }
            }
            finally
            {
                // Disposal runs in finally, so the documents are released even when the upload
                // throws.
                foreach (var structDoc in structMapping)
                {
                    structDoc.Dispose();
                }
            }
            
            return currentAgreementInfo;
        }

        /// <summary>
        /// Decides whether any participant completed or rejected after the object's LatestChange
        /// value and records each such change. Entries for known signers go to
        /// allNewSignersSignedObjectsInfo[object ID][tracked property ID] as (signer object ID,
        /// date, status text). Participants without a resolved signer go to
        /// allNewAddedSignersSignedInfo[object ID] as (email, date, status text). Both per-object
        /// entries are cleared at the start of each call. Events are fetched lazily and handed back
        /// through the ref parameter.
        /// </summary>
        public bool signerSigningStatus(IO.Swagger.Api.AgreementsApi agreementsApi, string authorization, ref AgreementEventList agreementEvents, AdobeSignVaultApp.src.Helper.MFilesAgreement mfilesAgreement)
        {
            // Do nothing if it's a draft or being authored
            if (mfilesAgreement.AgreementEvent.agreement.status == "DRAFT" || mfilesAgreement.AgreementEvent.agreement.status == "AUTHORING")
            {
                return false;
            }


            bool signingStatusChanged = false;
      
            List<int> trackStatusChangesForTheseSigners = new List<int>();
            bool overallChange = false; // If status of overall object depends on any of the signers. Only this way could support multiple workflows
     
            // iterate all states in all workflow specific tracking info
            int workflowID = mfilesAgreement.ObjectVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(mfilesAgreement.ObjectVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
            // Each entry's first value is a property ID, and -1 marks that the object's overall
            // status depends on every signer.
            foreach (var pair in VaultApp.trackSigningProcessPropertiesDict[workflowID])
            {
                var propValue = mfilesAgreement.ObjectVersionAndProperties.Properties.SearchForPropertyEx(pair.Value[0], true);
                if (pair.Value[0] == -1)
                {
                    // With overallChange set, every known signer counts as tracked, which allows
                    // several workflows to share the logic.
                    overallChange = true;
                }
                // First tuple element is object property to be tracked, second is prop to track a whole document change and third signer property relating to the tracked prop
                if (propValue != null)
                {
                    // Every signer referenced by a tracked property is collected; a property
                    // listing signers 5 and 8 adds [5, 8].
                    foreach (Lookup propLookup in propValue.TypedValue.GetValueAsLookups())
                    {
                        // get signer prop values
                        trackStatusChangesForTheseSigners.Add(propLookup.Item);
                    }
                }
            }

            // Both dictionaries are keyed by object ID and reset together, so after this call they
            // hold only this run's results.
            if (this.VaultApp.allNewSignersSignedObjectsInfo.ContainsKey(mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID))
            {
                this.VaultApp.allNewSignersSignedObjectsInfo[mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID].Clear();
                this.VaultApp.allNewAddedSignersSignedInfo[mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID].Clear();
            }
            else
            {
                VaultApp.allNewSignersSignedObjectsInfo.Add(mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID, new Dictionary<int, List<Tuple<int, DateTime, string>>>());
                List<Tuple<string, DateTime, string>> newAddedSigners = new List<Tuple<string, DateTime, string>>();
                this.VaultApp.allNewAddedSignersSignedInfo.Add(mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID, newAddedSigners);

            }

            // Signers resolved from the object are matched to participants by lowercased email.
            var signerInfo = VaultApp.ResolveSigners(mfilesAgreement.ObjectVersionAndProperties);

            // This is an additional more deatilled REST call, because interesting signer status info needs, like ID for further data event REST call are not given in workflow events
            MembersInfo agreementMembers = agreementsApi.GetAllMembers(authorization, mfilesAgreement.AgreementEvent.agreement.id, string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : "email:" + mfilesAgreement.XApiUser);

            // When true, signing order comes from the resolved signers' RoutingOrder instead of
            // the participant set's Order.
            bool signOrderDetectionFailureFlag = false;
            try
            {
                if (VaultApp.CurrentConfiguration().AdvancedPropConf.MF_PD_AdobeSign_DisableAdobeSignRouting != null)
                {
                    PropertyValue pv = mfilesAgreement.ObjectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(mfilesAgreement.ObjectVersionAndProperties.ObjVer,
                        VaultApp.CurrentConfiguration().AdvancedPropConf.MF_PD_AdobeSign_DisableAdobeSignRouting.ID);

                    if ((pv != null))
                    {
                        // The property value is parsed from its text; anything that isn't a
                        // boolean leaves the flag false.
                        bool.TryParse(pv.TypedValue.Value.ToString(), out signOrderDetectionFailureFlag);
                    }
                }
            }
            catch
            {
                // do nothing, always print as email sent order
            }

            if (!signOrderDetectionFailureFlag)
            {
                // When recipients may be added and no set has an Order above 1, Order gives no
                // sequence, so RoutingOrder is used.
                signOrderDetectionFailureFlag = VaultApp.AllowAddingRecipients() ? !agreementMembers.ParticipantSets.Any(s => s.Order > 1) : false;
            }

            // For every participant group in members info object
            foreach (var participantSetInfo in agreementMembers.ParticipantSets)
            {
                // Find the signer from the preresolved signers list
                MFAdobeSignSigner signer = null;
                // The first member whose email matches a resolved signer identifies the set.
                foreach (var participantInfo in participantSetInfo.MemberInfos)
                {
                    signer = signerInfo.Signers.Find(s => s.EmailLwr == participantInfo.Email.ToLower());
                    if (signer != null) break;
                }

                // No match can mean a delegate: the first member is treated as a delegate, and its
                // delegator is looked up in the events.
                if (signer == null)
                {
                    // This can be a signer to whom the signing has been delegated

                    if (agreementEvents == null)
                    {
                        agreementEvents = agreementsApi.GetEvents(authorization, mfilesAgreement.AgreementEvent.agreement.id, string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : "email:" + mfilesAgreement.XApiUser);
                    }

                    // Since we only get the ID and the Status here, we need to get more details in order to check whether this is the correct signer.
                    var listenedParticipantSetInfo = participantSetInfo.MemberInfos.FirstOrDefault();
                    string delegatorEmail = "";
                    string delegatorId = "";

                    // GetDelegator returns the delegator's participant ID, or "" when no
                    // delegation event names this member.
                    GetDelegator(agreementEvents, listenedParticipantSetInfo.Id, ref delegatorId);
                    if (!string.IsNullOrWhiteSpace(delegatorId))
                    {
                        foreach (var pSet in agreementMembers.ParticipantSets)
                        {
                            // The delegator's email is looked up across all sets, and the first
                            // set containing that ID wins.
                            delegatorEmail = pSet.MemberInfos.Where(s => s.Id == delegatorId).Select(s => s.Email).FirstOrDefault();
                            if (!string.IsNullOrWhiteSpace(delegatorEmail))
                            {
                                break;
                            }
                        }
                    }

                    // The delegator's email maps the set back to the signer originally resolved
                    // from the object.
                    if (!string.IsNullOrWhiteSpace(delegatorEmail))
                        signer = signerInfo.Signers.Find(s => s.EmailLwr == delegatorEmail.ToLower());
                }
                
                // Calculate signer signinOrder for updated objects if not managed earlier
                int signingOrder = 0;
                bool allowSigningOrderEscalatingFlag = false;
                // RoutingOrder is trusted only when exactly one resolved signer has this email
                // and, when the set has a name, the same name; one email listed twice under
                // different names becomes unique through the set name.
                if (!signOrderDetectionFailureFlag && VaultApp.AllowAddingRecipients())
                {
                    allowSigningOrderEscalatingFlag = signerInfo.Signers.Count(s => s.EmailLwr == signer?.EmailLwr && (!string.IsNullOrWhiteSpace(participantSetInfo.Name) ? s.Name == participantSetInfo.Name : true )) == 1;
                }

                if (signOrderDetectionFailureFlag || allowSigningOrderEscalatingFlag)
                {
                    if (signerInfo.Signers.Count > 0)
                    {
                        // A RoutingOrder that is missing or not a number leaves the order at 0,
                        // and no tracked property is then found.
                        Int32.TryParse(signerInfo.Signers.Where(s => s.EmailLwr == signer?.EmailLwr && (!string.IsNullOrWhiteSpace(participantSetInfo.Name) ? s.Name == participantSetInfo.Name : true)).Select(s => s.RoutingOrder).FirstOrDefault() ?? "", out signingOrder);
                    }
                }
                else
                {
                    // Otherwise Adobe's participant set order is used as is.
                    signingOrder = (int)participantSetInfo.Order;  
                }

                var trackedAdobeSignPropValueID = -1;
                int i = 0;
                var prevWorkflowSigningOrders = VaultApp.trackSigningProcessPropertiesDict[workflowID].Keys;
                int prevSignerOrderNum = 0;
                // Find out which property correspaondes the changed prop by iterating signers in truther in sequential order
                if (signingOrder > 0 && prevWorkflowSigningOrders.Count >= (signingOrder  - 1))
                {
                    // The tracked property keys are walked in order, counting only those with a
                    // non-empty value on the object; the n-th non-empty one belongs to order n.
                    // With keys [101, 102, 103], an empty 102 and order 2, the result is 103.
                    while (i < prevWorkflowSigningOrders.Count)
                    {
                        var prevPropValue = mfilesAgreement.ObjectVersionAndProperties.Properties.SearchForPropertyEx(prevWorkflowSigningOrders.ElementAt(i), true);
                        if (prevPropValue != null && !prevPropValue.TypedValue.IsNULL() && prevPropValue.TypedValue.GetValueAsLookups().Count > 0)
                        {
                            if (++prevSignerOrderNum == signingOrder)
                            {
                                trackedAdobeSignPropValueID = prevWorkflowSigningOrders.ElementAt(i);
                                break;
                            }
                        }
                        i++;
                    } 
                }

                DateTime? signedDate = null;
                // Starts as the participant set's status and may be promoted to COMPLETED below.
                string correspondingSigningStatusProp = participantSetInfo.Status.ToString();
                // -1 means no resolved signer, neither directly nor through a delegator.
                int signerObjectId = signer?.signerObjectID ?? -1;
                foreach (var participantInfo in participantSetInfo.MemberInfos)
                {
                    var changeAble = false;
                    // Unknown participants are always considered; known ones only when a tracked
                    // property was found and the signer is tracked, nothing is tracked, or
                    // overallChange is set.
                    if (signerObjectId == -1)
                    {
                        changeAble = true;
                    }
                    else if (signerObjectId != -1 && trackedAdobeSignPropValueID != -1)
                    {
                        if ((trackStatusChangesForTheseSigners.Contains(signerObjectId) || trackStatusChangesForTheseSigners.Count == 0) || overallChange)
                        {
                            changeAble = true;
                        }    
                    }
                    
                    if (changeAble)
                    {
                        // Check if either SIGNED or REJECTED agreement event has occured for the signer concerned
                        if (CompletedBySigner(participantSetInfo.Status) || FailedBySigner(participantSetInfo.Status))
                        {
                            // Cleared when no usable date exists or the change isn't newer than
                            // the object.
                            bool changeOk = true;

                            if (agreementEvents == null)
                            {
                                agreementEvents = agreementsApi.GetEvents(authorization, mfilesAgreement.AgreementEvent.agreement.id, string.IsNullOrWhiteSpace(mfilesAgreement.XApiUser) ? null : "email:" + mfilesAgreement.XApiUser);
                            }

                            // A set reported as failed still counts as completed when this member
                            // has a SIGN event.
                            bool completed = CompletedBySigner(participantSetInfo.Status);
                            if (!completed)
                            {
                                completed = agreementEvents.Events.Where(e => e.ParticipantId == participantInfo.Id).Where(e => e.Type == AgreementEvent.TypeEnum.SIGN).Any();
                                if (completed)
                                {
                                    correspondingSigningStatusProp = DetailedParticipantSetInfo.StatusEnum.COMPLETED.ToString();
                                }
                            }

                            bool alreadyInStatus = false;
                            if (completed)
                            {
                                // The date comes from this member's own completion event or,
                                // failing that, from the delegation chain.
                                signedDate = CompletedDate(agreementEvents, participantInfo.Id, participantInfo.Email);
                                alreadyInStatus = VaultApp.CheckIfSignerInCorrectStatusProperty(signerObjectId, DetailedParticipantSetInfo.StatusEnum.COMPLETED, mfilesAgreement.ObjectVersionAndProperties);
                            }
                            else
                            {
                                // A rejection counts only with a DECLINE event date for the member
                                // or its delegation chain; without one the change is dropped.
                                signedDate = RejectedDate(agreementEvents, participantInfo.Id, participantInfo.Email);
                                if (signedDate == null)
                                {
                                    changeOk = false;
                                }
                                else
                                {
                                    alreadyInStatus = VaultApp.CheckIfSignerInCorrectStatusProperty(signerObjectId, DetailedParticipantSetInfo.StatusEnum.FAILED, mfilesAgreement.ObjectVersionAndProperties);
                                }
                            }

                            // Skip the change if it isn't newer than the latest change stored in the object
                            if ((signerObjectId != -1 && alreadyInStatus &&
                                    ((trackStatusChangesForTheseSigners.Contains(signerObjectId) || trackStatusChangesForTheseSigners.Count == 0) || overallChange)) ||
                                signerObjectId == -1)
                            {
                                // Only a change after LatestChange is recorded, for unknown
                                // participants and for known signers already shown in that status.
                                DateTime latestChange = (DateTime)mfilesAgreement.ObjectVersionAndProperties.Vault.ObjectPropertyOperations.GetProperty(mfilesAgreement.ObjectVersionAndProperties.ObjVer,
                                    VaultApp.CurrentConfiguration().MF_PD_AdobeSign_LatestChange.ID).TypedValue.Value;

                                if (signedDate.HasValue)
                                {
                                    // Milliseconds are trimmed, so 10:00:05.700 becomes 10:00:05
                                    // and counts as not newer than a LatestChange of 10:00:05.
                                    signedDate = signedDate.Value.AddMilliseconds(-signedDate.Value.Millisecond);
                                }

                                // With a null date the lifted comparison is false and changeOk
                                // stays as set earlier.
                                if (signedDate <= latestChange)
                                {
                                    changeOk = false;
                                }
                            }

                            if (changeOk && signedDate.HasValue)
                            {
                                // Known signers are grouped under the tracked property their order
                                // maps to; a missing list is created on first use.
                                if (signerObjectId != -1 && trackedAdobeSignPropValueID != -1)
                                {
                                    if (VaultApp.allNewSignersSignedObjectsInfo[mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID].ContainsKey(trackedAdobeSignPropValueID))
                                    {
                                        VaultApp.allNewSignersSignedObjectsInfo[mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID][trackedAdobeSignPropValueID]
                                            .Add(new Tuple<int, DateTime, string>(signerObjectId, signedDate.Value, correspondingSigningStatusProp));
                                    }
                                    else
                                    {
                                        List<Tuple<int, DateTime, string>> eventAdded = new List<Tuple<int, DateTime, string>>();
                                        eventAdded.Add(new Tuple<int, DateTime, string>(signerObjectId, signedDate.Value, correspondingSigningStatusProp));
                                        VaultApp.allNewSignersSignedObjectsInfo[mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID].Add(trackedAdobeSignPropValueID, eventAdded);
                                    }
                                }
                                else if (signerObjectId == -1)
                                {
                                    // Participants without a resolved signer are stored by email
                                    // in the separate list.
                                    VaultApp.allNewAddedSignersSignedInfo[mfilesAgreement.ObjectVersionAndProperties.ObjVer.ID].Add(new Tuple<string, DateTime, string>(participantInfo.Email, signedDate.Value, correspondingSigningStatusProp));
                                }

                                signingStatusChanged = true;

                                // Only the first qualifying member of a set is recorded.
                                break;
                            }
                        }
                    }
                }        
            }

            // True when at least one change was recorded in the dictionaries above.
            return signingStatusChanged;
        }

        /// <summary>
        /// Gets the URL of the Agreement Dashboard
        /// </summary>
        /// <param name="agreementId">Agreement ID</param>
        /// <returns>The URL of the Agreement Dashboard in a string</returns>
        public string GetAgreementUrl(string agreementId, AgreementViewInfo.NameEnum agreementViewType, 
                                            string apiUser, AgreementsApi agreementsApi = null, string authorization = "")
        {
            string sign_output = "";
            bool result_conf = VaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                this.Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return "";
            }

            if (agreementsApi == null)
            {
                agreementsApi = new AgreementsApi(VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            }

            if (string.IsNullOrWhiteSpace(authorization))
            {
                authorization = GetAdobeAuthorization();
            }

            String lwSigningUrl = "";
            try
            {
                // Compose view settings are passed for every view type.
                lwSigningUrl = (((agreementsApi.CreateAgreementView(authorization, agreementId, new AgreementViewInfo()
                {
                    Name = agreementViewType,
                    CommonViewConfiguration = new CommonViewConfiguration(account: false, // Show Adobe login (for other then the correct account)
                        locale: null, // Adobe servers seem to currently support a few of the listed locales https://helpx.adobe.com/content/dam/help/en/sign/using/adobesign-supported-languages-and-locales/acrobat-sign-locale-codes.png
                        hideHeaderFooter: true), // Don't show Adobe header and footer
                    ComposeViewConfiguration = new ComposeViewConfiguration(null, true)
                }, string.IsNullOrWhiteSpace(apiUser) ? null : "email:" + apiUser)).AgreementViewList).FirstOrDefault()).Url;
            }
            catch (Exception ex)
            {
                Logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"{ex.Message}");
                if (agreementViewType == AgreementViewInfo.NameEnum.SENDERVIEWAUTHORING)
                {
                    // The fallback opens the account's edit page with the agreement id as the aid
                    // query value.
                    lwSigningUrl = this.VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.WebAccessPoint.ToString()) + @"account/documentEdit?aid=" + agreementId;
                }
                else
                {
                    // Getting bearer token didn't lead to correct redirection
                    lwSigningUrl = this.VaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.WebAccessPoint.ToString()) + @"public/agreements/view/" + agreementId;
                }
            }

            return lwSigningUrl;
        }

        #endregion Retrieve


        #region Helpers

        /// <summary>
        /// These status checks compare AgreementInfo status names as exact, case-sensitive strings,
        /// so callers pass Status.Value.ToString().
        /// </summary>
        public static bool Editing(string status)
        {
            return status == "DRAFT" || status == "AUTHORING";
        }

        /// <summary>
        /// True for any of the "out for" states of an agreement that was sent and awaits a
        /// participant.
        /// </summary>
        public static bool Sent(string status)
        {
            return status == "OUT_FOR_SIGNATURE"
                || status == "OUT_FOR_DELIVERY"
                || status == "OUT_FOR_ACCEPTANCE"
                || status == "OUT_FOR_FORM_FILLING"
                || status == "OUT_FOR_APPROVAL";
        }

        /// <summary>
        /// True for the final success states of an agreement.
        /// </summary>
        public static bool Completed(string status)
        {
            return status == "SIGNED"
                || status == "APPROVED"
                || status == "DELIVERED"
                || status == "ACCEPTED"
                || status == "FORM_FILLED";
        }

        /// <summary>
        /// Only CANCELLED and EXPIRED count as failed agreement states.
        /// </summary>
        public static bool Failed(string status)
        {
            return status == "CANCELLED"
                || status == "EXPIRED";
        }

        /// <summary>
        /// These check participant set status; a null status matches neither.
        /// </summary>
        public static bool CompletedBySigner(DetailedParticipantSetInfo.StatusEnum? status)
        {
            return status == DetailedParticipantSetInfo.StatusEnum.COMPLETED
                || status == DetailedParticipantSetInfo.StatusEnum.APPROVAL_ACCEPTED;
        }

        public static bool FailedBySigner(DetailedParticipantSetInfo.StatusEnum? status)
        {
            return status == DetailedParticipantSetInfo.StatusEnum.FAILED
                || status == DetailedParticipantSetInfo.StatusEnum.APPROVAL_DECLINED;
        }

        /// <summary>
        /// String overloads compare against the enum names, for statuses kept as text.
        /// </summary>
        public static bool CompletedBySigner(string status)
        {
            return status == DetailedParticipantSetInfo.StatusEnum.COMPLETED.ToString()
                || status == DetailedParticipantSetInfo.StatusEnum.APPROVAL_ACCEPTED.ToString();
        }

        public static bool FailedBySigner(string status)
        {
            return status == DetailedParticipantSetInfo.StatusEnum.FAILED.ToString()
                || status == DetailedParticipantSetInfo.StatusEnum.APPROVAL_DECLINED.ToString();
        }

        /// <summary>
        /// Returns the first REQUIREDACTION event in list order, not the earliest by date, or null
        /// when there is none.
        /// </summary>
        public static DateTime? ActionRequestedDate(AgreementEventList agreementEvents)
        {
            DateTime? actionRequestedDate = null;

            if (agreementEvents != null)
            {
                foreach (var _event in agreementEvents.Events)
                {
                    if (_event.Type == AgreementEvent.TypeEnum.REQUIREDACTION)
                    {
                        actionRequestedDate = _event.Date;
                        break;
                    }
                }
            }

            return actionRequestedDate;
        }


        /// <summary>
        /// Returns the latest date among ESIGN, APPROVE, DELIVER, SIGN and ACCEPT events, or null
        /// when none exist; events at 09:00 and 11:00 give 11:00.
        /// </summary>
        public static DateTime? CompletedDate(AgreementEventList agreementEvents)
        {
            DateTime? signedDate = null;

            if (agreementEvents != null)
            {
                foreach (var _event in agreementEvents.Events)
                {
                    if (_event.Type != AgreementEvent.TypeEnum.ESIGN
                        && _event.Type != AgreementEvent.TypeEnum.APPROVE
                        && _event.Type != AgreementEvent.TypeEnum.DELIVER
                        && _event.Type != AgreementEvent.TypeEnum.SIGN
                        && _event.Type != AgreementEvent.TypeEnum.ACCEPT
                        ) continue;

                    // The first matching event's date is taken even if null; later non-null dates
                    // replace it only when greater.
                    if (signedDate == null)
                    {
                        signedDate = _event.Date;
                    }
                    else if (_event.Date != null && _event.Date > signedDate)
                    {
                        signedDate = _event.Date;
                    }
                }
            }

            return signedDate;
        }

        /// <summary>
        /// Returns the latest date among decline, cancel, expire, reject, changes-requested,
        /// OBJECT, participant-added and workflow-initiated events, or null when none exist.
        /// </summary>
        public static DateTime? FailedDate(AgreementEventList agreementEvents)
        {
            DateTime? failedDate = null;

            if (agreementEvents != null)
            {
                foreach (var _event in agreementEvents.Events)
                {
                    if (_event.Type != AgreementEvent.TypeEnum.DECLINE
                        && _event.Type != AgreementEvent.TypeEnum.CANCEL
                        && _event.Type != AgreementEvent.TypeEnum.EXPIRE
                        && _event.Type != AgreementEvent.TypeEnum.PARTICIPANTADDED
                        && _event.Type != AgreementEvent.TypeEnum.WORKFLOWINITIATED
                        && _event.Type != AgreementEvent.TypeEnum.REJECT
                        && _event.Type != AgreementEvent.TypeEnum.CHANGESREQUESTED
                        && _event.Type != AgreementEvent.TypeEnum.OBJECT
                        ) continue;

                    if (failedDate == null)
                    {
                        failedDate = _event.Date;
                    }
                    else if (_event.Date != null && _event.Date > failedDate)
                    {
                        failedDate = _event.Date;
                    }
                }
            }

            return failedDate;
        }


        /// <summary>
        /// Finds the first completion-type event of the given participant. If there is none, it
        /// takes the participant's email from its other events and looks for a TASKDELEGATED event
        /// acted by that email. It then repeats the search for the participant named in that event.
        /// The email argument is ignored on entry and replaced from the events.
        /// </summary>
        public static DateTime? CompletedDate(AgreementEventList agreementEvents, string recipientId, string recipientEmail)
        {
            DateTime? signedDate = null;
            AgreementEvent _event = agreementEvents.Events.Where(e => e.ParticipantId == recipientId).Where(e => (e.Type == AgreementEvent.TypeEnum.ESIGN || e.Type == AgreementEvent.TypeEnum.APPROVE
                                                                        || e.Type == AgreementEvent.TypeEnum.DELIVER || e.Type == AgreementEvent.TypeEnum.SIGN || e.Type == AgreementEvent.TypeEnum.ACCEPT)).FirstOrDefault();

            if (_event != null)
            {
                signedDate = _event.Date;
            }
            else
            {
                // If recipientId is WIDGET then actual signer (recipientId) is not displayed in an event,
                //  but the user account that the signer has used to sign is displayed (ActingUserEmail/ParticipantEmail)
                recipientEmail = agreementEvents.Events.Where(e => e.ParticipantId == recipientId).Select(s => s.ParticipantEmail).FirstOrDefault() ?? "";
                // An email of "" matches only events whose acting user email is also "".
                _event = agreementEvents.Events.Where(e => e.ActingUserEmail == recipientEmail && e.Type == AgreementEvent.TypeEnum.TASKDELEGATED).FirstOrDefault();
                if (_event != null)
                {
                    // Calls this method again to get the correct actual recipient email  and date
                    signedDate = CompletedDate(agreementEvents, _event.ParticipantId, _event.ParticipantEmail);
                }
            }

            return signedDate;
        }

        /// <summary>
        /// Same lookup as the participant CompletedDate, but only DECLINE events count, and it
        /// follows the delegation chain the same way.
        /// </summary>
        public static DateTime? RejectedDate(AgreementEventList agreementEvents, string recipientId, string recipientEmail)
        {
            DateTime? rejectedDate = null;

            AgreementEvent _event = agreementEvents.Events.Where(e => e.ParticipantId == recipientId).Where(e => (e.Type == AgreementEvent.TypeEnum.DECLINE)).FirstOrDefault();
            if (_event != null)
            {
                rejectedDate = _event.Date;
            }
            else
            {
                // If recipientId is WIDGET then actual signer (recipientId) is not displayed in an event,
                //  but the user account that the signer has used to sign is displayed (ActingUserEmail/ParticipantEmail)
                recipientEmail = agreementEvents.Events.Where(e => e.ParticipantId == recipientId).Select(s => s.ParticipantEmail).FirstOrDefault() ?? "";
                _event = agreementEvents.Events.Where(e => e.ActingUserEmail == recipientEmail && e.Type == AgreementEvent.TypeEnum.TASKDELEGATED).FirstOrDefault();
                if (_event != null)
                {
                    // Calls this method again to get the correct actual recipient email  and date
                    rejectedDate = RejectedDate(agreementEvents, _event.ParticipantId, _event.ParticipantEmail);
                }
            }

            return rejectedDate;
        }

        /// <summary>
        /// Returns a value indicating whether signer delegated the agreement to someone else
        /// </summary>
        public static bool GetDelegator(AgreementEventList agreementEvents, string delegeeId, ref string delegatorId)
        {
            delegatorId = "";

            var @event = agreementEvents.Events.Where(e => e.ParticipantId == delegeeId).Where(e => e.Type == AgreementEvent.TypeEnum.TASKDELEGATED).FirstOrDefault();
            if (@event != null)
            {
                string delegatorEmail = @event.ActingUserEmail;
                @event = agreementEvents.Events.Where(e => e.ParticipantEmail == delegatorEmail).FirstOrDefault();
                delegatorId = @event.ParticipantId;
            }

            return !string.IsNullOrWhiteSpace(delegatorId);
        }

        /// <summary>
        /// Returns the comment of the first decline, cancel, reject, changes-requested or OBJECT
        /// event in list order, or "" when none exist or the comment is null.
        /// </summary>
        public static string FailedComment(AgreementEventList agreementEvents)
        {
            string failureReason = "";
            if (agreementEvents != null)
            {
                foreach (var _event in agreementEvents.Events)
                {
                    if (_event.Type != AgreementEvent.TypeEnum.DECLINE
                        && _event.Type != AgreementEvent.TypeEnum.CANCEL
                        && _event.Type != AgreementEvent.TypeEnum.REJECT
                        && _event.Type != AgreementEvent.TypeEnum.CHANGESREQUESTED
                        && _event.Type != AgreementEvent.TypeEnum.OBJECT
                        ) continue;

                    failureReason = _event.Comment ?? "";
                    break;
                }
            }

            return failureReason;
        }

        /// <summary>
        /// Same event selection as FailedComment, but returns the event's description.
        /// </summary>
        public static string FailedDescription(AgreementEventList agreementEvents)
        {
            string failureReason = "";
            if (agreementEvents != null)
            {
                foreach (var _event in agreementEvents.Events)
                {
                    if (_event.Type != AgreementEvent.TypeEnum.DECLINE
                        && _event.Type != AgreementEvent.TypeEnum.CANCEL
                        && _event.Type != AgreementEvent.TypeEnum.REJECT
                        && _event.Type != AgreementEvent.TypeEnum.CHANGESREQUESTED
                        && _event.Type != AgreementEvent.TypeEnum.OBJECT
                        ) continue;

                    failureReason = _event.Description ?? "";
                    break;
                }
            }

            return failureReason;
        }

        /// <summary>
        /// Maps a participant role, including its delegate form, to the matching "out for"
        /// agreement status; null and any other role give null.
        /// </summary>
        public static AgreementInfo.StatusEnum? RoleToStatus(ParticipantSetInfo.RoleEnum? participantRole)
        {
            AgreementInfo.StatusEnum? agreementStatus = null;
            if (participantRole != null)
            {
                switch (participantRole)
                {
                    case ParticipantSetInfo.RoleEnum.APPROVER:
                    case ParticipantSetInfo.RoleEnum.DELEGATETOAPPROVER:
                        agreementStatus = AgreementInfo.StatusEnum.OUT_FOR_APPROVAL;
                        break;
                    case ParticipantSetInfo.RoleEnum.ACCEPTER:
                    case ParticipantSetInfo.RoleEnum.DELEGATETOACCEPTER:
                        agreementStatus = AgreementInfo.StatusEnum.OUT_FOR_ACCEPTANCE;
                        break;
                    case ParticipantSetInfo.RoleEnum.FORMFILLER:
                    case ParticipantSetInfo.RoleEnum.DELEGATETOFORMFILLER:
                        agreementStatus = AgreementInfo.StatusEnum.OUT_FOR_FORM_FILLING;
                        break;
                    case ParticipantSetInfo.RoleEnum.SIGNER:
                    case ParticipantSetInfo.RoleEnum.DELEGATETOSIGNER:
                        agreementStatus = AgreementInfo.StatusEnum.OUT_FOR_SIGNATURE;
                        break;
                    case ParticipantSetInfo.RoleEnum.DELIVERRECIPIENT:
                    case ParticipantSetInfo.RoleEnum.DELEGATETODELIVERRECIPIENT:
                        agreementStatus = AgreementInfo.StatusEnum.OUT_FOR_DELIVERY;
                        break;
                }
            }

            return agreementStatus;
        }

        #endregion Helpers

        /// <summary>
        /// Decides whether a stored agreement counts as cancelled by scanning its remote events. If
        /// events can't be read, it falls back to whether the stored status text is CANCELLED or
        /// EXPIRED. Otherwise any cancel, expire, participant-added, workflow-initiated or OBJECT
        /// event gives true, while declines and rejections don't. Returns false when the connection
        /// check fails.
        /// </summary>
        public static bool Canceled(AdobeSignVaultApp.src.Helper.MFilesAgreement agreement, VaultApplication vaultApp)
        {
            string sign_output = "";
            bool result_conf = vaultApp.ConfirmAdobeApiConnection(out sign_output);
            if (!result_conf)
            {
                MFiles.VAF.Configuration.Logging.ILogger logger = MFiles.VAF.Configuration.Logging.LogManager.GetLogger(typeof(MFAdobeSign));
                logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Error, $"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{sign_output}");
                return false;
            }

            AgreementsApi agreementsApi = new AgreementsApi(vaultApp.AdobeApiHelper.GetValue(AdobeSignVaultApp.src.Helper.SettingNames.ApiAccessPoint.ToString()));
            // Static, so the token comes from the passed vault application rather than an
            // instance.
            string authorization = AdobeAuthorization.GetTokens(vaultApp.AdobeTokens, vaultApp).GetBearerToken();

            AgreementEventList agreementEvents = null;
            // If trying to cancel earlier during the request Failed it's not possible and check is no more needed
            // check for Canceled agreements possibility instead
            try
            {
                agreementEvents = agreementsApi.GetEvents(authorization, agreement.AgreementEvent.agreement.id,
                    string.IsNullOrWhiteSpace(agreement.XApiUser) ? null : "email:" + agreement.XApiUser);
            }
            catch (Exception ex)
            {
                MFiles.VAF.Configuration.Logging.ILogger logger = MFiles.VAF.Configuration.Logging.LogManager.GetLogger(typeof(MFAdobeSign));
                logger?.Log(MFiles.VAF.Configuration.Logging.LogLevel.Warn, $"{ex.Message}");

                // The stored status string is used because the remote events are unavailable.
                if (Failed(agreement.AgreementEvent.agreement.status))
                {
                    return true;
                }
                else
                {
                    return false;
                }
                
            }

            // The first matching event decides the result; event order and dates don't matter.
            foreach (var _event in agreementEvents.Events)
            {
                if (_event.Type != AgreementEvent.TypeEnum.CANCEL
                    && _event.Type != AgreementEvent.TypeEnum.EXPIRE
                    && _event.Type != AgreementEvent.TypeEnum.PARTICIPANTADDED
                    && _event.Type != AgreementEvent.TypeEnum.WORKFLOWINITIATED
                    && _event.Type != AgreementEvent.TypeEnum.OBJECT
                    ) continue;

                return true;
            }

            return false;
        }
    }
}
