// Stand-in for Adobe Acrobat Sign's OAuth sign-in and webhooks, and for M-Files' cloud functions (not the real services):
// the account, channel, authorization, token, usage and certificate functions, and the webhook relay that forwards Adobe's
// calls to the vault endpoint encoded in its id parameter with a JWT signed by the relay's certificate.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using IO.Swagger.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdobeSignService
{
    internal partial class Service
    {
        // What AdobeAuthorization.ValidateRequest checks in the relay's JWT.
        const string Issuer = "289F972C-A361-41C9-94F6-1CA64E125B78", Audience = "https://webhook-handler.example", FunctionIdentity = "77DC646A-94E9-4366-A7C1-DDEFE1C4A501";
        const int Attempts = 3;
        X509Certificate2 cert;
        HttpClient http;
        readonly Channel<(Webhook Hook, string Json, DateTime Due)> outbox = Channel.CreateUnbounded<(Webhook, string, DateTime)>();

        internal static bool IsLoopback(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri u) && u.IsLoopback;

        void StartBackground(WebApplication app)
        {
            RSA rsa = RSA.Create(2048);
            cert = new CertificateRequest("CN=webhook-handler.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            // Outgoing calls go to loopback addresses only (checked before each call); the vault's listener has a self-signed certificate.
            http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, SslOptions = { RemoteCertificateValidationCallback = (s, c, ch, e) => true } })
            { Timeout = TimeSpan.FromSeconds(60) };
            CancellationToken stop = app.Lifetime.ApplicationStopping;
            Task.Run(async () =>
            {
                try { await foreach (var d in outbox.Reader.ReadAllAsync(stop)) await Deliver(d.Hook, d.Json, d.Due, stop); }
                catch (OperationCanceledException) { }
            });
            app.Lifetime.ApplicationStopped.Register(() => { http.Dispose(); cert.Dispose(); rsa.Dispose(); });
        }

        static object Hook(Webhook w) => new
        {
            id = w.Id, name = w.Name, scope = w.Scope, state = "ACTIVE", status = "ACTIVE", webhookSubscriptionEvents = w.Events,
            webhookUrlInfo = new { url = w.Url }, webhookConditionalParams = w.Conditional, created = w.Created, lastModified = w.Created
        };

        static bool Sees(User u, Webhook w) => w.Creator.Account == u.Account && (!Eq(w.Scope, "USER") || w.Creator == u);

        IResult OnWebhook(HttpContext c, Func<Webhook, IResult> f) => Locked(c, u =>
            webhooks.TryGetValue(R(c, "id"), out Webhook w) && Sees(u, w) ? f(w) : Err(404, "INVALID_WEBHOOK_ID", "The webhook ID specified is invalid"));

        async Task<IResult> CreateWebhook(HttpContext c)
        {
            JObject b = await Body(c);
            Webhook w;
            lock (gate)
            {
                User u = Actor(c, out IResult err, out Grant g);
                if (u == null) return err;
                w = new Webhook
                {
                    Id = NewId(), Name = (string)b?["name"], Scope = (string)b?["scope"], Url = (string)b?["webhookUrlInfo"]?["url"], ClientId = g.ClientId,
                    Events = b?["webhookSubscriptionEvents"], Conditional = b?["webhookConditionalParams"], Creator = u, Created = Now()
                };
                if (string.IsNullOrEmpty(w.Name) || string.IsNullOrEmpty(w.Scope) || !(w.Events is JArray) || w.Url == null)
                    return Err(400, "MISSING_REQUIRED_PARAM", "name, scope, webhookSubscriptionEvents and webhookUrlInfo.url are required");
                // Only ACTIVE is accepted here, whereas Adobe also creates webhooks in the
                // INACTIVE state.
                if (!Eq((string)b["state"], "ACTIVE")) return Err(400, "INVALID_STATE", "This stand-in creates ACTIVE webhooks only");
                if (!w.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return Err(400, "INVALID_WEBHOOK_URL", "The webhook URL must use HTTPS");
            }
            string why = await Call(HttpMethod.Get, w.Url, w.ClientId, null, c.RequestAborted);
            if (why != null) return Err(400, "INVALID_WEBHOOK_URL", "Verification of intent failed for the webhook URL: " + why);
            lock (gate) webhooks[w.Id] = w;
            return Json(new { id = w.Id }, 201);
        }

        // Queues an agreement event for every webhook that covers the agreement (Adobe sends them in the background).
        void Notify(Agreement a, string evt, string actor, Member participant, string response = null)
        {
            foreach (Webhook w in webhooks.Values.Where(w => Sees(a.Sender, w)))
            {
                string json = JsonConvert.SerializeObject(new
                {
                    webhookId = w.Id, webhookName = w.Name, webhookNotificationId = NewId(), webhookUrlInfo = new { url = w.Url }, webhookScope = w.Scope,
                    @event = evt, eventDate = Now(), eventResourceType = "agreement", participantUserEmail = participant?.Email,
                    actingUserEmail = actor, initiatingUserEmail = a.Sender.Email,
                    agreement = new
                    {
                        id = a.Id, name = a.Name, status = a.Status, createdDate = a.Created, message = response ?? a.Message, senderEmail = a.Sender.Email,
                        signatureType = a.SignatureType, externalId = a.ExternalId == null ? null : new { id = a.ExternalId }
                    }
                }, J);
                outbox.Writer.TryWrite((w, json, DateTime.UtcNow.AddMilliseconds(seed.WebhookDelayMs)));
            }
        }

        async Task Deliver(Webhook w, string json, DateTime due, CancellationToken stop)
        {
            TimeSpan wait = due - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, stop);
            // A failing delivery is tried three times, one and then two seconds apart, whereas
            // Adobe keeps retrying a failing webhook URL over many hours.
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                lock (gate) if (!webhooks.ContainsKey(w.Id)) return;
                if (await Call(HttpMethod.Post, w.Url, w.ClientId, json, stop) == null) return;
                if (attempt < Attempts) await Task.Delay(TimeSpan.FromSeconds(attempt), stop);
            }
        }

        // Calls a webhook URL as Adobe does; null when it answered 2xx and echoed the client ID (header or JSON), else why not.
        async Task<string> Call(HttpMethod method, string url, string clientId, string json, CancellationToken stop)
        {
            string target = StubHosts.Map(url);
            if (!IsLoopback(target)) return "not a loopback address: " + target;
            try
            {
                using HttpRequestMessage req = new HttpRequestMessage(method, target);
                req.Headers.Add("X-AdobeSign-ClientId", clientId);
                if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using HttpResponseMessage resp = await http.SendAsync(req, stop);
                string body = await resp.Content.ReadAsStringAsync(stop);
                if (!resp.IsSuccessStatusCode) return $"HTTP {(int)resp.StatusCode} {body}";
                if (resp.Headers.TryGetValues("X-AdobeSign-ClientId", out IEnumerable<string> echo) && echo.Contains(clientId)) return null;
                try { if ((string)JObject.Parse(body)["xAdobeSignClientId"] == clientId) return null; }
                catch (JsonException) { }
                return "the client ID wasn't echoed";
            }
            catch (Exception e) when (!stop.IsCancellationRequested) { return e.Message; }
        }

        void MapFunctions(WebApplication app)
        {
            Get(app, "/public/oauth/v2", Authorize);
            app.MapPost("/api/TokenHandler", (Func<HttpContext, Task<IResult>>)TokenHandler);
            app.MapMethods("/api/AuthorizationHandler", new[] { "GET", "POST" }, (Func<IResult>)(() => Json(seed.ClientId)));
            Get(app, "/api/CertificateHandler", c => Json(Convert.ToBase64String(cert.Export(X509ContentType.Cert))));
            Get(app, "/api/IsChannelAccount", c =>
            {
                lock (gate) return seed.Accounts.Any(a => a.Channel && a.Id == Q(c, "accountId")) ? Json(true) : Results.NotFound();
            });
            app.MapPost("/api/AccountHandler", (Func<HttpContext, Task<IResult>>)AccountHandler);
            app.MapPost("/api/GetUsageInfo", (Func<HttpContext, Task<IResult>>)(c => UsageInfo(c, false)));
            app.MapPost("/api/SetUsageInfo", (Func<HttpContext, Task<IResult>>)(c => UsageInfo(c, true)));
            app.MapMethods("/api/webhook", new[] { "GET", "POST" }, (Func<HttpContext, Task<IResult>>)Relay);
        }

        User FindUser(string email) => seed.Accounts.SelectMany(a => a.Users).FirstOrDefault(u => Eq(u.Email, email));
        static async Task<IFormCollection> Form(HttpContext c) => c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
        static IResult Usage(Subscription s) => Json(new { sentAgreementsCount = s.SentAgreementsCount, agreementsQuantity = s.AgreementsQuantity });
        static IResult Text(int status, string text) => Results.Text(text, "text/plain", Encoding.UTF8, status);

        // Adobe's sign-in page, standing in: signs in the seeded user login_email (no password) and redirects back with a code.
        IResult Authorize(HttpContext c)
        {
            // The scope query parameter is never read here, whereas Adobe's authorization request
            // requires a scope and limits the issued token to it.
            string redirect = Q(c, "redirect_uri"), client = Q(c, "client_id"), responseType = Q(c, "response_type");
            lock (gate)
            {
                if (client != seed.ClientId) return Err(400, "INVALID_CLIENT", "Unknown client_id: " + client);
                if (!Uri.TryCreate(redirect, UriKind.Absolute, out _)) return Err(400, "INVALID_REDIRECT_URI", "redirect_uri must be an absolute URL");
                if (responseType != "" && responseType != "code") return Err(400, "UNSUPPORTED_RESPONSE_TYPE", "response_type must be code");
                User u = FindUser(Q(c, "login_email"));
                if (u == null) return Err(400, "INVALID_USER", "No Adobe Acrobat Sign user has the email " + Q(c, "login_email"));
                string code = NewId();
                codes[code] = new Grant { User = u, ClientId = client, RedirectUri = redirect, Expires = DateTime.UtcNow.AddMinutes(10) };
                return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code
                    + "&api_access_point=" + Uri.EscapeDataString(Base(c) + V6 + "/") + "&web_access_point=" + Uri.EscapeDataString(Base(c) + "/")
                    + "&state=" + Uri.EscapeDataString(Q(c, "state")));
            }
        }

        // Form fields refresh ("True"/"False") and requestBody (Adobe's token request, with the client secret left for the function).
        async Task<IResult> TokenHandler(HttpContext c)
        {
            IFormCollection f = await Form(c);
            Dictionary<string, StringValues> p = QueryHelpers.ParseQuery(f["requestBody"].ToString());
            string P(string k) => p.TryGetValue(k, out StringValues v) ? v.ToString() : "";
            bool refresh = Eq(f["refresh"], "true");
            lock (gate)
            {
                Grant g;
                if (refresh ? !refreshTokens.TryGetValue(P("refresh_token"), out g) : !codes.Remove(P("code"), out g) || g.Expires <= DateTime.UtcNow)
                    return Json(new { error = "invalid_grant", error_description = refresh ? "Invalid refresh token" : "Invalid or expired authorization code" }, 400);
                if (!refresh && P("redirect_uri") != "" && P("redirect_uri") != g.RedirectUri)
                    return Json(new { error = "invalid_request", error_description = "redirect_uri doesn't match the authorization request" }, 400);
                string access = NewId();
                accessTokens[access] = new Grant { User = g.User, ClientId = g.ClientId, Expires = DateTime.UtcNow.AddSeconds(seed.TokenLifetimeSeconds) };
                if (refresh) return Json(new { access_token = access, token_type = "Bearer", expires_in = seed.TokenLifetimeSeconds });
                string rt = NewId();
                refreshTokens[rt] = g;
                return Json(new
                {
                    access_token = access, refresh_token = rt, token_type = "Bearer", expires_in = seed.TokenLifetimeSeconds,
                    api_access_point = Base(c) + V6 + "/", web_access_point = Base(c) + "/"
                });
            }
        }

        async Task<IResult> AccountHandler(HttpContext c)
        {
            IFormCollection f = await Form(c);
            string email = f["email"], first = f["firstName"], last = f["lastName"], country = f["countryCode"], subId = f["subscriptionId"];
            lock (gate)
            {
                if (new[] { email, first, last, country, subId }.Any(string.IsNullOrWhiteSpace)) return Text(400, "email, firstName, lastName, countryCode and subscriptionId are required");
                Subscription s = seed.Subscriptions.Find(x => x.Id == subId);
                if (s == null) return Text(404, "Unknown subscription: " + subId);
                if (s.AccountId != null) return Text(409, "The subscription already has an Adobe Acrobat Sign account");
                if (FindUser(email) != null) return Text(409, "An Adobe Acrobat Sign user with this email already exists: " + email);
                Account a = new Account { Id = NewId(), Company = first + " " + last, Channel = true };
                a.Users.Add(new User { Id = NewId(), Email = email, FirstName = first, LastName = last, IsAccountAdmin = true, Account = a });
                seed.Accounts.Add(a);
                s.AccountId = a.Id;
                return Usage(s);
            }
        }

        // Form fields SubId and Authorization (the bearer token of a user of the subscription's account).
        async Task<IResult> UsageInfo(HttpContext c, bool count)
        {
            IFormCollection f = await Form(c);
            lock (gate)
            {
                Subscription s = seed.Subscriptions.Find(x => x.Id == f["SubId"]);
                if (s?.AccountId == null) return Text(404, "No Adobe Acrobat Sign account for the subscription " + f["SubId"]);
                Grant g = Access(f["Authorization"]);
                if (g == null) return Text(401, "Invalid or expired access token");
                if (g.User.Account.Id != s.AccountId) return Text(403, "The access token isn't for the subscription's account");
                if (count) s.SentAgreementsCount++;
                return Usage(s);
            }
        }

        // Forwards Adobe's GET/POST to the vault endpoint in id (base64), with a signed JWT, and passes the answer back.
        async Task<IResult> Relay(HttpContext c)
        {
            Uri vault;
            try { vault = new Uri(Encoding.UTF8.GetString(Convert.FromBase64String(Q(c, "id"))), UriKind.Absolute); }
            catch (Exception e) when (e is FormatException || e is UriFormatException) { return Text(400, "id isn't a base64-encoded absolute URL"); }
            string target = StubHosts.Map(vault.OriginalString);
            if (!IsLoopback(target)) return Text(502, "The vault endpoint isn't a loopback address: " + target);
            string guid = QueryHelpers.ParseQuery(vault.Query).TryGetValue("vaultGuid", out StringValues g) ? g.ToString().Trim('{', '}') : "";
            using HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(c.Request.Method), target);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(Issuer, Audience,
                new[] { new Claim("functionIdentity", FunctionIdentity), new Claim("hostname", vault.Host), new Claim("guid", guid) },
                DateTime.UtcNow, DateTime.UtcNow.AddMinutes(5), new X509SigningCredentials(cert))));
            if (c.Request.Headers.TryGetValue("X-AdobeSign-ClientId", out StringValues clientId)) req.Headers.Add("X-AdobeSign-ClientId", clientId.ToString());
            if (HttpMethods.IsPost(c.Request.Method))
            {
                using MemoryStream ms = new MemoryStream();
                await c.Request.Body.CopyToAsync(ms);
                req.Content = new ByteArrayContent(ms.ToArray());
                req.Content.Headers.TryAddWithoutValidation("Content-Type", c.Request.ContentType ?? "application/json");
            }
            try
            {
                using HttpResponseMessage resp = await http.SendAsync(req, c.RequestAborted);
                if (resp.Headers.TryGetValues("X-AdobeSign-ClientId", out IEnumerable<string> echo)) c.Response.Headers["X-AdobeSign-ClientId"] = echo.First();
                byte[] body = await resp.Content.ReadAsByteArrayAsync();
                c.Response.StatusCode = (int)resp.StatusCode;
                if (resp.Content.Headers.ContentType != null) c.Response.ContentType = resp.Content.Headers.ContentType.ToString();
                await c.Response.Body.WriteAsync(body);
                return Results.Empty;
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException) { return Text(502, "The vault endpoint couldn't be reached: " + e.Message); }
        }
    }
}
