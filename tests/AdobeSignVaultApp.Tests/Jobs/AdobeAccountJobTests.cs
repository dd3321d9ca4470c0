/*
 * Runs the Adobe account commands of the vault application end to end through Run with the host's
 * command words, as an administrator would: sign-in, token refresh, logout, webhook registration
 * and removal, and the channel account. Each test checks the text a command returns, the
 * dashboard, the credentials the vault holds for the application's GUID, or the token and
 * access-point objects on App. Sign-in needs the Authenticate command to run first, because the
 * signin command uses the request that command leaves behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using AdobeSignVaultApp.Tests.Support;
using MFiles.VAF.Configuration.Domain;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AdobeSignVaultApp.Tests.Jobs
{
    public class AdobeAccountJobTests : HostTest
    {
        /// <summary>
        /// Every whitespace run becomes one space, because the host's dashboard command turns
        /// closing tags into line breaks and other tags into spaces; for example
        /// "authenticated&lt;/p&gt;" plus a newline ends as "authenticated ", so Contains can match
        /// a phrase whatever the layout.
        /// </summary>
        static string Dashboard() => Regex.Replace(Run("dashboard"), "\\s+", " ");

        string StoredCredentials() =>
            Vault.ExtensionAuthenticationOperations.GetStoredCredentials(MFiles.VAF.Common.ApplicationDefinition.Guid.ToString().Trim('{', '}'));

        /// <summary>Saves the example configuration, changed by edit, with the host's config command.</summary>
        void Configure(Action<JObject> edit)
        {
            // The example configuration names the Adobe Sign service at a fixed address, which is
            // replaced with ServiceUrl so that the saved configuration points at the service this
            // test talks to, as Program.Start does.
            JObject c = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example", "configuration.json")).Replace("http://127.0.0.1:5080", ServiceUrl));
            edit(c);
            // The config command takes a file path, so the edited JSON goes through a temporary
            // file, and the finally deletes it whether or not Run returns normally.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, c.ToString());
            try { Run("config " + file); }
            finally { File.Delete(file); }
        }

        [Fact]
        public void AuthenticateSignsInTheCommonUserAndRefreshesAnExpiredToken()
        {
            // Program.RunCommand prints the AuthenticateUser directive's configuration as
            // key=value pairs, so the client ID from the example configuration appears; it also
            // keeps the request that the next line's signin needs.
            Assert.Contains("ClientID=CBJCHBCAABAAstandinclientid", Run("command cmdButtonCommand__Authenticate"));
            Assert.Contains("Signed in", Run("signin alice@example.com"));
            Assert.False(string.IsNullOrEmpty(App.AdobeTokens?.refresh_token));
            Assert.Contains(App.AdobeTokens.refresh_token, StoredCredentials());
            Assert.Contains("The common user 'alice@example.com' is authenticated", Dashboard());

            // Whether a user of the common user's Adobe account has an account of their own.
            string api = App.AdobeAccessPoints.api_access_point;
            Assert.True(src.Helper.AdobeApiHelper.AdobeSignUserAccountExists("bob@example.com", App.AdobeTokens.GetBearerToken(), api));
            Assert.False(src.Helper.AdobeApiHelper.AdobeSignUserAccountExists("eve@example.com", App.AdobeTokens.GetBearerToken(), api));

            string token = App.AdobeTokens.access_token;
            // An expiry one minute in the past makes the token stale, so rendering the dashboard
            // has to get a new access token; the inequality afterwards shows that it did.
            App.AdobeTokens.expiration_time = DateTime.UtcNow.AddMinutes(-1);
            Assert.Contains("The common user 'alice@example.com' is authenticated", Dashboard());
            Assert.NotEqual(token, App.AdobeTokens.access_token);
        }

        [Fact]
        public void SignInWithoutAccessPointsGetsTheBaseUris()
        {
            using HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The authorization code is taken straight from the service's OAuth endpoint with
            // redirects not followed, so it is read from the Location header as in Program.SignIn,
            // here without a scope.
            Uri redirect = http.GetAsync(ServiceUrl + "/public/oauth/v2?response_type=code&client_id=CBJCHBCAABAAstandinclientid" +
                "&redirect_uri=https://www.vendor.example&login_email=alice@example.com").Result.Headers.Location;
            NamedValues data = new NamedValuesClass();
            data.set_Value("RefreshToken", "");
            data.set_Value("AuthorizationToken", System.Web.HttpUtility.ParseQueryString(redirect.Query)["code"]);
            // An empty AdditionalQueryParamValues gives the application no access points, so it
            // has to get the base URIs from the service; the assertion below expects an API access
            // point under ServiceUrl/api/rest/v6.
            data.set_Value("AdditionalQueryParamValues", "");
            // The host's OnExtensionAuthenticationStored passes credentials on to the application
            // only when they are stored under its GUID.
            Vault.ExtensionAuthenticationOperations.StoreExtensionAuthenticationSpecialCredentials(MFExtensionAuthenticationSpecialUserType.MFExtensionAuthenticationSpecialUserCommon,
                MFiles.VAF.Common.ApplicationDefinition.Guid.ToString().Trim('{', '}'),
                new ExtensionAuthenticationResponseClass { ConfigurationName = "Adobe.Sign.Authentication", AuthenticationData = data });
            Assert.StartsWith(ServiceUrl + "/api/rest/v6", App.AdobeAccessPoints.api_access_point);
            Assert.Contains("The common user 'alice@example.com' is authenticated", Dashboard());
        }

        [Fact]
        public void LogOutRemovesTheWebhookAndTheCredentials()
        {
            SignIn();
            string refreshToken = App.AdobeTokens.refresh_token;
            Assert.Contains("logged out", Run("command cmdButtonCommand__Logout"));
            Assert.Contains("The common user is not authenticated", Dashboard());
            Assert.DoesNotContain(refreshToken, StoredCredentials());

            // Signing in again with registerWebhook false shows that the logout also removed the
            // webhook.
            SignIn(registerWebhook: false);
            Assert.Contains("The webhook is not registered", Dashboard());
        }

        [Fact]
        public void RegisterWebhookIsVerifiedThroughTheRelayAndNeedsTheUrl()
        {
            SignIn();
            using HttpClient http = new HttpClient();
            http.DefaultRequestHeaders.Add("Authorization", App.AdobeTokens.GetBearerToken());
            // Single fails the test unless the service lists exactly one webhook for the common
            // user, and that webhook's ID has to appear on the dashboard.
            string id = (string)JObject.Parse(http.GetStringAsync(ServiceUrl + "/api/rest/v6/webhooks").Result)["userWebhookList"].Single()["id"];
            Assert.Contains($"The webhook \"M-Files\" with the ID \"{id}\" is now registered", Dashboard());

            Configure(c => c["WebhookConfiguration"]["WebhookUrl"] = "");
            Assert.Contains("Please set the 'M-Files Webhook endpoint hostname", Run("command cmdButtonCommand__CreateWebhook"));
        }

        [Fact]
        public void RemoveWebhookUnregistersIt()
        {
            SignIn();
            Assert.Contains("removed successfully", Run("command cmdButtonCommand__RemoveWebhook"));
            Assert.Contains("The webhook is not registered", Dashboard());
        }

        [Fact]
        public void CreateAccountMakesAChannelAccountWhoseUsageTheDashboardShows()
        {
            void Partner(string countryCode) => Configure(c =>
            {
                c["EnableAdobeOEM"] = true;
                c["AdobeOEMConfiguration"]["Email"] = "pat@partner.example";
                c["AdobeOEMConfiguration"]["FirstName"] = "Pat";
                c["AdobeOEMConfiguration"]["LastName"] = "Partner";
                c["AdobeOEMConfiguration"]["CountryCode"] = countryCode;
                c["AdobeOEMConfiguration"]["MFilesSubscriptionId"] = "SUB-0001";
            });
            // An empty country code has to be refused as faulty parameters.
            Partner("");
            Assert.Contains("Faulty parameters", Run("command cmdButtonCommand__EnableAdobeSignOEM"));

            Partner("FI");
            Run("command cmdButtonCommand__EnableAdobeSignOEM");
            // The command's reply is not checked; the agreementsQuantity admin value has to read
            // "10", the count the dashboard reports later.
            NamedValueKeySource report = new NamedValueKeySource { Namespace = "M-Files.AdobeSign", Key = "agreementsQuantity", Type = MFNamedValueType.MFAdminConfiguration };
            Assert.Equal("10", report.ReadValue(Vault));

            // Signing in as the partner address, with false as the second argument, lets the
            // dashboard report that none of the 10 agreements has been sent.
            SignIn("pat@partner.example", false);
            Assert.Contains("0 agreements out of 10 has been sent", Dashboard());
        }
    }
}
