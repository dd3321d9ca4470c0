/*
 * Each theory case makes one named edit to a fresh copy of the example configuration and saves it
 * through the host's SaveConfiguration. It then expects the listed "path: message" pair among the
 * findings that are returned. A new host is started for each test instance by the HostTest
 * constructor, so one case's saved configuration cannot affect the next. Every case also requires
 * that the application reports it did not start successfully after the invalid save.
 */
using System.Linq;
using AdobeSignVaultApp.Tests.Support;
using MFilesServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AdobeSignVaultApp.Tests.Rules
{
    /// <summary>CustomValidation's error findings, each from one edit of the example configuration saved through the host.</summary>
    public class ConfigurationValidationRulesTests : HostTest
    {
        /// <summary>
        /// Both cancel-transition cases share this message suffix; only the path before it differs.
        /// </summary>
        const string NotSet = "The configuration is invalid because the workflow state transition has not been set.";

        [Theory]
        [InlineData("no workflow", "AdobeSign_Workflow_Conf: No workflow configuration could be found.")]
        [InlineData("workflow unset", "AdobeSign_Workflow_Conf: The configuration is invalid because the workflow has not been set.")]
        [InlineData("workflow twice", "Alias: Please remove duplicate references to the workflow with the alias \"WF.AdobeSign\" from the configuration.")]
        [InlineData("recipients twice", "signerGroupAlias: Please remove duplicate references to the Recipients with the alias \"PD.AdobeSign.Signers\" from the configuration.")]
        [InlineData("tracking reused", "signerGroupAlias: One or more of the following values already exists for another Recipients: PD.AdobeSign.WaitingSigners, PD.AdobeSign.SignedSigners, PD.AdobeSign.DeclinedSigners.")]
        [InlineData("tracking partial", "signerGroupAlias: The \"Declined by Signers\" property can't be empty if either the \"Waiting for Signers\" or \"Signed by Signers\" property configuration has been defined.")]
        [InlineData("password", "signerGroupAlias: You must define the \"Password\" property to use the \"Password\" recipient authentication method.")]
        [InlineData("phone", "signerGroupAlias: You must define the \"Country Code\" and \"Phone Number\" properties to use the \"Phone\" recipient authentication method.")]
        [InlineData("wrong state", "MF_SC_AdobeSign_Unsigned_Editing: The state transition \"WFT.AdobeSign.UnsignedToEditing\" has an invalid \"to\" or \"from\" state.")]
        [InlineData("no cancel", "MF_SC_AdobeSign_SentForSigning_CancelSigning: " + NotSet)]
        [InlineData("editing incomplete", "MF_SC_AdobeSign_Editing_CancelSigning: " + NotSet)]
        [InlineData("same property", "MF_PD_AdobeSign_Status: Property ID is same with MF_PD_AdobeSign_Agreement.")]
        public void ReportsTheError(string edit, string finding)
        {
            // The example file is parsed again on each call, so the edits below change only this
            // test's copy.
            JObject c = ExampleConfiguration();
            // The cases edit this first workflow entry in place, so the changes land in c.
            JObject workflow = (JObject)c["AdobeSign_Workflow_Conf"][0];
            // The recipient-group cases index groups[0] and groups[1], so the example needs at
            // least two groups.
            JArray groups = (JArray)workflow["signerGroupsList"];
            // Case names must match the InlineData strings exactly; an unknown name falls through
            // and the configuration is saved unedited.
            switch (edit)
            {
                case "no workflow": c["AdobeSign_Workflow_Conf"] = new JArray(); break;
                case "workflow unset": workflow["MF_WF_AdobeSign"] = ""; break;
                // The workflow list gets a second copy of the same entry, so its alias
                // "WF.AdobeSign" appears twice.
                case "workflow twice": ((JArray)c["AdobeSign_Workflow_Conf"]).Add(workflow.DeepClone()); break;
                // The first recipient group is appended again, so its alias "PD.AdobeSign.Signers"
                // appears twice.
                case "recipients twice": groups.Add(groups[0].DeepClone()); break;
                case "tracking reused":
                    // The first group's three tracking aliases are copied onto the second group,
                    // so two groups claim the same Waiting, Signed and Declined properties.
                    foreach (string p in new[] { "pendingSignersAlias", "signedSignersAlias", "declinedSignersAlias" })
                        groups[1][p] = groups[0][p];
                    break;
                // Only the Declined alias is removed, so Waiting and Signed stay defined without
                // it.
                case "tracking partial": ((JObject)groups[0]).Remove("declinedSignersAlias"); break;
                case "password": c["AdvancedPropConf"]["MF_PD_AdobeSign_AccessCode"] = ""; break;
                // The second group's authentication is set to 3, which the expected finding ties
                // to the Phone method.
                case "phone": groups[1]["propertyList"]["signerAuthentication"] = 3; break;
                // The Editing state is pointed at the Signed state, so the Unsigned-to-Editing
                // transition no longer matches its from/to states.
                case "wrong state": workflow["MF_ST_AdobeSign_Editing"] = "WFS.AdobeSign.Signed"; break;
                case "no cancel": workflow.Remove("MF_SC_AdobeSign_SentForSigning_CancelSigning"); break;
                case "editing incomplete": workflow.Remove("MF_SC_AdobeSign_Editing_CancelSigning"); break;
                // The status property is given the agreement property's alias, so the two resolve
                // to the same property ID.
                case "same property": c["MF_PD_AdobeSign_Status"] = "PD.AdobeSign.Agreement"; break;
            }
            // Each finding is formatted as "Path: Message". Contains passes as long as this pair
            // is among the findings, even if others are also reported.
            Assert.Contains(finding, Program.Host.SaveConfiguration(c.ToString()).Select(f => $"{f.Path}: {f.Message}"));
            Assert.False(App.SuccessfullyStarted);
        }
    }
}
