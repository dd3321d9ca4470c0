/*
 * Drives the example vault's Adobe Sign workflow end to end: documents are added and moved between
 * workflow states through the host's text commands, then checked in their vault properties and in
 * the agreement the service records. SigningTest supplies the helpers: Files builds file lists,
 * Add creates an Unsigned document and returns its id, Transition runs a workflow transition, Prop
 * reads a property by alias and Adobe queries the service's REST API. Each test signs in and
 * passes the licence check before any transition, except where the refusal itself is tested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using AdobeSignVaultApp.Tests.Support;
using MFilesServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AdobeSignVaultApp.Tests.Jobs
{
    /// <summary>Documents moved through the example's Adobe Sign workflow with the host's commands.</summary>
    public abstract class SigningTest : HostTest
    {
        /// <summary>
        /// Exact message a transition returns while the licence check fails; tests compare it with
        /// Assert.Equal, so any change in wording breaks them.
        /// </summary>
        protected const string NoLicence = "transition failed: Please check the license status of the Adobe Acrobat Sign vault application.";

        /// <summary>
        /// Turns a comma list of base names into full PDF paths under the test output's
        /// example/files folder, still comma separated; "Service Agreement,Price Appendix" gives
        /// two paths ending in "Service Agreement.pdf" and "Price Appendix.pdf".
        /// </summary>
        protected static string Files(string names) =>
            string.Join(",", names.Split(',').Select(n => Path.Combine(AppContext.BaseDirectory, "example", "files", n + ".pdf")));

        /// <summary>Adds a document in the Unsigned state (Signers: Carol, Approvers: Dave by default); returns its id.</summary>
        protected static string Add(string files, string properties = "PD.AdobeSign.Signers=1 PD.AdobeSign.Approvers=2")
        {
            // The file list is quoted because the names contain spaces; the property arguments are
            // passed on as given.
            string shown = Run($"add Doc \"{files}\" 38=101 39=201 {properties}");
            // The add output starts with "0-", then the id and a space, so "0-7 version 1 ..."
            // yields "7".
            return shown.Substring(2, shown.IndexOf(' ') - 2);
        }

        /// <summary>
        /// Runs as the default user unless another is given; the host's output, including a failure
        /// message, is returned as text.
        /// </summary>
        protected static string Transition(string id, string transition, string user = "bob") =>
            Run($"transition {id} WFT.AdobeSign.{transition} {user}");

        /// <summary>
        /// Resolves the alias to a property id, reads that property and returns its display text,
        /// or null when no property value comes back.
        /// </summary>
        protected string Prop(string id, string alias) =>
            Vault.ObjectPropertyOperations.GetProperties(new MFilesAPI.ObjVer { Type = 0, ID = int.Parse(id) })
                .GetProperty(Vault.PropertyDefOperations.GetPropertyDefIDByAlias(alias))?.TypedValue.DisplayValue;

        /// <summary>GET from the service's Adobe Sign API as the common user.</summary>
        protected JObject Adobe(string path)
        {
            using HttpClient http = new HttpClient();
            // The header is built from the app's stored Adobe tokens, so the call sees the same
            // account the vault application uses.
            http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", AdobeAuthorization.GetAuthorization(App.AdobeTokens, App));
            // Blocks on the GET and parses the whole body; a non-success status throws instead of
            // returning JSON.
            return JObject.Parse(http.GetStringAsync(ServiceUrl + "/api/rest/v6/" + path).Result);
        }
    }

    public class SigningJobTests : SigningTest
    {
        [Fact]
        public void SendsForSigning()
        {
            SignIn();
            BehindLicenceCheck();
            // Two files, one of them restricted, plus a CC recipient, so the sent agreement
            // exercises per-group document visibility.
            string d = Add(Files("Service Agreement,Price Appendix"),
                "PD.AdobeSign.Signers=1 PD.AdobeSign.Approvers=2 \"PD.AdobeSign.RestrictedFiles=Price Appendix.pdf\" PD.AdobeSign.CC=erin@example.com");

            Assert.Contains("State: Sent for signing", Transition(d, "UnsignedToSent"));
            string id = Prop(d, "PD.AdobeSign.Agreement");
            // After sending, the status is OUT_FOR_SIGNATURE and only the first routing group's
            // signer is listed as waiting.
            Assert.Equal(new[] { "OUT_FOR_SIGNATURE", "bob@example.com", "Carol Customer" },
                new[] { Prop(d, "PD.AdobeSign.Status"), Prop(d, "PD.AdobeSign.Sender"), Prop(d, "PD.AdobeSign.WaitingSigners") });
            Assert.NotNull(Prop(d, "PD.AdobeSign.LatestChange"));
            Assert.Contains(id, Prop(d, "PD.AdobeSign.AgreementURL"));
            string password = Prop(d, "PD.AdobeSign.AccessCode");
            // The generated access code must be at least eight letters and digits with at least
            // one digit, one upper-case and one lower-case letter; "aB3dEf9h" passes, "abcdefgh"
            // does not.
            Assert.Matches("^(?=.*[0-9])(?=.*[A-Z])(?=.*[a-z])[0-9A-Za-z]{8,}$", password);

            // Both PDFs, the groups in routing order with role, visible documents and authentication; the CC sees the visible one only.
            JObject a = Adobe("agreements/" + id);
            Assert.Equal("OUT_FOR_SIGNATURE", (string)a["status"]);
            Assert.Equal(2, Adobe($"agreements/{id}/documents")["documents"].Count());
            // Each participant set is flattened to "order role email visible-count
            // authentication", with NONE when no security option is set; the restricted file
            // leaves the approver group one visible document, and only that group needs a
            // password.
            Assert.Equal(new[] { "1 SIGNER carol@example.com 2 NONE", "2 APPROVER dave@example.com 1 PASSWORD" }, a["participantSetsInfo"].Select(s =>
                $"{s["order"]} {s["role"]} {s["memberInfos"][0]["email"]} {s["visiblePages"].Count()} {s["memberInfos"][0]["securityOption"]?["authenticationMethod"] ?? "NONE"}"));
            Assert.Equal("erin@example.com 1", $"{a["ccs"][0]["email"]} {a["ccs"][0]["visiblePages"].Count()}");

            // The approver gets in with the stored password.
            Control($"agreements/{id}/participants/carol@example.com/sign");
            // The signer signs first because the approver group is second in routing order; the
            // approver's step passes only with the access code stored on the object.
            Control($"agreements/{id}/participants/dave@example.com/sign?password={password}");
        }

        [Fact]
        public void SendsForEditingThenForSigning()
        {
            // Without a webhook, the object changes only through the transitions run here.
            SignIn(registerWebhook: false);
            BehindLicenceCheck();

            // Moving to Editing creates a draft agreement whose URL opens the sender's edit view.
            Assert.Contains("State: Editing", Transition("1", "UnsignedToEditing"));
            Assert.Equal("DRAFT", Prop("1", "PD.AdobeSign.Status"));
            Assert.Contains("view=SENDERVIEWEDIT", Prop("1", "PD.AdobeSign.AgreementURL"));

            // Leaving Editing is refused while the agreement is still a draft on the service.
            Assert.Equal("transition failed: You cannot change the workflow state because the agreement is being edited in Adobe Acrobat Sign. " +
                "For more information, contact your M-Files administrator.", Transition("1", "EditingToSent"));

            // Sending the draft on the service side lets the same transition succeed afterwards.
            Control($"agreements/{Prop("1", "PD.AdobeSign.Agreement")}/send");
            Assert.Contains("State: Sent for signing", Transition("1", "EditingToSent"));
            Assert.Equal("OUT_FOR_SIGNATURE", Prop("1", "PD.AdobeSign.Status"));
        }

        [Fact]
        public void CancelsSigningAndEditing()
        {
            SignIn(registerWebhook: false);
            BehindLicenceCheck();
            // The cancel message property is set only on this document; object 1 falls back to the
            // default text.
            string sent = Add(Files("Service Agreement"), "PD.AdobeSign.Signers=1 \"PD.AdobeSign.CancelMessage=Wrong price\"");
            // One agreement is out for signing and one is in editing, both canceled below.
            Transition(sent, "UnsignedToSent");
            Transition("1", "UnsignedToEditing");

            // The cancel message from the property, else the default; the sent documents come back with the summary.
            foreach ((string d, string transition, string message) in new[] { (sent, "SentToCanceled", "Wrong price"),
                ("1", "EditingToCanceled", "The Adobe Acrobat Sign signing process has been canceled.") })
            {
                Assert.Contains("State: Canceled", Transition(d, transition));
                string id = Prop(d, "PD.AdobeSign.Agreement");
                // Each cancel reaches the service: the agreement is CANCELLED and its latest event
                // carries the expected message.
                Assert.Equal("CANCELLED", (string)Adobe("agreements/" + id)["status"]);
                Assert.Equal(message, (string)Adobe($"agreements/{id}/events")["events"].Last()["comment"]);
            }
            Assert.Contains(": Summary.pdf", Run("show " + sent));
        }

        [Fact]
        public void RefusesSendingWithoutQuota()
        {
            // Partner mode with a subscription id; the service counts reported usage against that
            // id.
            Configure(c =>
            {
                c["EnableAdobeOEM"] = true;
                c["AdobeOEMConfiguration"]["Email"] = "partner@example.com";
                c["AdobeOEMConfiguration"]["FirstName"] = "Pat";
                c["AdobeOEMConfiguration"]["LastName"] = "Partner";
                c["AdobeOEMConfiguration"]["CountryCode"] = "FI";
                c["AdobeOEMConfiguration"]["MFilesSubscriptionId"] = "SUB-0001";
            });
            Run("command cmdButtonCommand__EnableAdobeSignOEM");
            // Signs in as the partner account, without registering a webhook.
            SignIn("partner@example.com", false);
            BehindLicenceCheck();

            // Usage reported for the channel account's subscription (10 agreements): the 10th goes, then none.
            void Used(int count)
            {
                using HttpClient http = new HttpClient();
                for (int i = 0; i < count; i++)
                {
                    http.PostAsync(ServiceUrl + "/api/SetUsageInfo", new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["SubId"] = "SUB-0001", ["Authorization"] = AdobeAuthorization.GetAuthorization(App.AdobeTokens, App)
                    })).Result.EnsureSuccessStatusCode();
                }
                Run("dashboard");
            }
            // With nine of ten agreements reported the send still passes; one more report makes
            // ten of ten and the next send is refused.
            Used(9);
            Assert.Contains("State: Sent for signing", Transition("1", "UnsignedToSent"));
            Used(1);
            string d = Add(Files("Service Agreement"));
            Assert.Equal("transition failed: There is no quota for sending agreements to Adobe Acrobat Sign.", Transition(d, "UnsignedToSent"));
            // The refused document is left in the Unsigned state.
            Assert.Contains("State: Unsigned", Run("show " + d));
        }

        [Fact]
        public void RefusesEveryTransitionWithoutTheLicence()
        {
            SignIn(registerWebhook: false);
            // Demands the exact licence message and an unchanged show output, so a refused
            // transition may alter nothing on the object.
            void Refused(string d, string transition)
            {
                string before = Run("show " + d);
                Assert.Equal(NoLicence, Transition(d, transition));
                Assert.Equal(before, Run("show " + d));
            }

            // Before the licence check passes, neither transition out of Unsigned is allowed.
            Refused("1", "UnsignedToSent");
            Refused("1", "UnsignedToEditing");

            // Documents out for signing and editing while the licence was valid.
            string sent = Add(Files("Service Agreement"));
            BehindLicenceCheck();
            Transition(sent, "UnsignedToSent");
            Transition("1", "UnsignedToEditing");
            // Clearing the flag after the documents have moved shows the check also guards the
            // transitions out of Sent and Editing.
            App.IsLicenseValid = false;
            Refused(sent, "SentToCanceled");
            Refused("1", "EditingToSent");
            Refused("1", "EditingToCanceled");
        }
    }
}
