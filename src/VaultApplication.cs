/*
 * Hosts the vault application: start-up, configuration validation and reload, Acrobat Sign
 * authentication, the dashboard and its commands, license checks and broadcasts between servers.
 * Configuration changes go through CustomValidation and OnConfigurationUpdated, which rebuild the
 * per-workflow lookup fields and broadcast a reload to the other servers. Authentication data
 * arrives through SetAuthenticationData. An authorization code is exchanged for tokens by
 * MakeAccessTokenRequest, stored as extension credentials, and broadcast so every server holds the
 * same tokens. SuccessfullyStarted and IsLicenseValid are shared flags that the event handlers
 * check before acting.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using MFilesAPI;
using Newtonsoft.Json;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.AppTasks;
using IO.Swagger.model.webhooks;
using AdobeSignVaultApp.src.Helper;
using AdobeSignVaultApp.src.Authentication;

namespace AdobeSignVaultApp
{
    public partial class VaultApplication : MFiles.VAF.Extensions.ConfigurableVaultApplicationBase<Configuration>
    {
        /// <summary>
        /// Field initializers run before this body, so DirectoryPath is already set when the
        /// directory is created. Both flags start true, and validation or license checks lower them
        /// later. A failure creating the license manager is only logged.
        /// </summary>
        public VaultApplication()
        {
            this.Logger = MFiles.VAF.Configuration.Logging.LogManager.GetLogger(this.GetType());

            // The PDF library license is loaded outside the try block, so any exception it raises
            // escapes the constructor.
            Aspose.Pdf.License license = new Aspose.Pdf.License();
            license.SetLicense("AdobeSignVaultApp.Aspose.Total.lic");
            System.IO.Directory.CreateDirectory(DirectoryPath);

            // Set the TLS security so that Windows Server 2012 is able to communicate with the web services.

            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Set the successful start-up state value to true.
            this.SuccessfullyStarted = true;

            // Set the license to valid. If the configuration or license is invalid, this will be changed.
            IsLicenseValid = true;
            try
            {

                // Create the license manager.
                this.License = new MFAdobeSignLicenseManager();
            }
            catch (Exception e)
            {
                this.Logger?.Log(LogLevel.Error, $"{e.Message}");
            }

        }

        // Flag that has been used to indicate whether or not the app was able to start successfully.
        public bool SuccessfullyStarted { get; set; }

        // Flag that has been used to indicate whether the license was valid (true) or invalid (false).
        public bool IsLicenseValid { get; set; }

        // Contains methods to help with communicating with Adobe Sign web APIs and M-Files
        public MFAdobeSign MFAdobeSign { get; set; }

        // Variable that stores the metadata structure version ID.
        public int VaultMetaDataStructureVersionID { get; set; }

        // Tokens for Adobe Sign web api
        public AdobeTokens AdobeTokens { get; set; }

        // Helper to communicate with Adobe Sign api endpoints
        public src.Helper.AdobeApiHelper AdobeApiHelper { get; set; }

        // Access points for Adobe Sign api endpoints
        public AdobeAccessPoints AdobeAccessPoints { get; set; }

        

        // The Id of the webhook registered with the current Authentication in Adobe Sign api
        private string RegisteredWebhookId { get; set; }

        // Authentication error message
        private string AuthenticationError { get; set; }

        // Does an authentication data update need to be broadcast to all servers?
        private bool BroadcastAuthenticationNeeded { get; set; }

        // Logging
        private MFiles.VAF.Configuration.Logging.ILogger Logger { get; } = MFiles.VAF.Configuration.Logging.LogManager.GetLogger(typeof(VaultApplication));

        // Variable that is used as the path to the where the source agreement files are created.
        public string DirectoryPath = System.IO.Directory.GetCurrentDirectory() + @"\temp\";

        // Help localize lookup change processing and avoid conflict / deadlock exceptions 
        public static ConcurrentDictionary<string, Object> GlobalLockMap = new ConcurrentDictionary<string, Object>();
        /// <summary>
        /// Guards GetAgreementChangesFromAdobe so that only one manual fetch runs at a time on this
        /// instance.
        /// </summary>
        private object LockFetchChanges = new object();

        // Command declaration for testing the connection to the Adobe Sign OEM account
        private readonly CustomDomainCommand cmdHeaderButtonCommandEnableAdobeSignOEM = new CustomDomainCommand { };

        // Command declaration for the Adobe Sign authentication.
        private readonly CustomDomainCommand cmdHeaderButtonCommandAuthenticate = new CustomDomainCommand { Blocking = true };

        // Command declaration creating webhook.
        private readonly CustomDomainCommand cmdHeaderButtonCommandCreateWebhook = new CustomDomainCommand { Blocking = true };

        // Command declaration removing webhook.
        private readonly CustomDomainCommand cmdHeaderButtonCommandRemoveWebhook = new CustomDomainCommand { ConfirmMessage = "Are you sure you want to remove the webhook registration?", Blocking = true };

        // Command declaration to refresh the dashboard, adopt configuration changes.
        private readonly CustomDomainCommand refreshDashboardCommand = new CustomDomainCommand { Blocking = true };

        // Command declaration to log out of the Adobe Sign service.
        private readonly CustomDomainCommand cmdHeaderButtonCommandLogout = new CustomDomainCommand
        {
            DisplayName = "Log Out",
            Locations = new List<ICommandLocation> { new DomainMenuCommandLocation() },
            ConfirmMessage = "Do you want to log out the common user?",
            Blocking = true
        };

        // Variables used to store the configuration details.
        public List<int> allWorkflowIDs = new List<int>();
        public List<int> allSentForSigningStateIDs = new List<int>();
        public List<int> allAuthoringStateIDs = new List<int>();
        /// <summary>
        /// Maps each workflow ID to its ordered signer group property IDs. The nested dictionaries
        /// below use the same two keys; for example, nameEmailPropertyOfSigner[workflow][group]
        /// holds the name and email property IDs.
        /// </summary>
        public Dictionary<int, List<int>> allSignerGroupPropertyIDs = new Dictionary<int, List<int>>();
        public Dictionary<int, Dictionary<int, int[]>> nameEmailPropertyOfSigner = new Dictionary<int, Dictionary<int, int[]>>();
        /// <summary>
        /// Holds the country code and phone number property IDs, or -1 for each when phone data is
        /// not configured.
        /// </summary>
        public Dictionary<int, Dictionary<int, int[]>> phoneNumberPropertyOfSigner = new Dictionary<int, Dictionary<int, int[]>>();
        public Dictionary<int, List<int>> allowedSignerGroupsDict = new Dictionary<int, List<int>>();
        public Dictionary<int, Dictionary<int, int>> signerRolesGroupsDict = new Dictionary<int, Dictionary<int, int>>();
        public Dictionary<int, Dictionary<int, int>> signerAuthenticationsGroupsDict = new Dictionary<int, Dictionary<int, int>>();
        public Dictionary<int, Dictionary<int, List<Tuple<int, DateTime, string>>>> allNewSignersSignedObjectsInfo = new Dictionary<int, Dictionary<int, List<Tuple<int, DateTime, string>>>>();
        public Dictionary<int, List<Tuple<string, DateTime, string>>> allNewAddedSignersSignedInfo = new Dictionary<int, List<Tuple<string, DateTime, string>>>();
        /// <summary>
        /// Holds the pending, signed and declined tracking property IDs for each group, or -1 for
        /// each when tracking is off.
        /// </summary>
        public Dictionary<int, Dictionary<int, int[]>> trackSigningProcessPropertiesDict = new Dictionary<int, Dictionary<int, int[]>>();

        /// <summary>
        /// Registers a property ID under a display name. Returns an error text when that ID is
        /// already registered, and an empty string otherwise; a null property is skipped. For
        /// example, setting Status to the same property as Agreement returns an error that names
        /// MF_PD_AdobeSign_Agreement.
        /// </summary>
        protected string checkUniqueProperty(Dictionary<int, string> properties, MFIdentifier property, string propertyName)
        {
            string errorMessage = "";
            try
            {
                if (property != null)
                {
                    properties.Add(property.ID, propertyName);
                }
            }
            catch (ArgumentException)
            {
                string alreadyUsedProperty = properties[property.ID]; //Get the property that already exists
                errorMessage = "Property ID is same with " + alreadyUsedProperty + ".";
            }
            return errorMessage;
        }

        /// <summary>
        /// Runs an additional custom validation on configuration aainst a loaded vault (with the credentails defined in the configuration).
        /// May also update the configuration, changes will be saved automatically after validation.
        /// <see cref="MFiles.VAF.Core.IConfigurableVaultApplication{TConfiguration}.CustomValidation" />
        /// </summary>
        protected override IEnumerable<ValidationFinding> CustomValidation(Vault vault, Configuration config)
        {
            // Check if the config is null or doesn't have proper configuration in the AdobeS Sign_Workflow_Conf object.
            if (config.AdobeSign_Workflow_Conf.Count == 0)
            {
                // Validation goes on even when no workflow is configured; the later checks then
                // yield only the webhook and uniqueness findings.
                yield return new ValidationFinding(
                    ValidationFindingType.Error, // The validation finding type.
                    "AdobeSign_Workflow_Conf", // Name of the configuration property that is concerned.
                    "No workflow configuration could be found.");
            }

            // These collections record the IDs already seen for each workflow, so that duplicates
            // can be reported.
            List<int> workFlowIds = new List<int>();
            Dictionary<int, List<int>> signerGroupIds = new Dictionary<int, List<int>>();
            Dictionary<int, List<int>> signingProcessFollowIds = new Dictionary<int, List<int>>();

            foreach (WorkflowConfiguration wc in config.AdobeSign_Workflow_Conf)
            {
                // Make sure that the configuration object and workflow aren't null.
                if (wc != null && wc.MF_WF_AdobeSign != null)
                {
                    if (!workFlowIds.Contains(wc.MF_WF_AdobeSign.ID))
                    {
                        workFlowIds.Add(wc.MF_WF_AdobeSign.ID);
                    }
                    else
                    {
                        yield return new ValidationFinding(
                            ValidationFindingType.Error, // The validation finding type.
                            "Alias", // Name of the configuration property that is concerned.
                            $"Please remove duplicate references to the workflow with the alias \"{wc.MF_WF_AdobeSign.Alias}\" from the configuration.");
                        // A repeated workflow skips every further check for that entry, its
                        // transitions included.
                        continue;
                    }

                    foreach (WorkflowConfiguration.Recipients sg in wc.signerGroupsList)
                    {
                        if (sg != null && sg.signerGroupAlias != null)
                        {
                            if (!signerGroupIds.ContainsKey(wc.MF_WF_AdobeSign.ID))
                            {
                                signerGroupIds.Add(wc.MF_WF_AdobeSign.ID, new List<int> { sg.signerGroupAlias.ID });
                            }
                            else
                            {
                                // Signer groups must be unique within one workflow; the same group
                                // may appear in two different workflows.
                                if (!signerGroupIds[wc.MF_WF_AdobeSign.ID].Contains(sg.signerGroupAlias.ID))
                                {
                                    signerGroupIds[wc.MF_WF_AdobeSign.ID].Add(sg.signerGroupAlias.ID);
                                }
                                else
                                {
                                    yield return new ValidationFinding(
                                   ValidationFindingType.Error, // The validation finding type.
                                   "signerGroupAlias", // Name of the configuration property that is concerned.
                                   $"Please remove duplicate references to the Recipients with the alias \"{sg.signerGroupAlias.Alias}\" from the configuration.");
                                    // The continue skips the remaining checks for this repeated
                                    // group only.
                                    continue;
                                }
                            }

                            // Check if the showSigningProcess has been selected.
                            if (sg.pendingSignersAlias != null && sg.signedSignersAlias != null && sg.declinedSignersAlias != null)
                            {
                                if (!signingProcessFollowIds.ContainsKey(wc.MF_WF_AdobeSign.ID))
                                {
                                    signingProcessFollowIds.Add(wc.MF_WF_AdobeSign.ID, new List<int> { sg.pendingSignersAlias.ID, sg.signedSignersAlias.ID, sg.declinedSignersAlias.ID });
                                }
                                else
                                {
                                    // An error is reported only when all three tracking IDs are
                                    // already used in this workflow. If any one of them is new,
                                    // all three are appended. For example, a group with 10, 11, 12
                                    // followed by one with 10, 11, 13 passes without an error.
                                    if (!signingProcessFollowIds[wc.MF_WF_AdobeSign.ID].Contains(sg.pendingSignersAlias.ID) || !signingProcessFollowIds[wc.MF_WF_AdobeSign.ID].Contains(sg.signedSignersAlias.ID) || !signingProcessFollowIds[wc.MF_WF_AdobeSign.ID].Contains(sg.declinedSignersAlias.ID))
                                    {
                                        signingProcessFollowIds[wc.MF_WF_AdobeSign.ID].Add(sg.pendingSignersAlias.ID);
                                        signingProcessFollowIds[wc.MF_WF_AdobeSign.ID].Add(sg.signedSignersAlias.ID);
                                        signingProcessFollowIds[wc.MF_WF_AdobeSign.ID].Add(sg.declinedSignersAlias.ID);
                                    }
                                    else
                                    {
                                        yield return new ValidationFinding(
                                            ValidationFindingType.Error, // The validation finding type.
                                            "signerGroupAlias", // Name of the configuration property that is concerned.
                                            $"One or more of the following values already exists for another Recipients: {sg.pendingSignersAlias.Alias}, {sg.signedSignersAlias.Alias}, {sg.declinedSignersAlias.Alias}.");
                                        continue;
                                    }
                                }
                            }
                            else if (sg.pendingSignersAlias != null || sg.signedSignersAlias != null || sg.declinedSignersAlias != null)
                            {
                                // A partly filled tracking triple yields one error for each
                                // missing property.
                                if (sg.pendingSignersAlias == null)
                                {
                                    yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "signerGroupAlias", // Name of the configuration property that is concerned.
                                        $"The \"Waiting for Signers\" property can't be empty if either the \"Signed by Signers\" or \"Declined by Signers\" property configuration has been defined.");
                                }

                                if (sg.signedSignersAlias == null)
                                {
                                    yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "signerGroupAlias", // Name of the configuration property that is concerned.
                                        $"The \"Signed by Signers\" property can't be empty if either the \"Waiting for Signers\" or \"Declined by Signers\" property configuration has been defined.");
                                }

                                if (sg.declinedSignersAlias == null)
                                {
                                    yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "signerGroupAlias", // Name of the configuration property that is concerned.
                                        $"The \"Declined by Signers\" property can't be empty if either the \"Waiting for Signers\" or \"Signed by Signers\" property configuration has been defined.");
                                }
                            }

                            // Authentication method 2 needs the access code property, where
                            // BeforeCheckInChangesAdobe stores the password.
                            if (sg.propertyList.signerAuthentication == 2 && config.AdvancedPropConf.MF_PD_AdobeSign_AccessCode == null)
                            {
                                yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "signerGroupAlias", // Name of the configuration property that is concerned.
                                        $"You must define the \"Password\" property to use the \"Password\" recipient authentication method.");
                            }

                            // Method 3 needs both phone properties for every group that uses it.
                            if (sg.propertyList.signerAuthentication == 3 &&
                                (sg.countryCodeAlias == null || sg.phoneNumberAlias == null))
                            {
                                yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "signerGroupAlias", // Name of the configuration property that is concerned.
                                        $"You must define the \"Country Code\" and \"Phone Number\" properties to use the \"Phone\" recipient authentication method.");
                            }
                        }
                    }

                    // Reads the workflow's transitions from the vault, so that each configured
                    // transition ID can be checked against its real from and to states.
                    StateTransitions stateTransitions = this.PermanentVault.WorkflowOperations.GetWorkflowAdmin(wc.MF_WF_AdobeSign.ID).StateTransitions;

                    // check if the state transitions have been given properly
                    StateTransition unsignedToAuthoring = null;
                    StateTransition authoringToSent = null;
                    StateTransition authoringToVoided = null;
                    StateTransition unsignedToSent = null;
                    StateTransition sentToVoided = null;

                    // Transitions are looked up only when both mandatory transitions are
                    // configured. Otherwise all five stay null, and the error below is reported.
                    if (wc.MF_SC_AdobeSign_Unsigned_SentForSigning != null && wc.MF_SC_AdobeSign_SentForSigning_CancelSigning != null)
                    {
                        // Each vault transition is matched to at most one configured transition;
                        // after a match, continue moves on to the next transition.
                        foreach (StateTransition stateTransition in stateTransitions)
                        {
                            if (wc.MF_SC_AdobeSign_Unsigned_Editing != null)
                            {
                                if (stateTransition.ID.Equals(wc.MF_SC_AdobeSign_Unsigned_Editing.ID))
                                {
                                    unsignedToAuthoring = stateTransition;
                                    continue;
                                }
                            }

                            if (wc.MF_SC_AdobeSign_Editing_SentForSigning != null)
                            {
                                if (stateTransition.ID.Equals(wc.MF_SC_AdobeSign_Editing_SentForSigning.ID))
                                {
                                    authoringToSent = stateTransition;
                                    continue;
                                }
                            }

                            if (wc.MF_SC_AdobeSign_Editing_CancelSigning != null)
                            {
                                if (stateTransition.ID.Equals(wc.MF_SC_AdobeSign_Editing_CancelSigning.ID))
                                {
                                    authoringToVoided = stateTransition;
                                    continue;
                                }
                            }

                            if (stateTransition.ID.Equals(wc.MF_SC_AdobeSign_Unsigned_SentForSigning.ID))
                            {
                                unsignedToSent = stateTransition;
                                continue;
                            }
                            else if (stateTransition.ID.Equals(wc.MF_SC_AdobeSign_SentForSigning_CancelSigning.ID))
                            {
                                sentToVoided = stateTransition;
                                continue;
                            }
                        }
                    }

                    // Both mandatory transitions must exist in the workflow, and every transition
                    // found must lead from and to the configured states.
                    if (unsignedToSent != null && sentToVoided != null)
                    {

                        if (unsignedToAuthoring != null)
                        {
                            // The editing state may be unset. The null-conditional ID is then null
                            // and never equals a state ID, so any configured editing transition is
                            // reported as invalid.
                            if (unsignedToAuthoring.FromState != wc.MF_ST_AdobeSign_Unsigned.ID ||
                            unsignedToAuthoring.ToState != wc.MF_ST_AdobeSign_Editing?.ID)
                            {
                                yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "MF_SC_AdobeSign_Unsigned_Editing", // Name of the configuration property that is concerned.
                                        $"The state transition \"{wc.MF_SC_AdobeSign_Unsigned_Editing.Alias}\" has an invalid \"to\" or \"from\" state.");
                            }
                        }

                        if (authoringToSent != null)
                        {
                            if (authoringToSent.FromState != wc.MF_ST_AdobeSign_Editing?.ID ||
                            authoringToSent.ToState != wc.MF_ST_AdobeSign_SentForSigning.ID)
                            {
                                yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "MF_SC_AdobeSign_Editing_SentForSigning", // Name of the configuration property that is concerned.
                                        $"The state transition \"{wc.MF_SC_AdobeSign_Editing_SentForSigning.Alias}\" has an invalid \"to\" or \"from\" state.");
                            }
                        }

                        if (authoringToVoided != null)
                        {
                            if (authoringToVoided.FromState != wc.MF_ST_AdobeSign_Editing?.ID ||
                            authoringToVoided.ToState != wc.MF_ST_AdobeSign_Canceled.ID)
                            {
                                yield return new ValidationFinding(
                                        ValidationFindingType.Error, // The validation finding type.
                                        "MF_SC_AdobeSign_Editing_CancelSigning", // Name of the configuration property that is concerned.
                                        $"The state transition \"{wc.MF_SC_AdobeSign_Editing_CancelSigning.Alias}\" has an invalid \"to\" or \"from\" state.");
                            }
                        }

                        if (unsignedToSent.FromState != wc.MF_ST_AdobeSign_Unsigned.ID ||
                        unsignedToSent.ToState != wc.MF_ST_AdobeSign_SentForSigning.ID)
                        {
                            yield return new ValidationFinding(
                                    ValidationFindingType.Error, // The validation finding type.
                                    "MF_SC_AdobeSign_Unsigned_SentForSigning", // Name of the configuration property that is concerned.
                                    $"The state transition \"{wc.MF_SC_AdobeSign_Unsigned_SentForSigning.Alias}\" has an invalid \"to\" or \"from\" state.");
                        }
                        if (sentToVoided.FromState != wc.MF_ST_AdobeSign_SentForSigning.ID ||
                        sentToVoided.ToState != wc.MF_ST_AdobeSign_Canceled.ID)
                        {
                            yield return new ValidationFinding(
                                    ValidationFindingType.Error, // The validation finding type.
                                    "MF_SC_AdobeSign_SentForSigning_CancelSigning", // Name of the configuration property that is concerned.
                                    $"The state transition \"{wc.MF_SC_AdobeSign_SentForSigning_CancelSigning.Alias}\" has an invalid \"to\" or \"from\" state.");
                        }

                    }
                    else
                    {
                        yield return new ValidationFinding(
                                ValidationFindingType.Error, // The validation finding type.
                                "MF_SC_AdobeSign_SentForSigning_CancelSigning", // Name of the configuration property that is concerned.
                                "The configuration is invalid because the workflow state transition has not been set.");
                    }

                    // The three editing transitions must be configured all together or not at all.
                    // When only some are set, just the first missing one in the order checked here
                    // is reported.
                    if (unsignedToAuthoring != null || authoringToSent != null || authoringToVoided != null)
                    {

                        if (unsignedToAuthoring == null)
                        {
                            yield return new ValidationFinding(
                                    ValidationFindingType.Error, // The validation finding type.
                                    "MF_SC_AdobeSign_Unsigned_Editing", // Name of the configuration property that is concerned.
                                    "The configuration is invalid because the workflow state transition has not been set.");
                        }
                        else if (authoringToVoided == null)
                        {
                            yield return new ValidationFinding(
                                    ValidationFindingType.Error, // The validation finding type.
                                    "MF_SC_AdobeSign_Editing_CancelSigning", // Name of the configuration property that is concerned.
                                    "The configuration is invalid because the workflow state transition has not been set.");
                        }
                        else if (authoringToSent == null)
                        {
                            yield return new ValidationFinding(
                                    ValidationFindingType.Error, // The validation finding type.
                                    "MF_SC_AdobeSign_Editing_SentForSigning", // Name of the configuration property that is concerned.
                                    "The configuration is invalid because the workflow state transition has not been set.");
                        }

                    }

                    // Clear the state transitions
                    unsignedToAuthoring = null;
                    authoringToSent = null;
                    authoringToVoided = null;
                    unsignedToSent = null;
                    sentToVoided = null;
                }
                else
                {
                    yield return new ValidationFinding(
                            ValidationFindingType.Error, // The validation finding type.
                            "AdobeSign_Workflow_Conf", // Name of the configuration property that is concerned.
                            $"The configuration is invalid because the workflow has not been set.");
                }
            }

            // Initialize the Adobe Acrobat Sign helpers.
            try
            {
                // Because this method is an iterator, this setup runs only when enumeration
                // reaches this point, after all workflow findings. Helper setup failures are
                // swallowed so that validation still finishes.
                this.MFAdobeSign = new MFAdobeSign(this);
                var accessToken = AdobeAuthorization.GetTokens(this.AdobeTokens, this).GetBearerToken();
                this.AdobeApiHelper.ReadSettings(accessToken);
            }
            catch (Exception)
            {

            }

            // Reports, as information, the endpoint that webhook registration would send to
            // Acrobat Sign.
            string webhookEndpoint = MakeWebhookEndpoint(config.WebhookConfiguration.WebhookUrl, this.PermanentVault.GetGUID());
            yield return new ValidationFinding(
                            ValidationFindingType.Info, // The validation finding type.
                            "WebhookUrl", // Name of the configuration property that is concerned.
                            $"WebHook end point sent to Adobe Acrobat Sign is \"{webhookEndpoint}\"");

            // One dictionary is shared by all five checks, so each property must differ from every
            // earlier one in the list.
            Dictionary<int, string> properties = new Dictionary<int, string>();
            string result = "";
            string propertyName = "MF_PD_AdobeSign_Agreement";
            if ((result = checkUniqueProperty(properties, config.MF_PD_AdobeSign_Agreement, propertyName)) != "")
            {
                yield return new ValidationFinding(
                          ValidationFindingType.Error, // The validation finding type.
                          propertyName, // Name of the configuration property that is concerned.
                          result);
            }

            propertyName = "MF_PD_AdobeSign_Status";
            if ((result = checkUniqueProperty(properties, config.MF_PD_AdobeSign_Status, propertyName)) != "")
            {
                yield return new ValidationFinding(
                          ValidationFindingType.Error, // The validation finding type.
                          propertyName, // Name of the configuration property that is concerned.
                          result);
            }

            propertyName = "MF_PD_AdobeSign_LatestChange";
            if ((result = checkUniqueProperty(properties, config.MF_PD_AdobeSign_LatestChange, propertyName)) != "")
            {
                yield return new ValidationFinding(
                          ValidationFindingType.Error, // The validation finding type.
                          propertyName, // Name of the configuration property that is concerned.
                          result);
            }

            propertyName = "MF_PD_AdobeSign_AgreementURL";
            if ((result = checkUniqueProperty(properties, config.MF_PD_AdobeSign_AgreementURL, propertyName)) != "")
            {
                yield return new ValidationFinding(
                          ValidationFindingType.Error, // The validation finding type.
                          propertyName, // Name of the configuration property that is concerned.
                          result);
            }

            propertyName = "MF_PD_AdobeSign_Sender";
            if ((result = checkUniqueProperty(properties, config.MF_PD_AdobeSign_Sender, propertyName)) != "")
            {
                yield return new ValidationFinding(
                          ValidationFindingType.Error, // The validation finding type.
                          propertyName, // Name of the configuration property that is concerned.
                          result);
            }
        }

        /// <summary>
        /// Reloads the cached metadata when the structure changed since start-up. When the
        /// validated configuration's workflow list differs from the old one, it rebuilds the
        /// per-workflow lookups. It sets SuccessfullyStarted from the validation result and then
        /// broadcasts a configuration change so other servers reload too.
        /// </summary>
        [Obsolete]
        protected override void OnConfigurationUpdated(Configuration oldConfiguration, bool updateExternals)
        {
            // Check if the metadata structure was changed during the app start-up.
            if (VaultMetaDataStructureVersionID != this.PermanentVault.GetMetadataStructureVersionID())
            {
                // Reinitialize the MetaDataStructure cache
                this.ReinitializeMetadataStructureCache(this.PermanentVault);
            }


            if (this.IsValid(this.PermanentVault) == true)
            {
                // Reload the configurations only when the previous successful configuration is changed
                if (oldConfiguration.AdobeSign_Workflow_Conf != this.Configuration.AdobeSign_Workflow_Conf)
                {
                    // Every lookup collection is cleared before the rebuild, because
                    // GetAllWorkflowConfigurations only adds entries.
                    allWorkflowIDs.Clear();
                    allSentForSigningStateIDs.Clear();
                    allAuthoringStateIDs.Clear();
                    allSignerGroupPropertyIDs.Clear();
                    nameEmailPropertyOfSigner.Clear();
                    phoneNumberPropertyOfSigner.Clear();
                    allowedSignerGroupsDict.Clear();
                    signerRolesGroupsDict.Clear();
                    signerAuthenticationsGroupsDict.Clear();
                    trackSigningProcessPropertiesDict.Clear();

                    this.GetAllWorkflowConfigurations();
                    Helper.Debug = this.Configuration.AdvancedConf.AdobeSign_Write_Debug_Information;
                }

                SuccessfullyStarted = true;
            }
            else
            {
                SuccessfullyStarted = false;
            }

            // The broadcast is sent whether or not the configuration is valid.
            this.SendBroadcastConfigurationChange();
        }

        /// <summary>
        /// Installs the bundled client package from the working directory when the file is there. A
        /// missing file or a failed install is logged, and start-up continues with the base
        /// initialization.
        /// </summary>
        protected override void InitializeApplication(Vault vault)
        {
            try
            {
                var path = "AdobeAcrobatSignUIX.mfappx";
                if (File.Exists(path))
                {
                    vault.CustomApplicationManagementOperations.InstallCustomApplication(path);
                }
                else
                {
                    this.Logger.Log(LogLevel.Error, $"File: {path} does not exist.");
                }
            }
            catch (Exception e)
            {
                this.Logger.Log(LogLevel.Error, $"Installing the M-Files for Adobe Acrobat Sign UIX failed:\n\n {e.Message}");
            }

            base.InitializeApplication(vault);
        }

        protected override SecureConfigurationManager<Configuration> GetConfigurationManager()
        {
            // Configuration is stored under the namespace AdobeSignVaultApp and the key Config, at
            // vault-level access.
            return new MFiles.VAF.Configuration.SecureConfigurationManager<Configuration>(
                "AdobeSignVaultApp",
                "Config",
                MFiles.VAF.Configuration.SecurityAttribute.UserLevel.Vault,
                null);
        }

        /// <summary>
        /// Reports whether the app can reach Acrobat Sign, with a reason when it cannot. A pending
        /// AuthenticationError is returned once and then cleared. Missing tokens or access points
        /// produce a list of what is empty. Otherwise the tokens are refreshed into AdobeTokens,
        /// and a new AdobeApiHelper reads its settings when the helper is missing or invalid; any
        /// error text from that read means failure.
        /// </summary>
        public bool ConfirmAdobeApiConnection(out string errorMessage)
        {
            // Check if Adobe service authentication did not work
            if (!string.IsNullOrWhiteSpace(AuthenticationError))
            {
                errorMessage = AuthenticationError;
                AuthenticationError = "";
                return false;
            }

            errorMessage = "";

            // Test connection to Adobe service
            if (this.AdobeTokens == null ||
                string.IsNullOrWhiteSpace(this.AdobeTokens?.refresh_token) ||
                this.AdobeAccessPoints == null ||
                string.IsNullOrWhiteSpace(this.AdobeAccessPoints.api_access_point))
            {
                // Each item ends in a line-break tag because the text is shown on the dashboard,
                // and the access points are appended as JSON.
                string errText = "";
                if (string.IsNullOrWhiteSpace(this.AdobeTokens?.refresh_token))
                {
                    errText += "The refresh token is empty.<br />";
                }

                if (string.IsNullOrWhiteSpace(this.AdobeTokens?.authorization_token))
                {
                    errText += "The authorization code is empty.<br />";
                }

                if (string.IsNullOrWhiteSpace(this.AdobeTokens?.access_token))
                {
                    errText += "The access token is empty.<br />";
                }

                errorMessage = "Authentication data is not available:<br />" + errText + "Access points: " + JsonConvert.SerializeObject(this.AdobeAccessPoints);

                return false;
            }

            // The refreshed tokens replace the stored ones, so every later caller sees the updated
            // tokens.
            this.AdobeTokens = AdobeAuthorization.GetTokens(this.AdobeTokens, this);
            if (string.IsNullOrWhiteSpace(this.AdobeTokens?.access_token))
            {
                errorMessage = "Access token is not available";
                return false;
            }

            // Test basic Adobe Sign API request
            if (this.AdobeApiHelper == null || !this.AdobeApiHelper.ValidateSettings())
            {
                this.AdobeApiHelper = new AdobeApiHelper();
                errorMessage = this.AdobeApiHelper.ReadSettings(AdobeAuthorization.GetTokens(this.AdobeTokens, this).GetBearerToken());
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the whole dashboard on each request. Without support for anonymous extension
        /// methods, which the webhook endpoint uses, only a notice panel is shown. In OEM mode a
        /// connected app first fetches usage figures from the partner service and stores them in
        /// named values, ignoring any failure. The authentication panel shows counts only for
        /// channel accounts.
        /// </summary>
        public override string GetDashboardContent(IConfigurationRequestContext context)
        {
            StatusDashboard statusDashboard = new StatusDashboard();
            statusDashboard.RefreshInterval = 5;
            statusDashboard.ShowUserErrors = true;

            statusDashboard.AddContent(new DashboardCustomContent("<br />"));

            DashboardPanel panel = new DashboardPanel();
            panel.SetInnerContent($"Dashboard generated at: {DateTime.Now.ToString("T")}");
            panel.Commands.Add(DashboardHelper.CreateDomainCommand("Refresh", refreshDashboardCommand.ID));
            statusDashboard.AddContent(panel);

            if (!AnonymousExtensionMethodsSupported(this.PermanentVault))
            {
                statusDashboard.Contents.Add(AdobeDashboardHelper.GetAdobeSignNotSupportedPanel(this));
                return DashboardHelper.ToXmlString(statusDashboard.Contents, false);
            }

            // Check Adobe configuration
            string err = "";
            bool isAdobeApiConnected = ConfirmAdobeApiConnection(out err);

            // Get additional information for OEM partner
            if (this.Configuration.EnableAdobeOEM)
            {
                if (isAdobeApiConnected)
                {
                    try
                    {
                        // Get authorization token for requests
                        string authToken = AdobeAuthorization.GetTokens(AdobeTokens, this)?.GetBearerToken();

                        // Get the agreement report and store it in the named value storage
                        List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>
                            {
                                new KeyValuePair<string, string>("SubId", Configuration.AdobeOEMConfiguration.MFilesSubscriptionId),
                                new KeyValuePair<string, string>("Authorization", authToken)
                            };
                        HttpClient httpClient = new HttpClient();
                        Uri uri = new Uri(Configuration.AdobeOEMConfiguration.PartnerModeUsageUrl);
                        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
                        request.Headers.Add("x-functions-key", "<PARTNER_USAGE_FUNCTION_KEY>");
                        request.Content = new FormUrlEncodedContent(parameters);
                        // The request is awaited synchronously through Result. Only an OK response
                        // with content updates the stored figures.
                        HttpResponseMessage response = httpClient.SendAsync(request).Result;
                        if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
                        {
                            AdobeSignAccount.UserInfoItem sentAgreementInfo = JsonConvert.DeserializeObject<AdobeSignAccount.UserInfoItem>(response.Content.ReadAsStringAsync().Result);
                            SetAgreementReportToNVS(this.PermanentVault, sentAgreementInfo);
                        }
                    }
                    catch { }
                }

                statusDashboard.Contents.Add(AdobeDashboardHelper.GetAdobeSignOEMPanel(cmdHeaderButtonCommandEnableAdobeSignOEM, this));
            }

            // Get agreement report count and quantity from NVS
            int agreementsCount = 0;
            int agreementsQuantity = 0;
            // Count and quantity stay 0 unless OEM mode is on and the account is a channel
            // account.
            if (this.Configuration.EnableAdobeOEM && IsChannelAccount())
            {
                GetAgreementReportFromNVS(out agreementsCount, out agreementsQuantity);
            }

            // Authentication panel
            statusDashboard.Contents.Add(
                AdobeDashboardHelper.GetAuthenticationPanel(
                    isAdobeApiConnected,
                    err,
                    cmdHeaderButtonCommandAuthenticate,
                    cmdHeaderButtonCommandLogout,
                    agreementsCount,
                    agreementsQuantity,
                    Configuration.EnableAdobeOEM,
                    AdobeAuthorization.GetAuthorization(this.AdobeTokens, this),
                    this.AdobeAccessPoints?.api_access_point
                ));

            // Webhook panel
            string errWebhook = "";
            statusDashboard.Contents.Add(AdobeDashboardHelper.GetWebhooksPanel(this.CurrentConfiguration(), isAdobeApiConnected, err, cmdHeaderButtonCommandCreateWebhook, cmdHeaderButtonCommandRemoveWebhook, AdobeAuthorization.GetAuthorization(this.AdobeTokens, this), this.AdobeAccessPoints?.api_access_point, out errWebhook));
            // The webhook panel's out value is stored as RegisteredWebhookId, which ReceiveWebhook
            // passes to HandlePost.
            RegisteredWebhookId = errWebhook;

            // License panel
            statusDashboard.Contents.Add(AdobeDashboardHelper.GetLicensePanel((MFAdobeSignLicenseManager)this.License));

            return DashboardHelper.ToXmlString(statusDashboard.Contents, false);
        }

        /// <summary>
        /// Stores the sent count and the quota as admin named values in the M-Files.AdobeSign
        /// namespace; GetAgreementReportFromNVS reads the same keys.
        /// </summary>
        public static void SetAgreementReportToNVS(Vault vault, AdobeSignAccount.UserInfoItem userInfo)
        {
            MFiles.VAF.Configuration.Domain.NamedValueKeySource named = new MFiles.VAF.Configuration.Domain.NamedValueKeySource
            {
                Namespace = "M-Files.AdobeSign",
                Key = "sentAgreementsCount", // Count name on server
                Type = MFNamedValueType.MFAdminConfiguration
            };
            named.SaveValue(vault, userInfo.sentAgreementsCount.ToString());

            named.Key = "agreementsQuantity"; // Quantity name on server
            named.Type = MFNamedValueType.MFAdminConfiguration;
            named.SaveValue(vault, userInfo.agreementsQuantity.ToString());
        }

        /// <summary>
        /// Reads both figures back. A value that does not parse becomes 0, and any exception sets
        /// both to 0 and is logged, so callers never see a failure.
        /// </summary>
        private void GetAgreementReportFromNVS(out int agreementsCount, out int agreementsQuantity)
        {
            try
            {
                agreementsCount = 0;
                MFiles.VAF.Configuration.Domain.NamedValueKeySource named = new MFiles.VAF.Configuration.Domain.NamedValueKeySource
                {
                    Namespace = "M-Files.AdobeSign",
                    Key = "sentAgreementsCount", // Count name on server
                    Type = MFNamedValueType.MFAdminConfiguration
                };
                int.TryParse(named.ReadValue(this.PermanentVault), out agreementsCount);

                agreementsQuantity = 0;
                named.Key = "agreementsQuantity"; // Quantity name on server
                named.Type = MFNamedValueType.MFAdminConfiguration;
                int.TryParse(named.ReadValue(this.PermanentVault), out agreementsQuantity);
            }
            catch (Exception ex)
            {
                agreementsCount = 0;
                agreementsQuantity = 0;
                this.Logger?.Log(LogLevel.Error, $"Getting sent agreement count and quantity failed: \n\n{ex.ToString()}");
            }
        }

        /// <summary>
        /// Non-channel accounts always have quota left. For channel accounts the quota is used up
        /// once the count reaches the quantity, for example 100 of 100.
        /// </summary>
        private bool IsAgreementQuantityLeft()
        {
            if (!IsChannelAccount())
            {
                return true;
            }

            GetAgreementReportFromNVS(out int agreementsCount, out int agreementsQuantity);
            if (agreementsQuantity <= agreementsCount)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks the partner service whether the signed-in Acrobat Sign account is a channel
        /// account, using the account ID from Acrobat Sign. No token or no account ID gives false,
        /// and any success status gives true. Exceptions inside the try are logged and rethrown.
        /// </summary>
        private bool IsChannelAccount()
        {
            string bearerToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);

            if (bearerToken != null)
            {
                AdobeApiHelper adobeApiHelper = new AdobeApiHelper();
                DetailedUserInfoEx userInfo = src.Helper.AdobeApiHelper.GetAdobeSignAccount(null, bearerToken, this.AdobeAccessPoints.api_access_point);

                try
                {
                    if (userInfo != null && !string.IsNullOrWhiteSpace(userInfo.accountId))
                    {
                        HttpClient httpClient = new HttpClient();

                        Uri uri = new Uri(Configuration.AdobeOEMConfiguration.IsChannelAccountUrl + "?accountId=" + userInfo.accountId);
                        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
                        request.Headers.Add("x-functions-key", "<CHANNEL_ACCOUNT_FUNCTION_KEY>");
                        HttpResponseMessage response = httpClient.SendAsync(request).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            return true;
                        }

                        return false;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    this.Logger.Log(LogLevel.Error, $"Could not resolve the Adobe Acrobat Sign account info: {e}");
                    throw;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the dashboard commands to the command collection.
        /// Overwritten from the base class.
        /// </summary>
        /// <returns>The collection of commands.</returns>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            // Adds the six dashboard commands to the base set so that their IDs can be invoked.
            return new List<CustomDomainCommand>(base.GetCommands(context))
            {
                cmdHeaderButtonCommandEnableAdobeSignOEM,
                cmdHeaderButtonCommandAuthenticate,
                cmdHeaderButtonCommandLogout,
                cmdHeaderButtonCommandRemoveWebhook,
                cmdHeaderButtonCommandCreateWebhook,
                refreshDashboardCommand
            };
        }

        /// <summary>
        /// Exchanges the stored authorization code for tokens through the partner token service and
        /// fills in missing access points from Acrobat Sign. It then saves the refresh token and
        /// access points as common extension credentials under the app GUID, with the authorization
        /// token blanked. BroadcastAuthenticationNeeded is set, so a later SetAuthenticationData
        /// call without a code broadcasts the data. HTTP request errors are logged and swallowed;
        /// other errors are rethrown.
        /// </summary>
        public void MakeAccessTokenRequest()
        {
            // Make access token request using refresh token that was stored
            HttpClient httpClient = new HttpClient();

            Uri uri = new Uri(this.Configuration.AdobeOEMConfiguration.PartnerModeTokenRefreshUrl);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.Add("x-functions-key", "<TOKEN_REFRESH_FUNCTION_KEY>");
            string requestBody = "code=" + this.AdobeTokens.authorization_token + "&client_id={Client_Id}&client_secret={Client_Secret}&redirect_uri=" + Configuration.OAuthConfiguration.RedirectUri + "&grant_type=authorization_code";
            List<KeyValuePair<string, string>> postParameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("refresh", false.ToString()),
                new KeyValuePair<string, string>("requestBody", requestBody)
            };
            request.Content = new FormUrlEncodedContent(postParameters);
            this.Logger?.Log(LogLevel.Information, $"Token request");

            try
            {
                // The response body replaces AdobeTokens entirely.
                this.AdobeTokens = JsonConvert.DeserializeObject<AdobeTokens>(httpClient.SendAsync(request).Result.Content.ReadAsStringAsync().Result);

                // Replace braces from {Application Guid}
                string appGuid = MFiles.VAF.Common.ApplicationDefinition.Guid.ToString();
                // The credentials call takes the GUID without its braces.
                appGuid = appGuid.Replace("{", "");
                appGuid = appGuid.Replace("}", "");

                // Check Sign API connection
                if (string.IsNullOrWhiteSpace(this.AdobeAccessPoints?.api_access_point) || string.IsNullOrWhiteSpace(this.AdobeAccessPoints?.web_access_point))
                {
                    string error = "";
                    Dictionary<string, string> sharedUris = this.AdobeApiHelper.GetBaseUris(AdobeAuthorization.GetTokens(this.AdobeTokens, this)?.GetBearerToken(), out error);
                    this.AdobeAccessPoints = this.AdobeAccessPoints ?? new AdobeAccessPoints();

                    // A URI missing from the result is stored as an empty string.
                    this.AdobeAccessPoints.api_access_point = sharedUris.ContainsKey(src.Helper.SettingNames.ApiAccessPoint.ToString()) ? sharedUris[src.Helper.SettingNames.ApiAccessPoint.ToString()] : "";

                    this.AdobeAccessPoints.web_access_point = sharedUris.ContainsKey(src.Helper.SettingNames.WebAccessPoint.ToString()) ? sharedUris[src.Helper.SettingNames.WebAccessPoint.ToString()] : "";

                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        this.Logger?.Log(LogLevel.Error, $"Getting the base URI's failed.: \n\n{error}");
                    }
                }

                // Store the refresh token and the base URIs in the M-Files Server ExtensionAuthenticationSpecialCredentials object
                BroadcastAuthenticationNeeded = true;
                NamedValues authenticationData = new NamedValuesClass();
                authenticationData.set_Value("RefreshToken", this.AdobeTokens?.refresh_token);
                authenticationData.set_Value("AuthorizationToken", "");
                authenticationData.set_Value("AdditionalQueryParamValues", "{\"api_access_point\":\"" + this.AdobeAccessPoints?.api_access_point + "\", \"web_access_point\": \"" + this.AdobeAccessPoints?.web_access_point + "\"}");

                var authenticationResponse = new ExtensionAuthenticationResponseClass();
                authenticationResponse.ConfigurationName = "Adobe.Sign.Authentication";
                authenticationResponse.AuthenticationData = authenticationData;

                // appGuid.ToString() must contain GUID in string format
                this.PermanentVault.ExtensionAuthenticationOperations.StoreExtensionAuthenticationSpecialCredentials(MFExtensionAuthenticationSpecialUserType.MFExtensionAuthenticationSpecialUserCommon, appGuid.ToString(), authenticationResponse);
            }
            catch (HttpRequestException httpre)
            {
                if (httpre != null && httpre.Message != null)
                {
                    this.Logger?.Log(LogLevel.Error, $"Making token request failed: \n\n{httpre.Message}");
                }
                else
                {
                    this.Logger?.Log(LogLevel.Error, $"Making token request failed without request error description.");
                }
            }
            catch (Exception e)
            {
                this.Logger?.Log(LogLevel.Error, $"Making token request failed: \n\n{e.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Blanks the stored credentials and access points, then broadcasts the base authentication
        /// data to the other servers. Returns true on success; a failure is logged and rethrown.
        /// </summary>
        private bool RemoveAuthenticationDataFromCache()
        {
            try
            {
                // Replace braces from {Application Guid}
                string appGuid = MFiles.VAF.Common.ApplicationDefinition.Guid.ToString();
                appGuid = appGuid.Replace("{", "");
                appGuid = appGuid.Replace("}", "");

                // storing the refresh token in the M-Files Server ExtensionAuthenticationSpecialCredentials object
                NamedValues authenticationData = new NamedValuesClass();
                authenticationData.set_Value("RefreshToken", "");
                authenticationData.set_Value("AuthorizationToken", "");
                authenticationData.set_Value("AdditionalQueryParamValues", "{\"api_access_point\":\"\", \"web_access_point\": \"\"}");

                var authenticationResponse = new ExtensionAuthenticationResponseClass();
                authenticationResponse.ConfigurationName = "Adobe.Sign.Authentication";
                authenticationResponse.AuthenticationData = authenticationData;

                // appGuid.ToString() must contain GUID in string format
                this.PermanentVault.ExtensionAuthenticationOperations.StoreExtensionAuthenticationSpecialCredentials(MFExtensionAuthenticationSpecialUserType.MFExtensionAuthenticationSpecialUserCommon, appGuid.ToString(), authenticationResponse);

                AuthenticationBroadcastDirective directive = new AuthenticationBroadcastDirective
                {
                    GeneratedFromMachineName = Environment.MachineName,
                    AuthenticationData = base.AuthenticationData
                };

                this.SendBroadcastAuthenticationDataChanged(directive);

                return true;
            }
            catch (Exception ex)
            {
                this.Logger?.Log(LogLevel.Error, $"Removing authentication data failed: \n\n{ex.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Called by the framework and by BroadcastAuthenticationDataChange with authentication
        /// data as JSON. Tokens are rebuilt from the named outputs, with zero lifetime and the
        /// current UTC time as expiry. When an authorization code is present and is not the literal
        /// text null, tokens are requested. Otherwise a pending broadcast is sent once and the flag
        /// is cleared.
        /// </summary>
        public override void SetAuthenticationData(string authenticationData)
        {
            base.SetAuthenticationData(authenticationData);
            AuthenticationData a = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthenticationData>(authenticationData);
            AdobeTokens tokens = new AdobeTokens
            {
                refresh_token = a?.output?.Where(x => x.name == "RefreshToken").FirstOrDefault().value.value.text,
                authorization_token = a?.output?.Where(x => x.name == "AuthorizationToken").FirstOrDefault().value.value.text,
                expires_in = 0,
                expiration_time = DateTime.UtcNow
            };


            this.AdobeTokens = tokens;
            string message = "Adobe tokens received from another server: \n\nrefresh_token: " + (string.IsNullOrWhiteSpace(this.AdobeTokens.refresh_token) ? "false" : "true") +
            "\nauthorization_token: " + (string.IsNullOrWhiteSpace(this.AdobeTokens.authorization_token) ? "false" : "true");

            this.Logger?.Log(LogLevel.Information, $"{message}");

            // Access points come as JSON from the AdditionalQueryParamValues output. They are
            // applied to the new helper only when both are set.
            this.AdobeAccessPoints = JsonConvert.DeserializeObject<AdobeAccessPoints>(a?.output?.Where(x => x.name == "AdditionalQueryParamValues")?.FirstOrDefault().value.value.text);
            this.AdobeApiHelper = new src.Helper.AdobeApiHelper();
            if (!string.IsNullOrWhiteSpace(this.AdobeAccessPoints?.api_access_point) && !string.IsNullOrWhiteSpace(this.AdobeAccessPoints?.web_access_point))
            {
                this.AdobeApiHelper.SetAccessPoints(this.AdobeAccessPoints);
            }

            // Otherwise, check on tokens and make api calls as needed
            if (!string.IsNullOrWhiteSpace(this.AdobeTokens?.authorization_token) && !this.AdobeTokens.authorization_token.Equals("null"))
            {
                this.MakeAccessTokenRequest();

                message = "Set authentication data: \n\naccess_token was requested and " + (string.IsNullOrWhiteSpace(this.AdobeTokens.access_token) ? "not found" : "found");
                this.Logger?.Log(LogLevel.Information, $"{message}");
            }
            else
            {
                if (BroadcastAuthenticationNeeded)
                {
                    this.Logger?.Log(LogLevel.Information, $"Starting to broadcast new auhentication info to all servers.");
                    AuthenticationBroadcastDirective directive = new AuthenticationBroadcastDirective
                    {
                        GeneratedFromMachineName = Environment.MachineName,
                        AuthenticationData = base.AuthenticationData
                    };

                    this.SendBroadcastAuthenticationDataChanged(directive);
                    BroadcastAuthenticationNeeded = false;
                }
            }
        }

        /// <summary>
        /// Builds the public webhook URL. It adds the https scheme when missing, drops one trailing
        /// slash, adds /webhook unless the URL already ends with it, then appends /adobe_agreement
        /// with the vault GUID, without braces, as the vaultGuid query value. For example, a host
        /// followed by a slash becomes the https host, then /webhook/adobe_agreement?vaultGuid= and
        /// the bare GUID.
        /// </summary>
        public string MakeWebhookEndpoint(string webHookUrl, string vaultGuid)
        {
            vaultGuid = vaultGuid.Replace("{", string.Empty);
            vaultGuid = vaultGuid.Replace("}", string.Empty);

            string tmp = webHookUrl ?? "";
            if (!tmp.StartsWith("https://"))
            {
                tmp = "https://" + tmp;
            }
            if (tmp.EndsWith("/"))
            {
                // Removes redundant slash
                tmp = tmp.Remove(tmp.Length - 1, 1);
            }
            if (!tmp.EndsWith("/webhook"))
            {
                tmp += @"/webhook";
            }
            tmp += @"/adobe_agreement?vaultGuid=" + vaultGuid;

            return tmp;
        }

        public void UpdateAuthenticationTokens(AdobeTokens adobeTokens)
        {
            this.AdobeTokens = adobeTokens;
        }

        /// <summary>
        /// Loads the license and maps its status to IsLicenseValid. Valid and trial count as valid;
        /// every other status, grace period included, counts as invalid. Unlike
        /// CheckAdobeSignLicenseStatusChanges, this method can set the flag back to true.
        /// </summary>
        public override void SetApplicationLicense(string license)
        {
            if (this.License != null)
            {
                this.License.Load(license, this.PermanentVault, false);
            }
            switch (License.LicenseStatus)
            {
                case MFApplicationLicenseStatus.MFApplicationLicenseStatusValid:
                    {
                        this.Logger?.Log(LogLevel.Information, $"The application has a valid license.");
                        IsLicenseValid = true;
                        break;
                    }

                case MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial:
                    {
                        this.Logger?.Log(LogLevel.Warning, $"The application is running in trial mode.");
                        IsLicenseValid = true;
                        break;
                    }

                default:
                    {
                        this.Logger?.Log(LogLevel.Error, $"Application is in an unexpected state: {License.LicenseStatus}.");
                        IsLicenseValid = false;
                        break;

                    }
            }
        }

        #region VaultApplication Started
        /// <summary>
        /// Runs once the vault is available: it initializes logging, records the metadata structure
        /// version, checks the license and validates the configuration. A valid configuration fills
        /// the per-workflow lookups. An invalid one lowers SuccessfullyStarted, so the event
        /// handlers do nothing. The method then binds each dashboard command's ID and handler.
        /// </summary>
        protected override void StartApplication()
        {
            try
            {
                // Initialize the logger of MF
                MFiles.VAF.Configuration.Logging.LogManager.Initialize(this.PermanentVault);

                // Write a debug message to the log.
                this.Logger?.Log(LogLevel.Information, $"Start application 'M-Files for Adobe Acrobat Sign'.");

                // Store the metadata structure version.
                this.VaultMetaDataStructureVersionID = this.PermanentVault.GetMetadataStructureVersionID();

                // Check the license status.
                this.CheckAdobeSignLicenseStatusChanges();

                // Check if the configuration is referring to a valid workflow.
                if (this.IsValid(this.PermanentVault) == false)
                {
                    string message = "The Adobe Acrobat Sign configuration couldn't be validated. Go to the configurations editor section for Adobe Acrobat Sign in M-Files Admin and see the Local and Server validation tabs for details.";
                    // Write a debug message to the log.
                    this.Logger?.Log(LogLevel.Error, $"{message}");

                    // Set the flag to indicate to customization that the overall start-up process wasn't successful.
                    this.SuccessfullyStarted = false;

                    Helper.Debug = this.Configuration.AdvancedConf.AdobeSign_Write_Debug_Information;
                }
                else
                {
                    Helper.Debug = this.Configuration.AdvancedConf.AdobeSign_Write_Debug_Information;
                    this.GetAllWorkflowConfigurations();
                }

                // Set the command for testing connection to the Adobe Sign OEM account
                cmdHeaderButtonCommandEnableAdobeSignOEM.ID = "cmdButtonCommand__EnableAdobeSignOEM";
                cmdHeaderButtonCommandEnableAdobeSignOEM.Blocking = true;
                cmdHeaderButtonCommandEnableAdobeSignOEM.Execute = (c, o) =>
                {
                    try
                    {
                        // All five OEM fields must be non-empty before the account request is
                        // sent.
                        if (!string.IsNullOrEmpty(Configuration.AdobeOEMConfiguration.Email) &&
                            !string.IsNullOrEmpty(Configuration.AdobeOEMConfiguration.FirstName) &&
                            !string.IsNullOrEmpty(Configuration.AdobeOEMConfiguration.LastName) &&
                            !string.IsNullOrEmpty(Configuration.AdobeOEMConfiguration.CountryCode) &&
                            !string.IsNullOrEmpty(Configuration.AdobeOEMConfiguration.MFilesSubscriptionId))
                        {
                            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>
                                {
                                    new KeyValuePair<string, string>("email", Configuration.AdobeOEMConfiguration.Email),
                                    new KeyValuePair<string, string>("firstName", Configuration.AdobeOEMConfiguration.FirstName),
                                    new KeyValuePair<string, string>("lastName", Configuration.AdobeOEMConfiguration.LastName),
                                    new KeyValuePair<string, string>("countryCode", Configuration.AdobeOEMConfiguration.CountryCode),
                                    new KeyValuePair<string, string>("subscriptionId", Configuration.AdobeOEMConfiguration.MFilesSubscriptionId)
                                };
                            HttpClient httpClient = new HttpClient();
                            Uri uri = new Uri(Configuration.AdobeOEMConfiguration.PartnerModeEnablerUrl);
                            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
                            request.Headers.Add("x-functions-key", "<ACCOUNT_ENABLER_FUNCTION_KEY>");
                            request.Content = new FormUrlEncodedContent(parameters);
                            HttpResponseMessage response = httpClient.SendAsync(request).Result;

                            string result = "";
                            if (response.Content != null)
                            {
                                result = response.Content.ReadAsStringAsync().Result;
                            }

                            // Only an OK response with a body stores the figures. Otherwise the
                            // body is shown, or the reason phrase when the body is empty.
                            if (response.StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(result))
                            {
                                AdobeSignAccount.UserInfoItem sentAgreementInfo = JsonConvert.DeserializeObject<AdobeSignAccount.UserInfoItem>(result);
                                SetAgreementReportToNVS(this.PermanentVault, sentAgreementInfo);
                            }
                            else
                            {
                                o.ShowMessage(string.IsNullOrEmpty(result) ? response.ReasonPhrase : result);
                                return;
                            }
                        }
                        else
                        {
                            o.ShowMessage("Faulty parameters to create Acrobat Sign Account. Check M-Files Acrobat Sign Connect Configurations.");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger?.Log(LogLevel.Error, $"The Service Account creation failed: \n\n{e}");
                    }
                };

                // Set the command for logging out from Adobe Sign service.
                cmdHeaderButtonCommandLogout.ID = "cmdButtonCommand__Logout";
                cmdHeaderButtonCommandLogout.Execute = (c, o) =>
                {
                    // Remove webhook
                    var authToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);
                    string errWebhook;
                    // The webhook is found by the configured URL, and removing it needs its
                    // current ETag. A failed removal is logged, and logout continues.
                    var webhookIdRemove = src.Helper.AdobeApiHelper.GetWebhook(Configuration.WebhookConfiguration.WebhookUrl, authToken, this.AdobeAccessPoints?.api_access_point, out errWebhook)?.Id;
                    if (!string.IsNullOrWhiteSpace(webhookIdRemove))
                    {
                        if (src.Helper.AdobeApiHelper.RemoveWebhook(webhookIdRemove, this.MFAdobeSign.WebhookETag(webhookIdRemove, authToken), authToken, this.AdobeAccessPoints?.api_access_point, out errWebhook))
                        {
                            this.RegisteredWebhookId = "";
                        }
                        else
                        {
                            Logger?.Log(LogLevel.Warning, $"Removing the webhook registration failed.\n\n{errWebhook}");
                        }
                    }
                    else
                    {
                        Logger?.Log(LogLevel.Warning, $"Removing the webhook registration failed.\n\n{errWebhook}");
                    }

                    // Tokens are dropped locally only after the stored credentials have been
                    // cleared and broadcast.
                    if (this.RemoveAuthenticationDataFromCache())
                    {
                        this.AdobeTokens = null;
                        o.ShowMessage("The common user was logged out of the Adobe Acrobat Sign services.");
                        o.RefreshDashboard();
                    }
                };

                // Set the command for the authentication.
                cmdHeaderButtonCommandAuthenticate.ID = "cmdButtonCommand__Authenticate";
                cmdHeaderButtonCommandAuthenticate.Execute = (c, o) =>
                {
                    try
                    {
                        // Create an authentication directive to M-Files Admin.
                        var authenticationDirective = new AuthenticateUser();

                        // Start adding the authentication directive options.
                        o.Directives.Add(authenticationDirective);

                        // Create an authenticationRequest for the M-Files Admin dialog.
                        var authenticationRequest = new MFiles.VAF.Configuration.Domain.AuthenticationRequest();
                        // This creates an own connection for each repository.
                        authenticationRequest.AccountIdentifier = "common";
                        // The repository ID is the application GUID in string format.
                        authenticationRequest.RepositoryId = MFiles.VAF.Common.ApplicationDefinition.Guid.ToString();
                        // Configure the authentication options.
                        authenticationRequest.Name = "Adobe.Sign.Authentication";
                        authenticationRequest.AssemblyName = "MFiles.AuthenticationProviders.OAuth";
                        // The last one needs to be default for this repository.
                        authenticationRequest.IsDefault = true;
                        authenticationRequest.IsScopeIndependent = false;

                        // Create the OAuth configuration.
                        var authConfig = new Dictionary<string, string>();
                        // Configure the authorize endpoint.
                        authConfig.Add("Scope", String.Join(" ", new string[] { "user_login:account", "user_read:account", "agreement_read:account", "agreement_write:account", "webhook_write:account", "webhook_read:account", "webhook_retention:account" }));
                        authConfig.Add("RedirectUri", "https://www.vendor.example");
                        authConfig.Add("AuthorizationEndpoint", "https://tenant.signing-service.example/public/oauth/v2");
                        authConfig.Add("UsePkceWithAuthorizationCode", "true");
                        authConfig.Add("AdditionalResponseParameters", string.Join(",", new string[] { "api_access_point", "web_access_point" }));
                        authConfig.Add("ComposeTokenEndpointFromQueryParam", "api_access_point:{0}oauth/token");
                        authConfig.Add("AuthorizationOnly", "true");

                        HttpClient httpClient = new HttpClient();

                        Uri uri = new Uri(Configuration.AdobeOEMConfiguration.PartnerModeAuthenticationUrl);
                        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri);
                        request.Headers.Add("x-functions-key", "<AUTHENTICATION_FUNCTION_KEY>");
                        
                        string resp = httpClient.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                        // The client ID comes from the partner service with the first and last
                        // characters of the response cut off, so a quoted string such as "abc"
                        // becomes abc.
                        authConfig.Add("ClientID", resp.Substring(1, resp.Length - 2));

                        authenticationRequest.Configuration = authConfig;

                        // Show the M-Files Admin authentication dialog.
                        authenticationDirective.AuthenticationOptions.Add(authenticationRequest);
                    }
                    catch (Exception e)
                    {
                        Logger?.Log(LogLevel.Error, $"The authentication directive failed: \n\n{e}");
                    }
                };

                // Set the command for the webhook registration.
                cmdHeaderButtonCommandCreateWebhook.ID = "cmdButtonCommand__CreateWebhook";
                cmdHeaderButtonCommandCreateWebhook.Execute = (c, o) =>
                {
                    string webhookConfiguration = "";
                    try
                    {
                        // Registration needs both the webhook host name and a current token; if
                        // either is missing, the command stops with a message.
                        if (string.IsNullOrWhiteSpace(Configuration.WebhookConfiguration.WebhookUrl))
                        {
                            o.ShowMessage("Please set the 'M-Files Webhook endpoint hostname in configuration.");
                            return;
                        }

                        string webhookEndpoint = MakeWebhookEndpoint(Configuration.WebhookConfiguration.WebhookUrl, this.PermanentVault.GetGUID());
                        string authToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);
                        if (authToken == null)
                        {
                            o.ShowMessage($"Cannot get the authorization token for Adobe Acrobat Sign API.");
                            return;
                        }

                        webhookConfiguration = "[";
                        webhookConfiguration += $"WebhookName = '{Configuration.WebhookConfiguration.WebhookName}', ";
                        webhookConfiguration += $"WebhookUrl = '{Configuration.WebhookConfiguration.WebhookUrl}', ";
                        webhookConfiguration += $"WebhookEndpoint = '{webhookEndpoint}', ";
                        // The token is masked in the logged configuration summary.
                        webhookConfiguration += $"Authorization = ***, ";
                        webhookConfiguration += $"api_access_point = '{this.AdobeAccessPoints?.api_access_point}'";
                        webhookConfiguration += "]";
                        Logger?.Log(LogLevel.Information, $"Registering the webhook in Adobe Acrobat Sign. {webhookConfiguration}");
                        string err;
                        WebhookInfo result = src.Helper.AdobeApiHelper.RegisterWebhook(Configuration.WebhookConfiguration.WebhookName, webhookEndpoint, authToken, this.AdobeAccessPoints?.api_access_point, out err);

                        // Only an ACTIVE webhook counts as registered. Its ID is cached for
                        // incoming POST requests.
                        if (result != null && result.Status == WebhookInfo.StatusEnum.ACTIVE)
                        {
                            RegisteredWebhookId = result.Id;
                            o.ShowMessage("Webhook has been registered successfully.");
                            o.RefreshDashboard();
                            Logger?.Log(LogLevel.Information, $"Webhook has been registered successfully.");
                        }
                        else
                        {
                            o.ShowMessage($"Webhook registration failed: \n{err}\n\n{webhookConfiguration}");
                            Logger?.Log(LogLevel.Error, $"Webhook registration failed: \n{err}\n{webhookConfiguration}");
                        }
                    }
                    catch (Exception e)
                    {
                        string exception = e.Message + Environment.NewLine + e.StackTrace;
                        if (e.InnerException != null)
                        {
                            exception += "\n---\n" + e.InnerException.Message;
                        }

                        o.ShowMessage($"Webhook registration failed: \n{exception}\n\n{webhookConfiguration}");
                        Logger?.Log(LogLevel.Error, $"Webhook registration failed: \n{exception}\n{webhookConfiguration}");
                    }
                };

                // Set the command for the webhook removal.
                cmdHeaderButtonCommandRemoveWebhook.ID = "cmdButtonCommand__RemoveWebhook";
                cmdHeaderButtonCommandRemoveWebhook.Execute = (c, o) =>
                {
                    // remove webhook from api service
                    var authToken = AdobeAuthorization.GetAuthorization(this.AdobeTokens, this);

                    // Check Sign API connection
                    string err;
                    // As in logout, the webhook is found by the configured URL and removed with
                    // its ETag. A missing webhook and a failed removal show the same message.
                    var webhookIdRemove = src.Helper.AdobeApiHelper.GetWebhook(Configuration.WebhookConfiguration.WebhookUrl, authToken, this.AdobeAccessPoints?.api_access_point, out err)?.Id;

                    if (!string.IsNullOrWhiteSpace(webhookIdRemove))
                    {
                        if (src.Helper.AdobeApiHelper.RemoveWebhook(webhookIdRemove, this.MFAdobeSign.WebhookETag(webhookIdRemove, authToken), authToken, this.AdobeAccessPoints?.api_access_point, out err))
                        {
                            this.RegisteredWebhookId = "";
                            o.ShowMessage("Webhook has been removed successfully.");
                            o.RefreshDashboard();
                        }
                        else
                        {
                            o.ShowMessage($"Removing webhook failed. Webhook has not been registered. {err}");
                        }
                    }
                    else
                    {
                        o.ShowMessage($"Removing webhook failed. Webhook has not been registered. {err}");
                    }
                };

                // Set the dashboard refreshing
                refreshDashboardCommand.ID = "cmdRefreshDashboard";
                // Reloads the configuration before refreshing, so the dashboard shows current
                // domain data.
                refreshDashboardCommand.Execute = (c, o) =>
                {
                    // Reload the configurations to get the latest dynamic domain
                    this.Configuration = this.LoadConfiguration(this.PermanentVault, true);
                    o.RefreshDashboard();
                };
            }
            catch (Exception e)
            {
                string message = "The vault application couldn't be started in the vault with the following GUID: " + this.PermanentVault.GetGUID() +
                    ". See preceding errors for details. For more information, " + $"contact your M-Files administrator.\n\n{e}";
                this.Logger?.Log(LogLevel.Error, $"{message}");

                // Start-up errors are logged. The exception is rethrown only when the vault's
                // server version compares equal to the version built here. Otherwise the app keeps
                // running without the command setup that had not yet happened.
                MFilesVersion version = new MFilesVersion();
                version.Major = 25;
                version.Minor = 8;
                version.Build = 15001;
                if (this.PermanentVault.GetServerVersionOfVault().CompareTo(version) == 0)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Cancels every waiting task in the queue, or only those of one task type when it is
        /// given. A task that cannot be cancelled is logged and skipped.
        /// </summary>
        protected virtual void CancelFutureExecutions(string queueId, string taskType = null)
        {
            List<TaskInfo<TaskDirective>> tasksToRemove = new List<TaskInfo<TaskDirective>>();

            TaskQuery query = new TaskQuery();
            query.Queue(queueId);

            if (!string.IsNullOrWhiteSpace(taskType))
            {
                query.TaskType(taskType);
            }

            query.TaskState(MFTaskState.MFTaskStateWaiting);
            var existingTasks = query.FindTasks<TaskDirective>(this.TaskManager);
            foreach (var task in existingTasks)
            {
                try
                {
                    this.TaskManager.CancelWaitingTask(this.PermanentVault, task.TaskId);
                }
                catch
                {
                    this.Logger?.Log(LogLevel.Information, $"Could not cancel task with id {task.TaskId}");
                }
            }
        }

        /// <summary>
        /// Replaces any waiting license-check task with one new task that runs at once, so restarts
        /// do not pile up recurring chains.
        /// </summary>
        protected override void InitializeTaskManager()
        {
            base.InitializeTaskManager();
            if (this.TaskManager == null)
            {
                return;
            }

            CancelFutureExecutions(AdobeSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask);
            this.TaskManager.AddTask(this.PermanentVault,
                AdobeSignBackgroundOperationTaskQueueId,
                TaskTypeRecurringLicenseCheckTask);
        }

        internal static MFilesAPI.VaultServerAttachment CurrentServer { get; private set; }
        private CancellationTokenSource TokenSource { get; set; }
        /// <summary>
        /// Checks the license status and schedules the next check after 24 hours.
        /// </summary>
        [TaskProcessor(AdobeSignBackgroundOperationTaskQueueId, TaskTypeRecurringLicenseCheckTask)]
        private void ProcessLicenseCheckTask(ITaskProcessingJob<TaskDirective> job)
        {
            this.Logger?.Log(LogLevel.Information, $"Recurring license check processing.");
            // The next check is queued for 24 hours later, in UTC, only when this job completes,
            // so the task reschedules itself.
            job.Completed += (s, op) =>
            {
                TaskManager.AddTask(this.PermanentVault,
                   AdobeSignBackgroundOperationTaskQueueId,
                   TaskTypeRecurringLicenseCheckTask,
                   job.Directive,
                   DateTime.Now.AddHours(24).ToUniversalTime());
            };
            CheckAdobeSignLicenseStatusChanges();
        }
        public void SendBroadcastConfigurationChange()
        {
            // Tells all servers, through the concurrent queue, to reload the configuration.
            this.TaskManager.SendBroadcast(this.PermanentVault, AdobeSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateConfiguration);
        }

        [BroadcastProcessor(AdobeSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateConfiguration)]
        public void BroadcastConfigurationChange(IBroadcastProcessingJob<MFiles.VAF.AppTasks.BroadcastDirective> job)
        {
            this.Logger?.Log(LogLevel.Information, $"Received configuration update task message from another server. Reloading the configuration.");

            // Loads the configuration from the vault and compares it with the current one. When
            // they differ, it loads it again and adopts it, and rebuilds the lookups only when the
            // new configuration validates.
            if (this.Configuration != this.LoadConfiguration(this.PermanentVault, true))
            {
                this.Configuration = this.LoadConfiguration(this.PermanentVault, true);
                // Reload the configurations only when the previous successful configuration is changed
                if (this.IsValid(this.PermanentVault) == true)
                {
                    allWorkflowIDs.Clear();
                    allSentForSigningStateIDs.Clear();
                    allAuthoringStateIDs.Clear();
                    allSignerGroupPropertyIDs.Clear();
                    nameEmailPropertyOfSigner.Clear();
                    phoneNumberPropertyOfSigner.Clear();
                    allowedSignerGroupsDict.Clear();
                    signerRolesGroupsDict.Clear();
                    signerAuthenticationsGroupsDict.Clear();
                    trackSigningProcessPropertiesDict.Clear();

                    this.GetAllWorkflowConfigurations();
                    Helper.Debug = this.Configuration.AdvancedConf.AdobeSign_Write_Debug_Information;
                    SuccessfullyStarted = true;
                }
                else
                {
                    SuccessfullyStarted = false;
                }
            }
        }

        public void SendBroadcastAuthenticationDataChanged(AuthenticationBroadcastDirective authenticationDirective)
        {
            this.Logger?.Log(LogLevel.Information, $"Send authentication data update task message to other servers.");
            this.TaskManager.SendBroadcast(this.PermanentVault, AdobeSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateAuthenticationData, authenticationDirective);
        }

        [BroadcastProcessor(AdobeSignConcurrentBackgroundOperationTaskQueueId, BroadcastTaskUpdateAuthenticationData)]
        public void BroadcastAuthenticationDataChange(IBroadcastProcessingJob<AuthenticationBroadcastDirective> job)
        {
            // Do not process messages that were sent from this script engine.
            if (job.Messages.Count == 1)
            {
                // A single message that came from this server is ignored. When there are several
                // messages, only the first is used.
                if (job.Messages[0].Directive?.GeneratedFromGuid == TaskManager.ServerId)
                {
                    return;
                }
            }

            string message = "Received authentication data update task message from server " + job.Messages[0].Directive?.GeneratedFromGuid + " to server " + this.TaskManager.ServerId + ". Updating the authentication data.";

            this.Logger?.Log(LogLevel.Information, $"{message}");

            var authenticationData = job.Messages[0].Directive?.AuthenticationData;

            // Empty data means a logout on another server. The credentials here are then cleared,
            // which sends another broadcast as well.
            if (!string.IsNullOrWhiteSpace(authenticationData))
            {
                this.SetAuthenticationData(authenticationData);
            }
            else
            {
                this.RemoveAuthenticationDataFromCache();
                message = "The received authentication data update task from server " + job.Messages[0].Directive.GeneratedFromGuid + " to server " + this.TaskManager.ServerId + " did not contain the authentication data." +
                    "Application has logged out from Adobe Acrobat Sign.";
                this.Logger?.Log(LogLevel.Information, $"{message}");
            }
        }

        /// <summary>
        /// Checks the license status changes.
        /// </summary>
        public void CheckAdobeSignLicenseStatusChanges()
        {
            // Basic license status check.
            this.License.Evaluate(this.PermanentVault, true);
            // Grace period, trial and valid are accepted, and any other status lowers
            // IsLicenseValid. This check never sets the flag back to true.
            if (License.LicenseStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod &&
                License.LicenseStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial &&
                License.LicenseStatus != MFApplicationLicenseStatus.MFApplicationLicenseStatusValid)
            {
                this.Logger?.Log(LogLevel.Error, $"Application is in an unexpected state: {License.LicenseStatus}");
                IsLicenseValid = false;
            }
        }
        #endregion
    }
}
