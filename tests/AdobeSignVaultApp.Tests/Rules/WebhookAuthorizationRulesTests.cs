/*
 * These tests check when AdobeAuthorization.ValidateRequest accepts a webhook request carrying a
 * Bearer JWT. A token passes only with the expected issuer, a hostname claim equal to the
 * configured webhook URL and a guid claim equal to the vault GUID. It must also be signed by the
 * certificate served at the configured validation URL. A local HttpListener serves that
 * certificate, and an ApplicationException from validation counts as a rejection.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MFilesAPI;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace AdobeSignVaultApp.Tests.Rules
{
    public class WebhookAuthorizationRulesTests
    {
        const string Issuer = "289F972C-A361-41C9-94F6-1CA64E125B78", VaultGuid = "C7A4E1B2-5D3F-4A6E-9B8C-1F2E3D4C5B6A";

        /// <summary>
        /// Creates a fresh self-signed RSA 2048 certificate, valid from one day before now to one
        /// day after.
        /// </summary>
        static X509Certificate2 Certificate() => new CertificateRequest("CN=relay", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        /// <summary>Answers every request on a free loopback port with the certificate, as the certificate function does.</summary>
        static HttpListener ServeCertificate(X509Certificate2 certificate, out string url)
        {
            // Binding port 0 lets the system pick a free loopback port. It is read and released so
            // the HttpListener can take it, though another process could claim it in between.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The body is a JSON string holding the base64 DER encoding of the certificate.
            byte[] body = Encoding.ASCII.GetBytes("\"" + Convert.ToBase64String(certificate.Export(X509ContentType.Cert)) + "\"");
            Task.Run(async () =>
            {
                // The same body is written for any request until the listener is stopped by
                // disposal at the end of the test.
                while (listener.IsListening)
                {
                    HttpListenerContext c = await listener.GetContextAsync();
                    await c.Response.OutputStream.WriteAsync(body);
                    c.Response.Close();
                }
            });
            return listener;
        }

        [Theory]
        [InlineData(Issuer, "vault.example", VaultGuid, false, true)]
        [InlineData("6A1F0C3E-0000-4000-8000-000000000000", "vault.example", VaultGuid, false, false)]
        [InlineData(Issuer, "attacker.example", VaultGuid, false, false)]
        [InlineData(Issuer, "vault.example", "0F0F0F0F-0000-4000-8000-000000000000", false, false)]
        [InlineData(Issuer, "vault.example", VaultGuid, true, false)]
        public void RelayTokenMustHaveTheIssuerHostnameVaultAndSignature(string issuer, string hostname, string guid, bool signedByAnother, bool accepted)
        {
            X509Certificate2 relay = Certificate();
            using HttpListener certificateFunction = ServeCertificate(relay, out string url);
            Configuration configuration = new Configuration();
            configuration.AdobeOEMConfiguration.JwtValidationCertUrl = url;
            configuration.WebhookConfiguration.WebhookUrl = "vault.example";
            NamedValues headers = new NamedValuesClass();
            // The token carries the given issuer, a fixed audience, the three claims and a
            // five-minute lifetime. It is signed by the served certificate, or by a fresh one when
            // signedByAnother is set.
            headers.set_Value("Authorization", "Bearer " + new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(issuer, "https://webhook-handler.example",
                new[] { new Claim("functionIdentity", "77DC646A-94E9-4366-A7C1-DDEFE1C4A501"), new Claim("hostname", hostname), new Claim("guid", guid) },
                DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5), new X509SigningCredentials(signedByAnother ? Certificate() : relay))));

            bool valid;
            // Validation either returns false or throws; both count as a rejection.
            try { valid = AdobeAuthorization.ValidateRequest(headers, configuration, "{" + VaultGuid + "}"); }
            catch (ApplicationException) { valid = false; }
            Assert.Equal(accepted, valid);
        }
    }
}
