/*
 * Exercises the vault's Adobe Sign webhook end to end: agreements are sent from vault objects,
 * participants act on the service, and the object is polled until the resulting events have
 * updated it. AgreementTest supplies Send, which signs in, passes the licence check and returns
 * the agreement id from the transition output; Field, which reads a "name: value" line from shown
 * text; and Relay, which calls the service's relay endpoint as Adobe would and checks that the
 * client id is echoed back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AdobeSignVaultApp.Tests.Support;
using MFilesServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AdobeSignVaultApp.Tests.Jobs
{
    /// <summary>Sends agreements and calls the vault's webhook through the service's relay, as Adobe does.</summary>
    public abstract class AgreementTest : HostTest
    {
        protected static readonly string Example = Path.Combine(AppContext.BaseDirectory, "example");
        protected static readonly string Notice = Path.Combine(Example, "files", "Notice.pdf");
        // How the example document as sent is shown; the signed one from Adobe has a page more.
        protected static readonly string AsSent = $"Service Agreement.pdf ({new FileInfo(Path.Combine(Example, "files", "Service Agreement.pdf")).Length} bytes)";

        /// <summary>Signs in, makes the transition as bob and returns the object's agreement id.</summary>
        protected string Send(string objectId = "1", bool webhook = true, string transition = "WFT.AdobeSign.UnsignedToSent")
        {
            // Passing false for the webhook leaves the object to change only through explicit
            // calls such as GetAgreementChangesFromAdobe.
            SignIn(registerWebhook: webhook);
            BehindLicenceCheck();
            return Field(Run($"transition {objectId} {transition} bob"), "Adobe Sign Agreement");
        }

        /// <summary>
        /// Takes the rest of the first line that starts with the name and a colon, trimmed; "Adobe
        /// Sign Status: SIGNED" read with "Adobe Sign Status" gives "SIGNED", and a missing name
        /// gives an empty string.
        /// </summary>
        protected static string Field(string shown, string name) => Regex.Match(shown, name + ": (.*)").Groups[1].Value.Trim();

        protected HttpResponseMessage Relay(HttpMethod method, string json = null)
        {
            // The relay is addressed by the vault's own webhook endpoint as Base64 of its UTF-8
            // bytes, URL-escaped because Base64 can contain +, / and =.
            string endpoint = App.MakeWebhookEndpoint(App.CurrentConfiguration().WebhookConfiguration.WebhookUrl, Vault.GetGUID());
            var request = new HttpRequestMessage(method, ServiceUrl + "/api/webhook?id=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(endpoint))));
            // The vault must return this client id in the same header, which the assertions below
            // check through the relay.
            request.Headers.Add("X-AdobeSign-ClientId", "client-7");
            // Without JSON the request has no body, as in the GET verification call.
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using HttpClient http = new HttpClient();
            HttpResponseMessage response = http.Send(request);
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("client-7", response.Headers.GetValues("X-AdobeSign-ClientId").Single());
            return response;
        }
    }

    public class WebhookJobTests : AgreementTest
    {
        [Fact]
        public void VerificationEchoesTheClientId()
        {
            SignIn(); // the registration is verified the same way
            // A bare GET is the verification call; Relay's own assertions are the test.
            Relay(HttpMethod.Get);
        }

        [Fact]
        public void SigningIsTrackedAndCompletesTheObject()
        {
            string id = Send();
            WaitFor("1", "Summary.pdf"); // AGREEMENT_CREATED handled; Adobe records the signing in a later second
            Control($"agreements/{id}/participants/carol@example.com/sign");
            // The signer's update lists them as signed, drops the waiting line and adds a UTC
            // timestamp.
            string shown = WaitFor("1", "Signed by Signers: Carol Customer");
            Assert.DoesNotContain("Waiting for Signers", shown);
            Assert.Matches("Signing Timestamps: Carol Customer: .+ UTC", shown);

            // The approver needs the access code shown on the object; once both groups finish, the
            // object moves to Signed.
            Control($"agreements/{id}/participants/dave@example.com/sign?password={Field(shown, "Adobe Sign Password")}");
            shown = WaitFor("1", "State: Signed");
            Assert.Contains("Adobe Sign Status: SIGNED", shown);
            // The signed file replaces the one sent and the summary follows it as the second file.
            Assert.Contains("file 2: Summary.pdf", shown);
            Assert.Contains("file 1: Service Agreement.pdf", shown);
            Assert.DoesNotContain(AsSent, shown);
        }

        [Fact]
        public void DeclineIsRecordedAndTheObjectReturnsToUnsigned()
        {
            string id = Send();
            WaitFor("1", "Summary.pdf");
            Control($"agreements/{id}/participants/carol@example.com/decline?comment=Wrong%20amount");
            string shown = WaitFor("1", "Declined by Signers: Carol Customer");
            Assert.Contains("Adobe Sign Status: CANCELLED", shown);
            Assert.Matches("Signing Timestamps: Carol Customer: .+ UTC", shown);
            // The decline comment is stored as the response.
            Assert.Contains("Response: Wrong amount", shown);
            // The code's cancel check (MFAdobeSign.Canceled) counts the sender's cancel and expiry, not a decline.
            Assert.Contains("State: Unsigned", shown);
        }

        [Fact]
        public void SenderCancelInAdobeCancelsTheObject()
        {
            string id = Send();
            // A cancel made by the sender on the service side, not a vault transition, moves the
            // object to Canceled.
            Control($"agreements/{id}/cancel?comment=Changed%20plans");
            Assert.Contains("Adobe Sign Status: CANCELLED", WaitFor("1", "State: Canceled"));
        }

        [Fact]
        public void SignerAddedInAdobeIsNamedInTheTimestamps()
        {
            // Starting in Editing lets a participant be added on the service before sending.
            string id = Send(transition: "WFT.AdobeSign.UnsignedToEditing");
            Control($"agreements/{id}/participants?email=frank@example.com&order=1");
            Control($"agreements/{id}/send");
            WaitFor("1", "State: Sent for signing");
            Control($"agreements/{id}/participants/frank@example.com/sign");
            // A signer who is not among the object's recipients is named by email in the
            // timestamps.
            Assert.Matches("Signing Timestamps: frank@example.com: .+ UTC", WaitFor("1", "frank@example.com"));
        }

        [Fact]
        public void EventOfAnUnknownAgreementIsAnsweredAndChangesNothing()
        {
            Send();
            string before = WaitFor("1", "Summary.pdf");
            // The registered webhook id is taken from the dashboard so the event carries it; only
            // the agreement id is unknown.
            string webhookId = Regex.Match(Run("dashboard"), "with the ID \"(\\w+)\"").Groups[1].Value;
            Relay(HttpMethod.Post, new JObject
            {
                ["webhookId"] = webhookId, ["event"] = "AGREEMENT_WORKFLOW_COMPLETED",
                ["agreement"] = new JObject { ["id"] = "UNKNOWN", ["status"] = "SIGNED", ["createdDate"] = "2026-01-01T00:00:00Z" }
            }.ToString());
            // The relay call succeeds yet the object's shown state is identical.
            Assert.Equal(before, Run("show 1"));
        }

        [Fact]
        public void RequestWithoutTheRelaysTokenIsRefused()
        {
            using HttpClient http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });
            // Calls the host's HTTPS endpoint directly, without the relay, and the request is
            // refused with "Access denied".
            var request = new HttpRequestMessage(HttpMethod.Post, Program.Host.HttpsUrl + "/webhook/adobe_agreement?vaultGuid=" + Vault.GetGUID()) { Content = new StringContent("{}") };
            HttpResponseMessage response = http.Send(request);
            Assert.False(response.IsSuccessStatusCode);
            Assert.Contains("Access denied", new StreamReader(response.Content.ReadAsStream()).ReadToEnd());
        }

        [Fact]
        public void PartnerUsageIsReportedAndNotifiedAtHalfTheQuantity()
        {
            // The example configuration names a fixed local service address, replaced here with
            // this run's service URL.
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(Example, "configuration.json")).Replace("http://127.0.0.1:5080", ServiceUrl));
            config["EnableAdobeOEM"] = true;
            ((JObject)config["AdobeOEMConfiguration"]).Merge(JObject.FromObject(new
            {
                Email = "partner@example.com", FirstName = "Pat", LastName = "Partner", CountryCode = "FI", MFilesSubscriptionId = "SUB-0001"
            }));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, config.ToString());
            Run("config " + file);
            Run("command cmdButtonCommand__EnableAdobeSignOEM");
            SignIn("partner@example.com");
            BehindLicenceCheck();
            // Four more documents make five objects, ids 1 to 5, each sent once below.
            for (int i = 2; i <= 5; i++) Run($"add Doc{i} \"{Notice}\" 38=101 39=201 PD.AdobeSign.Signers=1");
            for (int i = 1; i <= 5; i++) Run($"transition {i} WFT.AdobeSign.UnsignedToSent bob");

            // The fifth AGREEMENT_CREATED reported makes 5 of the subscription's 10 agreements.
            for (int i = 0; i < 75 && Vault.CustomNotifications.Count == 0; i++) Thread.Sleep(200);
            // Five reported agreements of a quantity of ten is 50%, and only that one notification
            // is sent.
            Assert.Contains("50% used", Assert.Single(Vault.CustomNotifications).Subject);
            Assert.Matches(@"5\s+agreements out of 10", Run("dashboard"));
        }

        [Fact]
        public void ManualFetchBringsTheObjectUpToDate()
        {
            string id = Send(webhook: false);
            Thread.Sleep(1000); // Adobe records the signing in a later second than the sending
            Control($"agreements/{id}/participants/carol@example.com/sign");
            // The manual fetch brings in the signing although no webhook is registered.
            Assert.Equal("The agreement was successfully updated.", Run("call GetAgreementChangesFromAdobe " + id));
            string shown = Run("show 1");
            // The approver has not acted, so the status is OUT_FOR_APPROVAL, yet the summary and
            // the signed file are already on the object.
            Assert.Contains("Adobe Sign Status: OUT_FOR_APPROVAL", shown);
            Assert.Contains("Signed by Signers: Carol Customer", shown);
            Assert.Contains("Summary.pdf", shown);
            Assert.DoesNotContain(AsSent, shown);
            // An unknown id returns the generic failure text rather than throwing.
            Assert.StartsWith("Sorry, the operation couldn't be completed.", Run("call GetAgreementChangesFromAdobe UNKNOWN"));
        }
    }
}
