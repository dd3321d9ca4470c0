/*
 * Runs the vault application's start-up, configuration validation, dashboard, licence and alias
 * calls through the host and checks their output and log text. Start-up is driven by running due
 * tasks, after which a single recurring licence check waits in the background queue; configuration
 * edits go through Configure, whose returned text holds the validator's findings.
 */
using System;
using System.IO;
using AdobeSignVaultApp.Tests.Support;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration.Domain;
using MFilesAPI;
using MFilesServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AdobeSignVaultApp.Tests.Jobs
{
    /// <summary>Start-up, configuration, dashboard, licence and GetPropertyAliases, as the host runs them.</summary>
    public class StartupJobTests : HostTest
    {
        [Fact]
        public void StartsAndRunsTheRecurringLicenceCheck()
        {
            // Start-up work is queued as tasks, so nothing is logged until the due tasks run.
            Program.Host.RunDueTasks();
            string log = Log();
            foreach (string line in new[] { "Start application 'M-Files for Adobe Acrobat Sign'.", "unexpected state: MFApplicationLicenseStatusNotInstalled",
                "The configuration is valid.", "found recipients properties for the main workflow: 1010, 1011.", "AdobeAcrobatSignUIX.mfappx does not exist.",
                "Recurring license check processing." })
                Assert.Contains(line, log);
            // After start-up exactly one task waits in the background queue: the next licence
            // check.
            TaskInfo<TaskDirective> next = Assert.Single(new TaskQuery().Queue(VaultApplication.AdobeSignBackgroundOperationTaskQueueId)
                .TaskState(MFTaskState.MFTaskStateWaiting).FindTasks<TaskDirective>(App.TaskManager));
            // It is due about a day later; the lower bound leaves six minutes' slack, so a task
            // scheduled a few seconds before this assert still falls inside.
            Assert.InRange(next.ActivationTimestamp, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
            Assert.True(App.SuccessfullyStarted);
        }

        [Fact]
        public void SavesConfigurationsAndPrintsTheirFindings()
        {
            // Three faults in one save, a duplicated signer group, a canceled state pointing at
            // the signed state and an empty password alias, are all reported together.
            string errors = Configure(c =>
            {
                JToken workflow = c["AdobeSign_Workflow_Conf"][0];
                ((JArray)workflow["signerGroupsList"]).Add(workflow["signerGroupsList"][1].DeepClone());
                workflow["MF_ST_AdobeSign_Canceled"] = "WFS.AdobeSign.Signed";
                c["AdvancedPropConf"]["MF_PD_AdobeSign_AccessCode"] = "";
            });
            Assert.Contains("Error: Please remove duplicate references to the Recipients with the alias \"PD.AdobeSign.Approvers\"", errors);
            Assert.Contains("Error: The state transition \"WFT.AdobeSign.SentToCanceled\" has an invalid \"to\" or \"from\" state.", errors);
            Assert.Contains("Error: You must define the \"Password\" property", errors);
            // An empty workflow list is an error, while a missing webhook URL still yields only an
            // information line.
            Assert.Contains("Error: No workflow configuration could be found.", Configure(c => c["AdobeSign_Workflow_Conf"] = new JArray()));
            Assert.StartsWith("Info: WebHook end point", Configure(c => c["WebhookConfiguration"]["WebhookUrl"] = null));

            // A webhook URL without a scheme is completed with https and the webhook path, and the
            // vault GUID appears without its braces.
            string valid = Configure(c =>
            {
                c["WebhookConfiguration"]["WebhookUrl"] = "other.example";
                ((JArray)c["AdobeSign_Workflow_Conf"][0]["signerGroupsList"]).RemoveAt(1);
            });
            Assert.Equal($"Info: WebHook end point sent to Adobe Acrobat Sign is \"https://other.example/webhook/adobe_agreement?vaultGuid={Vault.GetGUID().Trim('{', '}')}\"", valid);
            // Removing the second signer group leaves 1010 as the only signer group property under
            // key 101, where start-up logged 1010 and 1011.
            Assert.Equal(new[] { 1010 }, App.allSignerGroupPropertyIDs[101]);
        }

        [Fact]
        public void ShowsTheDashboardAndRefreshesIt()
        {
            // Before sign-in and licensing the dashboard reports missing authentication and
            // licence; the account-creation button appears only in partner mode.
            string dashboard = Run("dashboard");
            foreach (string text in new[] { "Dashboard generated at:", "Refresh", "not authenticated", "Authentication data is not available",
                "Please log in to authenticate the common user.", "The application has no license information." })
                Assert.Contains(text, dashboard);
            Assert.DoesNotContain("Create Adobe Acrobat Sign Account", dashboard);

            Configure(c => c["EnableAdobeOEM"] = true);
            Assert.Contains("Create Adobe Acrobat Sign Account", Run("dashboard"));

            // Another server stores a configuration without partner mode: Refresh reloads it.
            new NamedValueKeySource { Namespace = "AdobeSignVaultApp", Key = "Config", Type = MFNamedValueType.MFConfigurationValue }
                .SaveValue(Vault, ExampleConfiguration().ToString());
            // Writing the named value directly leaves the loaded configuration unchanged, so the
            // button stays until the refresh command reloads it.
            Assert.Contains("Create Adobe Acrobat Sign Account", Run("dashboard"));
            Assert.Equal("Dashboard refreshed.", Run("command cmdRefreshDashboard"));
            Assert.DoesNotContain("Create Adobe Acrobat Sign Account", Run("dashboard"));
        }

        [Fact]
        public void RefusesALicenceAndKeepsSigningBehindIt()
        {
            // A temporary file with non-licence text is rejected as invalid, yet its content still
            // shows on the dashboard.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "Licensed to: Example Ltd\nSerial: 1234");
            Assert.Equal("License status: MFApplicationLicenseStatusInvalid.", Run($"license \"{file}\""));
            File.Delete(file);
            Assert.Contains("[ERROR] VaultApplication: Application is in an unexpected state: MFApplicationLicenseStatusInvalid.", Log());
            Assert.Contains("Serial: 1234", Run("dashboard"));

            // No licence check has passed here, so the transition is refused and the object stays
            // Unsigned.
            Assert.Equal("transition failed: Please check the license status of the Adobe Acrobat Sign vault application.",
                Run("transition 1 WFT.AdobeSign.UnsignedToSent bob"));
            Assert.Contains("State: Unsigned", Run("show 1"));
        }

        [Fact]
        public void GivesTheUixThePropertyAliases()
        {
            // The call returns JSON that maps the UI's keys to property aliases.
            JObject aliases = JObject.Parse(Run("call GetPropertyAliases"));
            Assert.Equal("PD.AdobeSign.Agreement", (string)aliases["agreementId"]);
            Assert.Equal("PD.AdobeSign.Status", (string)aliases["agreementStatus"]);
        }
    }
}
