/*
 * Decides, at check-in, which Acrobat Sign action a workflow state transition calls for, then
 * carries it out: send documents for signing or editing, void the agreement, or refresh agreement
 * properties once editing ends. BeforeCheckInChangesAdobe reads the transition just fired and
 * compares it with each configured workflow's transition IDs to set action flags. It then checks
 * the license, quota and API connection before acting. Sending depends on the per-workflow lookup
 * fields that GetAllWorkflowConfigurations fills, and ends with UpdatePropertiesAfterSend writing
 * the agreement metadata to the version being checked in. The same partial class also holds
 * helpers for signer status checks, quota notices, agreement lookup by ID, access-code generation
 * and a lock-guarded manual fetch of agreement changes.
 */
using AdobeSignVaultApp.src.Helper;
using AdobeSignVaultApp.src.WebhookEvents;
using IO.Swagger.Api;
using IO.Swagger.model.agreements;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace AdobeSignVaultApp
{
    public partial class VaultApplication
    {
        /// <summary>
        /// Executed before the default events of the M-Files objects are performed.
        /// </summary>
        [MFiles.VAF.Common.EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges)]
        public void BeforeCheckInChangesAdobe(EventHandlerEnvironment env)
        {
            // Only InformationalException reaches the caller unchanged. Any other failure is
            // logged with its inner message by the outer catch and rethrown, and an exception from
            // a before-check-in handler cancels the check-in.
            try
            {
                // When start-up or the last configuration validation failed, the handler returns
                // at once, so state changes go through without any Acrobat Sign action.
                if (this.SuccessfullyStarted == false)
                {
                    return;
                }

                this.Logger?.Log(LogLevel.Information, $"MFEventHandlerBeforeCheckInChanges for M-Files object\n\n {JsonConvert.SerializeObject(env.ObjVer)}");
                // Each flag is set by the transition checks below and tested by its own block
                // later. More than one can be set in a single pass when several workflow entries
                // match.
                bool needToSendForEditing = false, needToUpdate = false, needToSend = false, needToVoid = false;

                // The token is fetched before the code knows whether any action is needed. Every
                // current-user email lookup below reuses it.
                string xAuthToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);

                // Need to get the StateID from new version because the env only contains the LoadInfo
                ObjectVersionAndProperties objectVersionAndProperties = env.Vault.ObjectOperations.GetObjectVersionAndProperties(env.ObjVer, false);
                // The state transition property of the version being checked in names the
                // transition the user just fired. A null or empty value means no transition, so
                // every flag stays false and only the gates below run.
                MFilesAPI.PropertyValue newStateTransition = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefStateTransition);

                if (newStateTransition != null && !newStateTransition.Value.IsNULL())
                {
                    // Every configured workflow entry is checked and the loop does not stop at a
                    // match, so a transition ID that matches in any workflow configuration sets
                    // its flag.
                    foreach (WorkflowConfiguration wc in this.Configuration.AdobeSign_Workflow_Conf)
                    {

                        // The state is changed from unsigned to editing
                        // The document needs to be sent for editing
                        if (wc.MF_SC_AdobeSign_Unsigned_Editing != null)
                        {
                            int unsignedToEditingTransitionId = wc.MF_SC_AdobeSign_Unsigned_Editing.ID;

                            if (newStateTransition.Value.GetLookupID() == unsignedToEditingTransitionId)
                            {
                                needToSendForEditing = true;
                            }
                        }

                            // The state is changed from editing to sent for signing
                            // The properties need to be updated only
                            if (wc.MF_SC_AdobeSign_Editing_SentForSigning != null)
                        {
                            int editingToSendTransitionId = wc.MF_SC_AdobeSign_Editing_SentForSigning.ID;

                            if (newStateTransition.Value.GetLookupID() == editingToSendTransitionId)
                            {
                                needToUpdate = true;
                            }
                        }

                            // The state is changed from editing to canceled
                            // The agreement needs to be voided
                            if (wc.MF_SC_AdobeSign_Editing_CancelSigning != null)
                        {
                            int editingToCancelTransitionId = wc.MF_SC_AdobeSign_Editing_CancelSigning.ID;

                            if (newStateTransition.Value.GetLookupID() == editingToCancelTransitionId)
                            {
                                needToVoid = true;
                            }
                        }

                        // The vault application state is changed from authoring to signing, and the product configuration has been set accordingly
                        int authoringToSigningTransitionId = wc.MF_SC_AdobeSign_Unsigned_SentForSigning.ID;
                        // This ID and the one above are read without a null check, so every
                        // workflow entry must have both transitions configured. CustomValidation
                        // reports an error when either is missing.
                        int signingToCanceledTransitionId = wc.MF_SC_AdobeSign_SentForSigning_CancelSigning.ID;

                        if (newStateTransition.Value.GetLookupID() == authoringToSigningTransitionId)
                        {
                            needToSend = true;
                        }

                        // The vault application state is changed from signing to canceled, and the product configuration has been set accordingly
                        if (newStateTransition.Value.GetLookupID() == signingToCanceledTransitionId)
                        {
                            PropertyValue statusProp;
                            // Cancelling from the signing state voids the agreement unless the
                            // status property holds a value that MFAdobeSign.Failed accepts. A
                            // missing or empty status also leads to voiding. For example, an unset
                            // status sets needToVoid, while a failed status leaves it false.
                            if (!objectVersionAndProperties.Properties.TryGetProperty(this.Configuration.MF_PD_AdobeSign_Status.ID, out statusProp) || statusProp.Value.IsNULL() || !MFAdobeSign.Failed(statusProp.GetValueAsUnlocalizedText()))
                            {
                                needToVoid = true;
                            }
                        }
                    }
                }

                // The license matters only when an action is pending. An invalid license then
                // blocks the check-in with a user-facing message instead of silently skipping the
                // action.
                if (!this.IsLicenseValid && (needToVoid || needToSend || needToSendForEditing || needToUpdate))
                {
                    throw new InformationalException($"Please check the license status of the Adobe Acrobat Sign vault application.");
                }

                // The quota gate applies only to sends. IsAgreementQuantityLeft already returns
                // true for non-channel accounts, and IsChannelAccount is asked again here, so each
                // send can make two remote account lookups.
                if ((needToSend || needToSendForEditing) && !IsAgreementQuantityLeft() && IsChannelAccount())
                {
                    throw new InformationalException("There is no quota for sending agreements to Adobe Acrobat Sign.");
                }

                if (needToVoid || needToSendForEditing || needToSend || needToUpdate)
                {

                    //Check Sign API connection
                    string conErrorMsg = "";
                    // ConfirmAdobeApiConnection may refresh AdobeTokens and recreate
                    // AdobeApiHelper as a side effect. Its error text is passed on to the user.
                    if (!ConfirmAdobeApiConnection(out conErrorMsg))
                    {
                        throw new InformationalException($"The Adobe Acrobat Sign API connection couldn't be set up:\n\n{conErrorMsg}. For more information, contact your M-Files administrator.");
                    }
                }

                // Void the agreement for signing

                if (needToVoid)
                {
                    // check the agreement id
                    string agreementIDProp = "";
                    // The agreement ID is read as unlocalized text from the version being checked
                    // in.
                    PropertyValue agreementProp = objectVersionAndProperties.Properties.GetProperty(this.Configuration.MF_PD_AdobeSign_Agreement.ID);
                    if(agreementProp != null && !agreementProp.TypedValue.IsNULL())
                    {
                        agreementIDProp = agreementProp.GetValueAsUnlocalizedText();
                    }

                    // cancel the agreement
                    if (string.IsNullOrWhiteSpace(agreementIDProp))
                    {
                        // With no agreement ID there is nothing to void. Returning here ends the
                        // whole handler, so no send or update block runs in this pass.
                        this.Logger?.Log(LogLevel.Information, $"The Agreement property is missing or empty in the document with the ID {env.ObjVer.ID}.");
                        return;
                    }
                    else
                    {
                        var loggedInEmail = "";
                        // A failed email lookup is ignored, and voiding goes ahead with an empty
                        // email.
                        try
                        {
                            loggedInEmail = AdobeAuthorization.GetEmailForCurrentUser(env, xAuthToken, this.AdobeApiHelper.GetValue(SettingNames.ApiAccessPoint.ToString()));
                        }
                        catch { }
                        // GetAdobeSignVoidMessage takes the void message from the object's message
                        // property, or from the configured default.
                        this.MFAdobeSign.voidSigningProcess(agreementIDProp, this.GetAdobeSignVoidMessage(objectVersionAndProperties.Properties), objectVersionAndProperties, env.Vault, loggedInEmail);
                    }

                }

                #region Update version and sent for signing
                // Sending for editing and sending for signing share this path.
                // needToSendForEditing is passed through to ExecuteUploadTask and also relaxes the
                // empty-recipient rule further down.
                if (needToSendForEditing || needToSend)
                {
                    // First step - any updates to file version id's
                    // Update the file IDs, in case the finalization process has been completed
                    var sourceObjectFiles_Final = new List<MFAdobeSignObjectFile>();
                    // Each file of the new version is wrapped so that UpdateFileVersions can later
                    // change version numbers on the wrappers without touching the vault objects.
                    foreach (MFilesAPI.ObjectFile file in objectVersionAndProperties.VersionData.Files)
                    {
                        sourceObjectFiles_Final.Add(new MFAdobeSignObjectFile(file));
                    }


                    // Create file GUID mapping
                    // Use GUIDs to match version ID's
                    if (this.Configuration.AdvancedConf.AdobeSign_Use_File_GUID_For_Replication)
                    {
                        // Maps each file GUID to its file ID in this version. When two files share
                        // a GUID, only the first ID is kept. The map is stored as indented JSON;
                        // for example, a single file gives an object with one GUID key and its
                        // numeric ID.
                        Dictionary<string, int> filesIDMapping = new Dictionary<string, int>();
                        foreach (MFilesAPI.ObjectFile filetmp in objectVersionAndProperties.VersionData.Files)
                        {
                            if (!filesIDMapping.ContainsKey(filetmp.FileGUID))
                            {
                                filesIDMapping.Add(filetmp.FileGUID, filetmp.ID);
                            }
                        }

                        // Check if there is the file mapping property

                        MFilesAPI.PropertyValue existing = null;
                        // The object's existing value is used only when Helper.CheckPropertyValue
                        // accepts the configured mapping property. Otherwise a new property value
                        // is built below.
                        if (Helper.CheckPropertyValue(this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_FilesIDMapping))
                        {
                            existing = objectVersionAndProperties.Properties.GetProperty(this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_FilesIDMapping.ID);
                        }

                        // When the object lacks the property, it is added to this version anyway.
                        // An informational message tells the administrator to add it to the class.
                        if (existing == null)
                        {
                            {
                                existing = new MFilesAPI.PropertyValue();
                                existing.PropertyDef = this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_FilesIDMapping;
                                string message = this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_FilesIDMapping
                                                + $" was added to the document with the ID {env.ObjVer.ID}" +
                                                ". To avoid this message in the future, use M-Files Admin to specify the property to be part of this class by default.";
                                this.Logger?.Log(LogLevel.Information, $"{message}");
                            }
                        }

                        existing.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, JsonConvert.SerializeObject(filesIDMapping, Formatting.Indented));
                        // The value is written directly to env.ObjVer, the version being checked
                        // in, so the mapping stays saved even if a later step returns early.
                        env.Vault.ObjectPropertyOperations.SetProperty(env.ObjVer, existing);
                    }
                    try
                    {
                        // Runs after the mapping is written. For each file that is unchanged since
                        // the previous version, it may replace the wrapper's version number with
                        // the previous one.
                        this.UpdateFileVersions(env.Vault, env.ObjVerEx, ref sourceObjectFiles_Final);
                    }
                    catch (Exception e)
                    {
                        this.Logger?.Log(LogLevel.Error, $"Updating file version for the object {env.ObjVer.ID} failed: \n\n{e}");
                        throw;
                    }

                    // check if the agreement id has already been set
                    PropertyValue existingAgreement = objectVersionAndProperties.Properties.GetProperty(this.Configuration.MF_PD_AdobeSign_Agreement.ID);
                    // An existing agreement ID means this object was already sent, so the handler
                    // logs and returns without sending again. By then the file mapping above has
                    // already been written.
                    if (existingAgreement != null && !existingAgreement.TypedValue.IsNULL() && !string.IsNullOrWhiteSpace(existingAgreement.TypedValue.Value.ToString()))
                    {
                        string message = $"The Agreement property has already been filled and the document ({this.Configuration.MF_PD_AdobeSign_Agreement.ID}) has been sent " +
                            $"for editing or signing. For more information, contact your M-Files administrator.";
                        this.Logger?.Log(LogLevel.Information, $"{message}");
                        return;
                    }


                    // check for the signer authentication method for password
                    string accessCode = Helper.GetValue(objectVersionAndProperties.Properties, this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_AccessCode, "");                 
                    // When the access code property is empty, a new eight-character code is
                    // generated. It is cleared again further down if no recipient uses password
                    // authentication.
                    if (string.IsNullOrWhiteSpace(accessCode))
                    {
                        accessCode = GenerateAccessCode();
                    }

                    // resolve the additional property to see if AdobeSignEmbedded should be used
                    bool disableAdobeSignRouting = false;
                    try
                    {
                        // The routing flag defaults to false. Any exception while reading it is
                        // logged as a missing property, and the default stays.
                        if (this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_DisableAdobeSignRouting != null)
                        {
                            PropertyValue pv = objectVersionAndProperties.Properties.GetProperty(this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_DisableAdobeSignRouting.ID);
                            if (pv != null)
                            {
                                // TryParse leaves the flag false when the value's text is not a
                                // boolean literal.
                                Boolean.TryParse(pv.TypedValue.Value.ToString(), out disableAdobeSignRouting);
                            }
                        }
                    }
                    catch
                    {
                        string message = $"The property {this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_DisableAdobeSignRouting} is missing from the document with the ID {env.ObjVer.ID}.";
                        this.Logger?.Log(LogLevel.Information, $"{message}");
                    }

                    // resolve parties per signing order
                    int order = 0;
                    var signer = new MFAdobeSignSigners(this.Configuration);
                    // The workflow ID is the key into every per-workflow dictionary built by
                    // GetAllWorkflowConfigurations. For an object whose workflow is not in the
                    // configuration, the lookup in the loop below throws, and the error is logged
                    // and rethrown.
                    int workflowID = env.Vault.ObjectPropertyOperations.GetWorkflowState(env.ObjVer, false).Workflow.Value.GetLookupID();
                    List<int> allowedSignerGroups = new List<int>();
                    // Holds the signer groups allowed to see restricted documents. It stays empty
                    // when the workflow marks none.
                    if (this.allowedSignerGroupsDict.ContainsKey(workflowID))
                    {
                        allowedSignerGroups = this.allowedSignerGroupsDict[workflowID];
                    }
                    // Keyed by signer group property ID. It holds each group's distinct recipient
                    // lookups, which are later written to that group's pending tracking property.
                    Dictionary<int, MFilesAPI.Lookups> allSignedSignerObjectsLookupsDict = new Dictionary<int, MFilesAPI.Lookups>();

                    try
                    {
                        // Cycle through the recipients signerGroupAlias.
                        foreach (int propertyId in this.allSignerGroupPropertyIDs[workflowID])
                        {
                            string name = env.Vault.PropertyDefOperations.GetPropertyDef(propertyId).Name;
                            MFilesAPI.PropertyValue searchForPropertyEx = objectVersionAndProperties.Properties.SearchForPropertyEx(propertyId, true);

                            // Check if there is no recipient.
                            if (searchForPropertyEx != null && !searchForPropertyEx.Value.IsNULL() && searchForPropertyEx.Value.GetValueAsLookups().Count > 0)
                            {
                                // This group's name/email, role, authentication and phone settings
                                // are read from the per-workflow dictionaries under the same
                                // property ID. The group's display name and ID are passed along
                                // with the signers.
                                signer.AddSigners(env.Vault,
                                    searchForPropertyEx,
                                    this.nameEmailPropertyOfSigner[workflowID][propertyId],
                                    this.signerRolesGroupsDict[workflowID][propertyId],
                                    this.signerAuthenticationsGroupsDict[workflowID][propertyId],
                                    this.phoneNumberPropertyOfSigner[workflowID][propertyId],
                                    order,
                                    disableAdobeSignRouting,
                                    accessCode,
                                    name,
                                    propertyId);

                                // Fill and update the property for the SigningProcessTracking property
                                MFilesAPI.Lookups currentLookup = new MFilesAPI.Lookups();
                                foreach (MFilesAPI.Lookup l in searchForPropertyEx.TypedValue.GetValueAsLookups())
                                {
                                    // Repeated recipients are skipped by item ID, so an object
                                    // listed twice in a group appears once in the tracking value.
                                    if (currentLookup.GetLookupIndexByItem(l.Item) == -1)
                                    {
                                        currentLookup.Add(-1, l);
                                    }
                                }

                                if (!allSignedSignerObjectsLookupsDict.ContainsKey(propertyId))
                                {
                                    allSignedSignerObjectsLookupsDict.Add(propertyId, currentLookup);
                                }

                                // The order rises only for groups that have recipients, so signing
                                // orders stay consecutive. For example, with group A empty and
                                // groups B and C filled, B gets order 0 and C gets order 1.
                                order++;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this.Logger?.Log(LogLevel.Error, $"Adding the signers to for the object {env.ObjVer.ID} failed: \n\n{e}");
                        throw;
                    }

                    // Check if there are no recipients added.
                    if (signer.Signers.Count == 0)
                    {
                        // An empty recipient list is accepted only when sending for editing with
                        // adding recipients allowed. In every other case the check-in is blocked.
                        if (!(AllowAddingRecipients() && needToSendForEditing))
                        {
                            throw new InformationalException("At least one recipient must be defined in document metadata.");
                        }
                    }

                    // clear the access code if no one requires to use it for authentication
                    if (!signer.Signers.Any(s => s.Authentication == 2))
                    {
                        // Authentication value 2 is the password method, as CustomValidation's
                        // messages show. Without such a recipient the code is dropped, so
                        // UpdatePropertiesAfterSend does not store it.
                        accessCode = "";
                    }
                    else
                    {
                        // A password recipient requires the access code property to be configured,
                        // because UpdatePropertiesAfterSend writes the code there.
                        if (!Helper.CheckPropertyValue(Configuration.AdvancedPropConf.MF_PD_AdobeSign_AccessCode))
                        {
                            throw new InformationalException($"Some recipients are required to enter a password to get access to the document in Adobe Acrobat Sign, but the password property is missing from your M-Files for Adobe Acrobat Sign configuration. Please contact your M-Files administrator.");
                        }
                    }

                    // Sort list so outcome can be tested
                    sourceObjectFiles_Final.Sort((a, b) =>
                    {
                        // Sorting by title with string comparison gives the same upload order
                        // every time for the same set of files.
                        return a.Title.CompareTo(b.Title);
                    });

                    // The object's name or title becomes the agreement name passed to
                    // ExecuteUploadTask.
                    var objectTitle = objectVersionAndProperties.Properties.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle).GetValueAsUnlocalizedText();
                    // The using block disposes the outgoing document set only after both the
                    // upload and the property update have finished.
                    using (MFAdobeSignDocumentsOutgoing documentsToSend = new MFAdobeSignDocumentsOutgoing(env.Vault, sourceObjectFiles_Final, DirectoryPath, this.Configuration))
                    {
                        var loggedInEmail = "";
                        try
                        {
                            // The sender email comes from the current user's token first, then
                            // from the Sender property, and stays empty if both fail.
                            // ExecuteUploadTask may change it through ref before it is stored as
                            // the sender.
                            loggedInEmail = AdobeAuthorization.GetEmailForCurrentUser(env, xAuthToken, this.AdobeApiHelper.GetValue(SettingNames.ApiAccessPoint.ToString()));
                        }
                        catch
                        {
                            try
                            {
                                loggedInEmail = AdobeAuthorization.GetEmailFromProperty(objectVersionAndProperties, this.Configuration.MF_PD_AdobeSign_Sender.ID);
                            }
                            catch { }
                        }

                        // Returns the agreement info that UpdatePropertiesAfterSend writes back,
                        // together with the access code and the tracking lookups gathered above.
                        var allSentSigners = MFAdobeSign.ExecuteUploadTask(documentsToSend, signer, objectTitle, this.GetAdobeSignMessage(objectVersionAndProperties.Properties), objectVersionAndProperties, allowedSignerGroups, needToSendForEditing, ref loggedInEmail);

                        // Update the M-Files object's properties
                        try
                        {
                            // The tracking properties passed here are the ones for this workflow.
                            // A failure is logged and rethrown, which blocks the check-in even
                            // though the upload has already run.
                            UpdatePropertiesAfterSend(env, objectVersionAndProperties, allSentSigners, accessCode, allSignedSignerObjectsLookupsDict, this.trackSigningProcessPropertiesDict[workflowID], loggedInEmail);
                        }
                        catch (Exception e)
                        {
                            this.Logger?.Log(LogLevel.Error, $"Updating properties after send for object {env.ObjVer.ID} failed: \n\n{e}");
                            throw;
                        }
                    }
                }
                #endregion
                // Unlike the other blocks, failures here other than InformationalException are
                // only logged, so the check-in goes ahead.
                try
                {
                    // Updates the properties of the document withouth sending for signing
                    if (needToUpdate)
                    {
                        var existingSignatureProperty = objectVersionAndProperties.Properties.GetProperty(this.Configuration.MF_PD_AdobeSign_Agreement.ID);
                        // Moving from editing to signing needs the agreement ID that an earlier
                        // send for editing stored.
                        if (existingSignatureProperty == null || existingSignatureProperty.TypedValue.IsNULL() || string.IsNullOrWhiteSpace(existingSignatureProperty.TypedValue.Value.ToString()))
                        {
                            throw new InformationalException("The Agreement property cannot be empty at this phase. For more information, contact your M-Files administrator.");
                        }

                        var loggedInEmail = "";
                        bool emailFoundInToken = false;
                        try
                        {
                            loggedInEmail = AdobeAuthorization.GetEmailForCurrentUser(env, xAuthToken, this.AdobeApiHelper.GetValue(SettingNames.ApiAccessPoint.ToString()));
                            // Records that the email came from the user's token. Only then is a
                            // fresh login link requested below.
                            emailFoundInToken = true;
                        }
                        catch
                        {
                            try
                            {
                                loggedInEmail = AdobeAuthorization.GetEmailFromProperty(objectVersionAndProperties, this.Configuration.MF_PD_AdobeSign_Sender.ID);
                            }
                            catch { }
                        }
                        // The agreement's current status in Acrobat Sign decides whether the state
                        // change may go ahead.
                        var agreementInfo = this.MFAdobeSign.GetAgreementInfo(existingSignatureProperty.TypedValue.Value.ToString(), loggedInEmail);
                        // An agreement still being edited in Acrobat Sign blocks the transition.
                        // Otherwise its info is written back to the object.
                        if (!MFAdobeSign.Editing(agreementInfo.Status.Value.ToString()))
                        {
                            if (emailFoundInToken)
                            {
                                // get new link
                                string strTmp = Helper.GetValue(objectVersionAndProperties.Properties, this.Configuration.MF_PD_AdobeSign_AgreementURL, "");
                                // A new login link is requested only when the object already
                                // stores one. When the stored URL is empty, the link stays as
                                // GetAgreementInfo returned it.
                                if (!string.IsNullOrWhiteSpace(strTmp))
                                {
                                    strTmp = this.MFAdobeSign.GetAgreementUrl(agreementInfo.Id, AgreementViewInfo.NameEnum.LOGIN, loggedInEmail);
                                    agreementInfo.ExternalId = new ExternalId
                                    {
                                        Id = strTmp
                                    };
                                }
                            }
                            else
                            {
                                // reset URL to prevent link opening to other users than the logged-in admin
                                agreementInfo.ExternalId = new ExternalId
                                {
                                    Id = null
                                };
                            }                            
                            // Passing null for the access code and the tracking data limits the
                            // update to the agreement, date, status, URL and sender properties.
                            this.UpdatePropertiesAfterSend(env, objectVersionAndProperties, agreementInfo, null, null, null, loggedInEmail);
                        }
                        else
                        {
                            throw new InformationalException("You cannot change the workflow state because the agreement is being edited in Adobe Acrobat Sign. For more information, contact your M-Files administrator.");
                        }
                    }
                }
                catch (InformationalException)
                {
                    // User-facing messages pass through unchanged.
                    throw;
                }
                catch (Exception e)
                {
                    string message = $"Updating properties after changing the workflow state from 'editing' " +
                        $"to 'send for signing' for object {env.ObjVer.ID} failed: \n\n{e}";
                    this.Logger?.Log(LogLevel.Error, $"{message}");
                }
            }
            catch (InformationalException)
            {
                // InformationalException carries a user-facing message, so it is rethrown as it
                // is.
                throw;
            }
            catch (Exception e)
            {
                string message = $"Executing Adobe Acrobat Sign 'BeforeCheckinChanges' event failed" +
                    $"for for object {env.ObjVer.ID}: \n\n{e}\n\n{e.InnerException?.Message}";
                this.Logger?.Log(LogLevel.Error, $"{message}");
                // Any other exception is rethrown after logging, which cancels the check-in.
                throw;
            }
        }

        /// <summary>
        /// Reports whether a signer object is listed in the tracking property that matches its
        /// status. SIGNED is checked in the signed property, REJECTED in the declined property, and
        /// any other status in the pending property. A signer ID of -1 always gives false. Every
        /// workflow and signer group is searched, but only groups with all three tracking
        /// properties configured, and a match in any of them gives true.
        /// </summary>
        public bool CheckIfSignerInCorrectStatusProperty(int signerObjId, DetailedParticipantSetInfo.StatusEnum signerStatus, ObjectVersionAndProperties objectVersionAndProperties)
        {
            if (signerObjId == -1)
            {
                return false;
            }

            bool bFound = false;
            foreach (WorkflowConfiguration wc in this.Configuration.AdobeSign_Workflow_Conf)
            {
                foreach (WorkflowConfiguration.Recipients sg in wc.signerGroupsList)
                {
                    int signerGroupId = sg.signerGroupAlias.ID;
                    int pendingSignerProperty = -1;
                    int signedSignerProperty = -1;
                    int declinedSignerProperty = -1;
                    // Groups without the full tracking triple are skipped, because their status
                    // properties are not known.
                    if (sg.pendingSignersAlias != null && sg.signedSignersAlias != null && sg.declinedSignersAlias != null)
                    {
                        pendingSignerProperty = sg.pendingSignersAlias.ID;
                        signedSignerProperty = sg.signedSignersAlias.ID;
                        declinedSignerProperty = sg.declinedSignersAlias.ID;
                        MFilesAPI.PropertyValue searchForPropertyEx = null;

                        // if signer has signed the agreement
                        if (signerStatus == DetailedParticipantSetInfo.StatusEnum.SIGNED)
                        {
                            searchForPropertyEx = objectVersionAndProperties.Properties.SearchForPropertyEx(signedSignerProperty, true);
                        }
                        else if (signerStatus == DetailedParticipantSetInfo.StatusEnum.REJECTED)
                        {
                            searchForPropertyEx = objectVersionAndProperties.Properties.SearchForPropertyEx(declinedSignerProperty, true);
                        }
                        else
                        {
                            searchForPropertyEx = objectVersionAndProperties.Properties.SearchForPropertyEx(pendingSignerProperty, true);
                        }

                        if (searchForPropertyEx != null)
                        {
                            foreach (MFilesAPI.Lookup l in searchForPropertyEx.Value.GetValueAsLookups())
                            {
                                if (signerObjId == l.Item)
                                {
                                    bFound = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return bFound;
        }

        #region Scheduled jobs
        /// <summary>
        /// Reads the stored sent count and quota, and emails a usage notice when the count equals
        /// one of the thresholds exactly. For example, a quantity of 100 gives keys 50, 80, 90 and
        /// 100, so a count of 80 sends the 80% notice while a count of 81 sends nothing.
        /// </summary>
        public void CheckNotificationSending()
        {
            GetAgreementReportFromNVS(out int count, out int quantity);

            // Has count reached 50%, 80%, 90% or 100% of quantity?
            Dictionary<int, string> percentageLimits = new Dictionary<int, string>
            {
                { Convert.ToInt32(0.5 * quantity), "50%" },
                { Convert.ToInt32(0.8 * quantity), "80%" },
                { Convert.ToInt32(0.9 * quantity), "90%" },
                { quantity, "100%" }
            };

            // Only an exact match fires, so the notice goes out only when this check runs while
            // the count sits on a threshold.
            if (percentageLimits.ContainsKey(count))
            {
                // Sent notification to email
                MFilesAPI.Strings emails = new MFilesAPI.Strings();

                // Check if NotificationEmail is set
                string notificationEmail;
                // Falls back to the OEM account email when no separate notification address is
                // set.
                if (!string.IsNullOrWhiteSpace(Configuration.AdobeOEMConfiguration.NotificationEmail))
                {
                    notificationEmail = Configuration.AdobeOEMConfiguration.NotificationEmail;
                }
                else
                {
                    notificationEmail = Configuration.AdobeOEMConfiguration.Email;
                }

                emails.Add(-1, notificationEmail);
                // Sent only to the collected email address; the user and group list is empty.
                this.PermanentVault.NotificationOperations.SendCustomNotification(
                    new MFilesAPI.UserOrUserGroupIDs(),
                    false,
                    emails,
                    true,
                    "Signature package usage (M-Files for Adobe Acrobat Sign): " + percentageLimits[count] + " used",
                    "M-Files for Adobe Acrobat Sign integration has now used " + percentageLimits[count] + " of your subscribed Signature Package. To update your subscription, please reach out to your M-Files representative or contact sales@vendor.example");
            }
        }
        #endregion

        /// <summary>
        /// Finds non-deleted objects whose Agreement property equals the given text and maps each
        /// agreement ID to its object. When the search reports more results than it returned, the
        /// method returns an empty map instead of partial results.
        /// </summary>
        private Dictionary<string, ObjectVersionAndProperties> GetObjectPerAgreementId(string agreementId)
        {
            Dictionary<string, ObjectVersionAndProperties> objectsPerAgreement = new Dictionary<string, ObjectVersionAndProperties>();

            SearchConditions conditions = new SearchConditions();
            conditions.Add(-1, SearchConditionsUtility.TextProperty(this.Configuration.MF_PD_AdobeSign_Agreement.ID, agreementId));
            conditions.Add(-1, SearchConditionsUtility.NotDeleted);
            ObjectSearchResults results = this.PermanentVault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false);

            if (!results.MoreResults)
            {
                ObjVers objVers = results.GetAsObjectVersions().GetAsObjVers();
                // Properties for all found versions are loaded in one call.
                foreach (ObjectVersionAndProperties item in this.PermanentVault.ObjectOperations.GetObjectVersionAndPropertiesOfMultipleObjects(objVers, true, false, false, true))
                {
                    try
                    {
                        // Dictionary.Add throws on a repeated agreement ID. The catch keeps the
                        // first object and logs a warning that names both object IDs.
                        objectsPerAgreement.Add(item.Properties.GetProperty(this.Configuration.MF_PD_AdobeSign_Agreement.ID).GetValueAsUnlocalizedText(), item);
                    }
                    catch (Exception e)
                    {
                        string agreement = item.Properties.GetProperty(this.Configuration.MF_PD_AdobeSign_Agreement.ID).GetValueAsUnlocalizedText();
                        string message = string.Format("Duplicate agreement \"{0}\" found in documents with the IDs {1} and {2} when checking status changes of agreements. Skipping the document with the ID {3}.\n\n{4}",
                            agreement, item.ObjVer.ID, objectsPerAgreement[agreement].ObjVer.ID, item.ObjVer.ID, e.Message);
                        this.Logger?.Log(LogLevel.Warning, $"{message}");
                    }
                }
            }

            return objectsPerAgreement;
        }

        private string GetAdobeSignMessage(PropertyValues values)
        {
            // Uses the object's message property when it has a value, otherwise the configured
            // default message.
            return Helper.GetValue(values, this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_Message, this.Configuration.AdvancedConf.AdobeSign_Message_Default);
        }

        private string GetAdobeSignVoidMessage(PropertyValues values)
        {
            // Same lookup as GetAdobeSignMessage, but for the void message property and its
            // default.
            return Helper.GetValue(values, this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_Void_Signing_Message, this.Configuration.AdvancedConf.AdobeSign_Void_Signing_Message_Default);
        }

        /// <summary>
        /// Builds one PropertyValues set and writes it with a single SetProperties call on the
        /// given version. Agreement fields are added only when agreementInfo is non-null, the
        /// access code only when it is not blank, and tracking values only when both dictionaries
        /// are given. Any failure is logged with the agreement ID and rethrown.
        /// </summary>
        private void UpdatePropertiesAfterSend(EventHandlerEnvironment env, ObjectVersionAndProperties objVersionAndProperties, AgreementInfo agreementInfo, string accessCode, Dictionary<int, Lookups> allSentSignerObjectsLookupsDict, Dictionary<int, int[]> trackSigningProperties, string xApiUser)
        {
            try
            {
                PropertyValues propertyValues = new PropertyValues();
                // Position in the PropertyValues collection, increased after each added value.
                int index = 1;

                if (agreementInfo != null)
                {
                    PropertyValue agreementProperty = new PropertyValue();
                    agreementProperty.PropertyDef = this.Configuration.MF_PD_AdobeSign_Agreement.ID;
                    agreementProperty.TypedValue.Value = agreementInfo.Id;
                    propertyValues.Add(index++, agreementProperty);

                    PropertyValue latestChangeProperty = new PropertyValue();
                    latestChangeProperty.PropertyDef = this.Configuration.MF_PD_AdobeSign_LatestChange.ID;
                    latestChangeProperty.TypedValue.Value = agreementInfo.CreatedDate;
                    propertyValues.Add(index++, latestChangeProperty);

                    PropertyValue statusProperty = new PropertyValue();
                    statusProperty.PropertyDef = this.Configuration.MF_PD_AdobeSign_Status.ID;
                    statusProperty.TypedValue.Value = agreementInfo.Status.ToString();
                    propertyValues.Add(index++, statusProperty);

                    // An empty URL leaves the link as it is; a null URL resets it
                    if (agreementInfo.ExternalId != null && agreementInfo.ExternalId.Id != "")
                    {
                        PropertyValue urlProperty = new PropertyValue();
                        urlProperty.PropertyDef = this.Configuration.MF_PD_AdobeSign_AgreementURL.ID;
                        urlProperty.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, agreementInfo.ExternalId.Id);
                        propertyValues.Add(index++, urlProperty);
                    }

                    PropertyValue senderProperty = new PropertyValue();
                    senderProperty.PropertyDef = this.Configuration.MF_PD_AdobeSign_Sender.ID;
                    // A blank sender is stored as an empty string.
                    senderProperty.TypedValue.Value = string.IsNullOrWhiteSpace(xApiUser) ? "" : xApiUser;
                    propertyValues.Add(index++, senderProperty);
                }

                if (!string.IsNullOrWhiteSpace(accessCode))
                {
                    PropertyValue accessCodeProperty = new PropertyValue();
                    accessCodeProperty.PropertyDef = this.Configuration.AdvancedPropConf.MF_PD_AdobeSign_AccessCode;
                    accessCodeProperty.TypedValue.Value = accessCode;
                    propertyValues.Add(index++, accessCodeProperty);
                }

                // Fill the signing process tracking properties
                if (allSentSignerObjectsLookupsDict != null && trackSigningProperties != null)
                {
                    // Each entry maps a signer group property ID to its pending, signed and
                    // declined property IDs. A -1 in the first slot means tracking is not
                    // configured for that group, so the group is skipped.
                    foreach (KeyValuePair<int, int[]> trackingProperty in trackSigningProperties)
                    {
                        if (trackingProperty.Value[0] != -1 && allSentSignerObjectsLookupsDict.ContainsKey(trackingProperty.Key))
                        {
                            PropertyValue pendingProperty = new PropertyValue();
                            pendingProperty.PropertyDef = trackingProperty.Value[0];
                            // The pending property receives the group's recipients as sent. The
                            // signed property is reset here, and the declined property is not
                            // touched.
                            pendingProperty.TypedValue.SetValueToMultiSelectLookup(allSentSignerObjectsLookupsDict[trackingProperty.Key]);
                            propertyValues.Add(index++, pendingProperty);

                            PropertyValue signedProperty = new PropertyValue();
                            signedProperty.PropertyDef = trackingProperty.Value[1];
                            signedProperty.TypedValue.SetValueToMultiSelectLookup(null);
                            propertyValues.Add(index++, signedProperty);
                        }
                    }
                }

                env.Vault.ObjectPropertyOperations.SetProperties(objVersionAndProperties.ObjVer, propertyValues);
            }
            catch (Exception e)
            {
                string message = "The agreement '" + agreementInfo?.Id + "' couldn't be checked in " + $"to M-Files after it was sent for signing.\n\n{e}";
                this.Logger?.Log(LogLevel.Error, $"{message}");
                throw;
            }
        }

        /// <summary>
        /// Fills the per-workflow lookup fields from the configuration: workflow and state IDs,
        /// signer group property IDs, tracking triples, restricted-document groups, roles,
        /// authentication methods, name/email pairs and phone pairs. It only adds to the existing
        /// collections, so callers clear them first when reloading. The first workflow entry is
        /// logged as the main workflow and the rest as additional ones.
        /// </summary>
        private void GetAllWorkflowConfigurations()
        {
            bool isMainWorkflow = true;
            foreach (WorkflowConfiguration wc in this.Configuration.AdobeSign_Workflow_Conf)
            {
                int workflowId = wc.MF_WF_AdobeSign.ID;
                // Workflow IDs keep configuration order. The log at the end treats the first one
                // as the main workflow and skips it.
                allWorkflowIDs.Add(workflowId);
                allSentForSigningStateIDs.Add(wc.MF_ST_AdobeSign_SentForSigning.ID);
                if (wc.MF_ST_AdobeSign_Editing != null)
                {
                    allAuthoringStateIDs.Add(wc.MF_ST_AdobeSign_Editing.ID);
                }

                foreach (WorkflowConfiguration.Recipients sg in wc.signerGroupsList)
                {
                    int signerGroupId = sg.signerGroupAlias.ID;

                    if (allSignerGroupPropertyIDs.ContainsKey(workflowId))
                    {
                        // Signer group property IDs keep configuration order, which becomes the
                        // signing order in BeforeCheckInChangesAdobe and ResolveSigners.
                        allSignerGroupPropertyIDs[workflowId].Add(signerGroupId);
                    }
                    else
                    {
                        allSignerGroupPropertyIDs.Add(workflowId, new List<int> { signerGroupId });
                    }

                    // Signing process tracking properties
                    int pendingSignersId = -1;
                    // The tracking IDs stay at -1 unless all three tracking properties are set.
                    // UpdatePropertiesAfterSend skips groups whose pending ID is -1.
                    int signedSignersId = -1;
                    int declinedSignersId = -1;
                    if (sg.pendingSignersAlias != null && sg.signedSignersAlias != null && sg.declinedSignersAlias != null)
                    {
                        pendingSignersId = sg.pendingSignersAlias.ID;
                        signedSignersId = sg.signedSignersAlias.ID;
                        declinedSignersId = sg.declinedSignersAlias.ID;
                    }

                    if (trackSigningProcessPropertiesDict.ContainsKey(workflowId))
                    {
                        // A repeated signer group keeps its first tracking triple here. The role,
                        // authentication, name/email and phone dictionaries below use Add, which
                        // throws on a repeat; CustomValidation reports such repeats as errors.
                        if (!trackSigningProcessPropertiesDict[workflowId].ContainsKey(signerGroupId))
                        {
                            trackSigningProcessPropertiesDict[workflowId].Add(signerGroupId, new int[] { pendingSignersId, signedSignersId, declinedSignersId });
                        }
                    }
                    else
                    {
                        trackSigningProcessPropertiesDict.Add(workflowId, new Dictionary<int, int[]> { { signerGroupId, new int[] { pendingSignersId, signedSignersId, declinedSignersId } } });
                    }

                    // Groups marked to show restricted documents become the allowed groups passed
                    // to ExecuteUploadTask.
                    if (sg.propertyList.showRestrictedDocuments)
                    {
                        if (allowedSignerGroupsDict.ContainsKey(workflowId))
                        {
                            allowedSignerGroupsDict[workflowId].Add(signerGroupId);
                        }
                        else
                        {
                            allowedSignerGroupsDict.Add(workflowId, new List<int> { signerGroupId });
                        }
                    }

                    int signerRole = sg.propertyList.signerRole;
                    if (signerRolesGroupsDict.ContainsKey(workflowId))
                    {
                        signerRolesGroupsDict[workflowId].Add(signerGroupId, signerRole);
                    }
                    else
                    {
                        signerRolesGroupsDict.Add(workflowId, new Dictionary<int, int> { { signerGroupId, signerRole } });
                    }

                    int signerAuthentication = sg.propertyList.signerAuthentication;
                    if (signerAuthenticationsGroupsDict.ContainsKey(workflowId))
                    {
                        signerAuthenticationsGroupsDict[workflowId].Add(signerGroupId, signerAuthentication);
                    }
                    else
                    {
                        signerAuthenticationsGroupsDict.Add(workflowId, new Dictionary<int, int> { { signerGroupId, signerAuthentication } });
                    }

                    int nameId = sg.nameAlias.ID;
                    int emailId = sg.emailAlias.ID;
                    if (nameEmailPropertyOfSigner.ContainsKey(workflowId))
                    {
                        nameEmailPropertyOfSigner[workflowId].Add(signerGroupId, new int[] { nameId, emailId });
                    }
                    else
                    {
                        nameEmailPropertyOfSigner.Add(workflowId, new Dictionary<int, int[]> { { signerGroupId, new int[] { nameId, emailId } } });
                    }

                    int countryCodeId = -1;
                    int phoneNumberId = -1;
                    // The phone IDs stay at -1 unless both the country code and the phone number
                    // properties are configured.
                    if (sg.countryCodeAlias != null && sg.phoneNumberAlias != null)
                    {
                        countryCodeId = sg.countryCodeAlias.ID;
                        phoneNumberId = sg.phoneNumberAlias.ID;
                    }

                    if (phoneNumberPropertyOfSigner.ContainsKey(workflowId))
                    {
                        phoneNumberPropertyOfSigner[workflowId].Add(signerGroupId, new int[] { countryCodeId, phoneNumberId });
                    }
                    else
                    {
                        phoneNumberPropertyOfSigner.Add(workflowId, new Dictionary<int, int[]> { { signerGroupId, new int[] { countryCodeId, phoneNumberId } } });
                    }
                }

                // A workflow counts as having recipients when at least one signer group property
                // was collected for it.
                bool recipientsFound = allSignerGroupPropertyIDs.ContainsKey(workflowId) && allSignerGroupPropertyIDs[workflowId].Count > 0;
                if (isMainWorkflow)
                {
                    if (recipientsFound)
                    {
                        string message = "The IDs of the found recipients properties for the main workflow: " + string.Join(", ", allSignerGroupPropertyIDs[workflowId].ToArray()) + ".";
                        this.Logger?.Log(LogLevel.Information, $"{message}");
                    }
                    else
                    {
                        this.Logger?.Log(LogLevel.Warning, $"The recipients properties for the main workflow couldn't be found.");
                    }

                    isMainWorkflow = false;
                }
                else if (recipientsFound)
                {
                    string message = "The IDs of the found recipients properties for the additional workflow " + $"{workflowId}: " + string.Join(", ", allSignerGroupPropertyIDs[workflowId].ToArray());
                    this.Logger?.Log(LogLevel.Information, $"{message}");
                }
                else
                {
                    this.Logger?.Log(LogLevel.Warning, $"The recipients properties for the additional workflow {workflowId} couldn't be found.");
                }
            }

            // With more than one workflow, every ID after the first is logged as an additional
            // workflow.
            if (allWorkflowIDs.Count > 1)
            {
                this.Logger?.Log(LogLevel.Information, $"The IDs of the found additional workflows: {string.Join(", ", allWorkflowIDs.Skip(1).ToArray())}");
                return;
            }

            this.Logger?.Log(LogLevel.Information, $"Additional workflows couldn't be found.");
        }

        /// <summary>
        /// For each wrapped file, looks for the previous version's file with the same GUID. When
        /// the change time and size match, the version numbers differ and
        /// CheckNameEqualityInFileVersionMatching passes, the wrapper takes the previous version
        /// number. An object with no previous version keeps all versions as they are. The wrappers
        /// in the list are changed in place.
        /// </summary>
        private void UpdateFileVersions(Vault vault, ObjVerEx objVerEx, ref List<MFAdobeSignObjectFile> files)
        {
            if (objVerEx.PreviousVersion == null)
            {
                return;
            }

            ObjectFiles previousFiles = vault.ObjectFileOperations.GetFiles(objVerEx.PreviousVersion.ObjVer);
            foreach (MFAdobeSignObjectFile file in files)
            {
                foreach (ObjectFile previousFile in previousFiles)
                {
                    if (previousFile.FileGUID == file.FileGUID)
                    {
                        // Keep the previous version if the file content and name have not changed
                        if (file.ChangeTimeUtc.CompareTo(previousFile.ChangeTimeUtc) == 0 &&
                            file.LogicalSize == previousFile.LogicalSize &&
                            file.Version != previousFile.Version &&
                            CheckNameEqualityInFileVersionMatching(vault, objVerEx, file, previousFile))
                        {
                            file.Version = previousFile.FileVer.Version;
                        }

                        // Only the first GUID match counts for each file.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Treats the names as equal when both the file system name and the object title are
        /// unchanged. Names also count as equal when the class's name property has an automatic
        /// value, because the title is then calculated. A class whose name property ID is 0 gets no
        /// such tolerance.
        /// </summary>
        private bool CheckNameEqualityInFileVersionMatching(Vault vault, ObjVerEx objVerEx, MFAdobeSignObjectFile file, ObjectFile filePrev)
        {
            if (file.NameForFileSystem == filePrev.GetNameForFileSystem() && objVerEx.Title.Equals(objVerEx.PreviousVersion.Title))
            {
                return true;
            }

            // The name may differ if it is calculated automatically
            ObjectClass objectClass = vault.ClassOperations.GetObjectClass(objVerEx.Class);
            if (objectClass.NamePropertyDef != 0 && vault.PropertyDefOperations.GetPropertyDef(objectClass.NamePropertyDef).AutomaticValueType != MFAutomaticValueType.MFAutomaticValueTypeNone)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a random access code of exactly eight characters with at least one digit, one
        /// upper-case letter and one lower-case letter. The first six characters may be of any
        /// class. After that, a class is appended only while it is missing or once the other two
        /// are present. For example, six upper-case letters force a digit and a lower-case letter,
        /// in either order, which ends at eight.
        /// </summary>
        private string GenerateAccessCode()
        {
            string accessCode = "";
            bool hasDigit = false;
            bool hasLowerCase = false;
            bool hasUpperCase = false;
            int length = 0;

            // At least 8 characters with digits, upper case and lower case letters
            while (length < 8 || !hasDigit || !hasLowerCase || !hasUpperCase)
            {
                // Picks class 0, 1 or 2. When a pick's rule rejects it, the loop simply tries
                // again.
                switch (NextSecureInt(0, 3))
                {
                    case 0:
                        if ((hasUpperCase && hasLowerCase) || length < 6 || !hasDigit)
                        {
                            accessCode += Convert.ToChar(NextSecureInt(48, 57)).ToString();
                            hasDigit = true;
                            length++;
                        }
                        break;
                    case 1:
                        if ((hasDigit && hasLowerCase) || length < 6 || !hasUpperCase)
                        {
                            accessCode += Convert.ToChar(NextSecureInt(65, 90)).ToString();
                            hasUpperCase = true;
                            length++;
                        }
                        break;
                    case 2:
                        if ((hasUpperCase && hasDigit) || length < 6 || !hasLowerCase)
                        {
                            accessCode += Convert.ToChar(NextSecureInt(97, 122)).ToString();
                            hasLowerCase = true;
                            length++;
                        }
                        break;
                }
            }

            return accessCode;
        }

        /// <summary>
        /// Returns a value from minValue up to maxValue minus one. It takes four random bytes from
        /// the system generator and reduces them modulo the width of the range. For example, (0, 3)
        /// gives 0, 1 or 2.
        /// </summary>
        private static int NextSecureInt(int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(buffer);
            }

            uint value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        public Configuration CurrentConfiguration()
        {
            return this.Configuration;
        }

        /// <summary>
        /// Builds the signer list for an object the same way BeforeCheckInChangesAdobe does, but
        /// with no routing override and no access code. The object's workflow must be in the
        /// configuration, otherwise the dictionary lookup throws.
        /// </summary>
        public MFAdobeSignSigners ResolveSigners(ObjectVersionAndProperties objVersionAndProperties)
        {
            MFAdobeSignSigners signers = new MFAdobeSignSigners(this.Configuration);
            int workflowID = objVersionAndProperties.Vault.ObjectPropertyOperations.GetWorkflowState(objVersionAndProperties.ObjVer, false).Workflow.Value.GetLookupID();
            int order = 0;

            foreach (int propertyId in this.allSignerGroupPropertyIDs[workflowID])
            {
                string name = this.PermanentVault.PropertyDefOperations.GetPropertyDef(propertyId).Name;
                PropertyValue signerProperty = objVersionAndProperties.Properties.SearchForPropertyEx(propertyId, true);

                if (signerProperty != null && !signerProperty.Value.IsNULL() && signerProperty.Value.GetValueAsLookups().Count > 0)
                {
                    signers.AddSigners(this.PermanentVault,
                        signerProperty,
                        this.nameEmailPropertyOfSigner[workflowID][propertyId],
                        this.signerRolesGroupsDict[workflowID][propertyId],
                        this.signerAuthenticationsGroupsDict[workflowID][propertyId],
                        this.phoneNumberPropertyOfSigner[workflowID][propertyId],
                        order,
                        false,
                        null,
                        name,
                        propertyId);
                    order++;
                }
            }

            return signers;
        }

        public bool AllowAddingRecipients()
        {
            return this.Configuration.AdvancedConf.AdobeSign_Allow_Adding_Recipients;
        }

        /// <summary>
        /// Extension method that returns a JSON object with the aliases of the Agreement and Status
        /// properties, built by string concatenation.
        /// </summary>
        [MFiles.VAF.Common.VaultExtensionMethod("GetPropertyAliases", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        private string GetPropertyAliases(EventHandlerEnvironment env)
        {
            return "{\"agreementId\":\"" + this.Configuration.MF_PD_AdobeSign_Agreement.Alias + "\",\"agreementStatus\":\"" + this.Configuration.MF_PD_AdobeSign_Status.Alias + "\"}";
        }

        /// <summary>
        /// Pulls the current state of one agreement from Acrobat Sign and writes it into the vault.
        /// env.Input carries the agreement ID. Only one fetch runs at a time. Callers get the same
        /// generic failure message whatever went wrong, and the details go to the log.
        /// </summary>
        [MFiles.VAF.Common.VaultExtensionMethod("GetAgreementChangesFromAdobe", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        private string GetAgreementChangesFromAdobe(EventHandlerEnvironment env)
        {
            const string failureMessage = "Sorry, the operation couldn't be completed. If the issue continues, please contact your M-Files admin.";

            string agreementId = env.Input;
            this.Logger.Log(LogLevel.Information, $"Started the manual fetch operation for the Adobe Acrobat Sign signature changes with the agreement ID {agreementId}.");

            bool lockTaken = false;
            // Waits up to 500 ms for the lock. The busy case returns before the try block, so the
            // finally never releases a lock that was not taken.
            Monitor.TryEnter(LockFetchChanges, 500, ref lockTaken);
            if (!lockTaken)
            {
                this.Logger.Info($"The signature changes couldn't be fetched because another fetching process is in progress.");
                return failureMessage;
            }

            try
            {
                if (!this.SuccessfullyStarted)
                {
                    return "The operation couldn't be completed. If the issue continues, please contact your M-Files admin.";
                }

                if (!this.IsLicenseValid)
                {
                    this.Logger.Log(LogLevel.Warning, $"The Adobe Sign agreement status check couldn't be carried out. Please check the license status of the Adobe Sign vault application.");
                    return failureMessage;
                }

                string connectionError = "";
                if (!ConfirmAdobeApiConnection(out connectionError))
                {
                    this.Logger.Log(LogLevel.Warning, $"The API connection for Adobe Acrobat Sign couldn't be set up:\n\n{connectionError}");
                    return failureMessage;
                }

                AgreementsApi agreementsApi = new AgreementsApi(this.AdobeApiHelper.GetValue(SettingNames.ApiAccessPoint.ToString()));
                string xAuthToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);

                // Empty when no object has this agreement ID, and also when the search was
                // truncated.
                Dictionary<string, ObjectVersionAndProperties> objectsPerAgreement = GetObjectPerAgreementId(agreementId);
                if (!objectsPerAgreement.Any())
                {
                    this.Logger.Info($"The agreement couldn't be found from the vault.");
                    return failureMessage;
                }

                List<MFilesAgreement> changedAgreements = this.MFAdobeSign.GetChangedAgreementInfos(objectsPerAgreement);
                if (changedAgreements.Count == 0)
                {
                    this.Logger.Log(LogLevel.Information, $"An agreement with the ID '{agreementId}' couldn't be found from Adobe Acrobat Sign for the logged-in account.");
                    return failureMessage;
                }

                foreach (MFilesAgreement changedAgreement in changedAgreements)
                {
                    // The property ID is resolved from its alias on each pass, and the object is
                    // read fresh from the vault by agreement ID.
                    int agreementPropertyId = this.PermanentVault.PropertyDefOperations.GetPropertyDefIDByAlias(this.Configuration.MF_PD_AdobeSign_Agreement.Alias);
                    ObjectVersionAndProperties agreementObject = VaultAgreementHelper.GetAgreementFromVault(agreementId, agreementPropertyId, this.PermanentVault);

                    // Builds an event whose event name is the agreement's current status, so the
                    // event-driven upload path receives that status as both the agreement status
                    // and the event.
                    AdobeAcrobatSignEvent agreementEvent = new AdobeAcrobatSignEvent
                    {
                        agreement = new AgreementBase
                        {
                            id = agreementId,
                            createdDate = changedAgreement.AgreementInfo.CreatedDate.ToString(),
                            status = changedAgreement.AgreementInfo.Status.Value.ToString()
                        },
                        @event = changedAgreement.AgreementInfo.Status.Value.ToString()
                    };

                    MFilesAgreement agreement = new MFilesAgreement
                    {
                        AgreementInfo = changedAgreement.AgreementInfo,
                        AgreementEvent = agreementEvent,
                        ObjectVersionAndProperties = agreementObject,
                        XApiUser = VaultAgreementHelper.GetAgreementSender(agreementObject, this.Configuration.MF_PD_AdobeSign_Sender)
                    };

                    try
                    {
                        // The using block disposes the downloaded document set. Any failure stops
                        // the loop and returns the failure message, so later agreements are not
                        // processed.
                        using (MFAdobeSignDocumentsIncoming documents = this.MFAdobeSign.GetDocuments(agreement))
                        {
                            VaultAgreementHelper.UploadToMFiles(this, this.PermanentVault, documents, agreement, agreementObject, true, true, agreementsApi, xAuthToken, false, true);
                        }
                    }
                    catch (Exception e)
                    {
                        this.Logger.Error($"The status changes for this agreement couldn't be checked: {changedAgreement.AgreementInfo.Id}\n\n{e}");
                        return failureMessage;
                    }
                }
            }
            catch (InformationalException e)
            {
                this.Logger.Error($"The agreement couldn't be updated.\n\n{e}");
                return failureMessage;
            }
            catch (Exception e)
            {
                this.Logger.Error($"An unexpected error occurred during the update process.\n\n{e}");
                return failureMessage;
            }
            finally
            {
                Monitor.Exit(LockFetchChanges);
            }

            return "The agreement was successfully updated.";
        }
    }
}
