// Stand-in for Adobe Acrobat Sign's REST v6 API and OAuth sign-in, and for M-Files' cloud functions (not the real services).
// Loopback only; state in memory, seeded from seed.json beside the assembly (format: see seed.json and class Seed).
// The stand-in's own control endpoints (not Adobe's API, no authorization), standing in for people acting in Adobe's web pages:
//   POST /control/agreements/{id}/participants?email=&role=SIGNER&order=N    the sender adds a participant to a DRAFT
//   POST /control/agreements/{id}/send                                       the sender sends a DRAFT or AUTHORING agreement
//   POST /control/agreements/{id}/cancel?comment=                            the sender cancels the agreement
//   POST /control/agreements/{id}/participants/{email}/sign?password=&phone=  a participant in turn signs (approves, ...)
//   POST /control/agreements/{id}/participants/{email}/decline?comment=       a participant in turn declines
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdobeSignService
{
    public static class AdobeSignServiceApp
    {
        /// <summary>Starts the service on a loopback URL (port 0: any free port, see app.Urls); StopAsync or Dispose stops it.</summary>
        public static WebApplication Start(string url = "http://127.0.0.1:5080", string seedPath = null)
        {
            if (!Service.IsLoopback(url)) throw new ArgumentException("Only loopback addresses are served: " + url);
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            builder.Services.AddSingleton<IHostLifetime, InProcessLifetime>(); // the host program owns the console (Ctrl+C, SIGTERM)
            WebApplication app = builder.Build();
            new Service(app, seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            app.Start();
            return app;
        }
    }

    internal class InProcessLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

#pragma warning disable CS0649 // seed fields are set by JSON
    // seed.json: {clientId, tokenLifetimeSeconds?, webhookDelayMs?, accounts: [{id?, company, channel, users: [{id?, email,
    // firstName, lastName, isAccountAdmin}]}], subscriptions: [{id, agreementsQuantity, sentAgreementsCount?, accountId? (a channel account)}]}
    internal class Seed
    {
        public string ClientId;
        public int TokenLifetimeSeconds = 3600, WebhookDelayMs = 1000;
        public List<Account> Accounts = new List<Account>();
        public List<Subscription> Subscriptions = new List<Subscription>();
    }
    internal class Account { public string Id, Company; public bool Channel; public List<User> Users = new List<User>(); }
    internal class User { public string Id, Email, FirstName, LastName; public bool IsAccountAdmin; [JsonIgnore] public Account Account; }
    internal class Subscription { public string Id, AccountId; public int AgreementsQuantity, SentAgreementsCount; }
#pragma warning restore CS0649
    internal class Grant { public User User; public string ClientId, RedirectUri; public DateTime Expires; }
    internal class Doc { public string Id, Label, Name, MimeType; public byte[] Data; public int Pages; public Account Account; }
    internal class Member { public string Id, Email; public JObject Security; }
    internal class PSet { public string Id, Role, Name, Status; public int Order; public List<string> VisiblePages; public List<Member> Members = new List<Member>(); }
    internal class Ev { public string Type, ParticipantEmail, ParticipantId, ActingUserEmail, Comment, Description; public DateTime Date; }
    internal class Agreement
    {
        public string Id, Name, Message, Status, ExternalId, SignatureType;
        public User Sender; public DateTime Created; public DateTime? Expiration; public bool Visibility; public JArray Ccs; public int Version = 1;
        public List<Doc> Docs = new List<Doc>(); public List<PSet> Sets = new List<PSet>(); public List<Ev> Events = new List<Ev>();
    }
    internal class Webhook { public string Id, Name, Scope, Url, ClientId; public JToken Events, Conditional; public User Creator; public DateTime Created; public int Version = 1; }

    internal partial class Service
    {
        static readonly JsonSerializerSettings J = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateFormatString = "yyyy-MM-dd'T'HH:mm:ss'Z'" };
        static readonly string[] DoneTypes = { "ESIGNED", "DIGSIGNED", "APPROVED", "ACCEPTED", "DELIVERED" };
        const string V6 = "/api/rest/v6";
        readonly object gate = new object();
        readonly Seed seed;
        readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>(), refreshTokens = new Dictionary<string, Grant>(), accessTokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Doc> transients = new Dictionary<string, Doc>();
        readonly Dictionary<string, Agreement> agreements = new Dictionary<string, Agreement>();
        readonly Dictionary<string, Webhook> webhooks = new Dictionary<string, Webhook>();

        public Service(WebApplication app, string seedPath)
        {
            seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(seedPath));
            foreach (Account a in seed.Accounts)
            {
                a.Id ??= NewId();
                foreach (User u in a.Users) { u.Id ??= NewId(); u.Account = a; }
            }
            StartBackground(app);
            MapAdobe(app);
            MapFunctions(app);
        }

        static string NewId() => Guid.NewGuid().ToString("N").ToUpperInvariant();
        static DateTime Now() { DateTime n = DateTime.UtcNow; return n.AddTicks(-(n.Ticks % TimeSpan.TicksPerSecond)); }
        static IResult Json(object o, int status = 200) => Results.Content(JsonConvert.SerializeObject(o, J), "application/json", Encoding.UTF8, status);
        static IResult Err(int status, string code, string message) => Json(new { code, message }, status);
        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static string Base(HttpContext c) => c.Request.Scheme + "://" + c.Request.Host;
        static string Q(HttpContext c, string name) => c.Request.Query[name].ToString();
        static string R(HttpContext c, string name) => c.Request.RouteValues[name]?.ToString();
        static bool IfMatch(HttpContext c, int version) => c.Request.Headers.IfMatch.ToString().Trim().Trim('"') == version.ToString();
        static IResult Pdf(byte[] data) => Results.File(data, "application/pdf");

        static async Task<JObject> Body(HttpContext c)
        {
            try
            {
                using StreamReader r = new StreamReader(c.Request.Body);
                return JsonConvert.DeserializeObject<JObject>(await r.ReadToEndAsync(), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException) { return null; }
        }

        Grant Access(string authorization)
        {
            authorization = authorization?.Trim() ?? "";
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return accessTokens.TryGetValue(authorization.Substring(7).Trim(), out Grant g) && g.Expires > DateTime.UtcNow ? g : null;
        }

        // The acting user: the access token's user, or the x-api-user ("email:..." or "userid:...") of the token's account.
        User Actor(HttpContext c, out IResult err, out Grant g)
        {
            err = null;
            g = Access(c.Request.Headers.Authorization);
            if (g == null) { err = Err(401, "INVALID_ACCESS_TOKEN", "Access token provided is invalid or has expired"); return null; }
            string x = c.Request.Headers["x-api-user"].ToString().Trim();
            if (x.Length == 0) return g.User;
            int i = x.IndexOf(':');
            string kind = i > 0 ? x.Substring(0, i).ToLowerInvariant() : "", value = x.Substring(i + 1);
            User u = kind == "email" ? g.User.Account.Users.Find(v => Eq(v.Email, value)) : kind == "userid" ? g.User.Account.Users.Find(v => v.Id == value) : null;
            if (u == null) err = Err(400, "INVALID_USER", "Invalid user ID or email specified in the x-api-user header: " + x);
            return u;
        }

        User Actor(HttpContext c, out IResult err) => Actor(c, out err, out _);

        static bool Sees(User u, Agreement a) =>
            u.Account == a.Sender.Account && (u.IsAccountAdmin || u == a.Sender) || a.Sets.Any(s => s.Members.Any(m => Eq(m.Email, u.Email)));

        Agreement Find(HttpContext c, out User u, out IResult err)
        {
            u = Actor(c, out err);
            if (u == null) return null;
            if (agreements.TryGetValue(R(c, "id") ?? "", out Agreement a) && Sees(u, a)) return a;
            err = Err(404, "INVALID_AGREEMENT_ID", "The agreement ID specified is invalid");
            return null;
        }

        void MapAdobe(WebApplication app)
        {
            Get(app, V6 + "/baseUris", c => Locked(c, u => Json(new { apiAccessPoint = Base(c) + "/", webAccessPoint = Base(c) + "/" })));
            Get(app, V6 + "/users/me", c => Locked(c, u => Json(new
            {
                id = u.Id, email = u.Email, firstName = u.FirstName, lastName = u.LastName,
                isAccountAdmin = u.IsAccountAdmin, accountId = u.Account.Id, company = u.Account.Company
            })));
            app.MapPost(V6 + "/transientDocuments", (Func<HttpContext, Task<IResult>>)Upload);
            app.MapPost(V6 + "/agreements", (Func<HttpContext, Task<IResult>>)CreateAgreement);
            // Every visible agreement comes back in one response and paging parameters are
            // ignored, whereas Adobe's v6 agreement list is paged with a cursor.
            Get(app, V6 + "/agreements", c => Locked(c, u => Json(new
            {
                userAgreementList = agreements.Values.Where(a => Sees(u, a) && (Q(c, "externalId") == "" || a.ExternalId == Q(c, "externalId")))
                    .Select(a => new { id = a.Id, name = a.Name, status = a.Status })
            })));
            Get(app, V6 + "/agreements/{id}", c => OnAgreement(c, (a, u) => { c.Response.Headers.ETag = "\"" + a.Version + "\""; return Json(Info(a)); }));
            app.MapPut(V6 + "/agreements/{id}/state", (Func<HttpContext, Task<IResult>>)PutState);
            Get(app, V6 + "/agreements/{id}/events", c => OnAgreement(c, (a, u) => Json(new
            {
                events = a.Events.Select(e => new
                {
                    type = e.Type, date = e.Date, participantEmail = e.ParticipantEmail, participantId = e.ParticipantId,
                    actingUserEmail = e.ActingUserEmail, comment = e.Comment, description = e.Description
                })
            })));
            Get(app, V6 + "/agreements/{id}/members", c => OnAgreement(c, (a, u) => Json(new
            {
                participantSets = a.Sets.OrderBy(s => s.Order).Select(s => new
                {
                    id = s.Id, order = s.Order, role = s.Role, status = s.Status, name = s.Name,
                    memberInfos = s.Members.Select(m => new { id = m.Id, email = m.Email })
                }),
                senderInfo = new { email = a.Sender.Email }
            })));
            Get(app, V6 + "/agreements/{id}/documents", c => OnAgreement(c, (a, u) => Json(new
            {
                documents = a.Docs.Select(d => new { id = d.Id, label = d.Label, name = d.Name, numPages = d.Pages, mimeType = d.MimeType })
            })));
            Get(app, V6 + "/agreements/{id}/documents/{documentId}", c => OnAgreement(c, (a, u) =>
            {
                Doc d = a.Docs.Find(x => x.Id == R(c, "documentId"));
                return d == null ? Err(404, "INVALID_DOCUMENT_ID", "The document ID specified is invalid") : Pdf(Signed(a, d));
            }));
            Get(app, V6 + "/agreements/{id}/combinedDocument", c => OnAgreement(c, (a, u) =>
            {
                List<byte[]> parts = a.Docs.Select(d => Signed(a, d)).ToList();
                if (Eq(Q(c, "attachAuditReport"), "true")) parts.Add(Audit(a));
                return Pdf(PdfFiles.Merge(parts));
            }));
            Get(app, V6 + "/agreements/{id}/auditTrail", c => OnAgreement(c, (a, u) => Pdf(Audit(a))));
            app.MapPost(V6 + "/agreements/{id}/views", (Func<HttpContext, Task<IResult>>)(async c =>
            {
                string name = (string)(await Body(c))?["name"];
                return OnAgreement(c, (a, u) => string.IsNullOrEmpty(name) ? Err(400, "MISSING_REQUIRED_PARAM", "name is required") : Json(new
                {
                    agreementViewList = new[] { new { name, url = Base(c) + "/public/agreements/view/" + a.Id + "?view=" + Uri.EscapeDataString(name) } }
                }));
            }));
            app.MapPost(V6 + "/webhooks", (Func<HttpContext, Task<IResult>>)CreateWebhook);
            Get(app, V6 + "/webhooks", c => Locked(c, u => Json(new { userWebhookList = webhooks.Values.Where(w => Sees(u, w)).Select(Hook) })));
            Get(app, V6 + "/webhooks/{id}", c => OnWebhook(c, w => { c.Response.Headers.ETag = "\"" + w.Version + "\""; return Json(Hook(w)); }));
            app.MapDelete(V6 + "/webhooks/{id}", (Func<HttpContext, IResult>)(c => OnWebhook(c, w =>
            {
                if (!IfMatch(c, w.Version)) return Err(412, "RESOURCE_MODIFIED", "The If-Match header doesn't match the webhook's ETag");
                webhooks.Remove(w.Id);
                return Results.NoContent();
            })));

            // Control endpoints (see the top of the file).
            Post(app, "/control/agreements/{id}/participants", c => Control(c, a =>
            {
                if (a.Status != "DRAFT") return Err(409, "INVALID_STATE", "Participants can be added to a DRAFT only; the agreement is " + a.Status);
                PSet s = new PSet { Id = NewId(), Role = Q(c, "role") == "" ? "SIGNER" : Q(c, "role"), Status = "NOT_YET_VISIBLE" };
                s.Order = int.TryParse(Q(c, "order"), out int o) ? o : a.Sets.Select(x => x.Order).DefaultIfEmpty(0).Max() + 1;
                s.Members.Add(new Member { Id = NewId(), Email = Q(c, "email") });
                string bad = Check(s);
                if (bad != null) return Err(400, "INVALID_PARTICIPANT", bad);
                a.Sets.Add(s);
                a.Version++;
                return null;
            }));
            Post(app, "/control/agreements/{id}/send", c => Control(c, a => Send(a, a.Sender.Email)));
            Post(app, "/control/agreements/{id}/cancel", c => Control(c, a => Cancel(a, a.Sender.Email, Q(c, "comment"))));
            Post(app, "/control/agreements/{id}/participants/{email}/sign", c => Control(c, a => Act(c, a, true)));
            Post(app, "/control/agreements/{id}/participants/{email}/decline", c => Control(c, a => Act(c, a, false)));
        }

        static void Get(WebApplication app, string path, Func<HttpContext, IResult> h) => app.MapGet(path, h);
        static void Post(WebApplication app, string path, Func<HttpContext, IResult> h) => app.MapPost(path, h);

        IResult Locked(HttpContext c, Func<User, IResult> f)
        {
            lock (gate)
            {
                User u = Actor(c, out IResult err);
                return u == null ? err : f(u);
            }
        }

        IResult OnAgreement(HttpContext c, Func<Agreement, User, IResult> f)
        {
            lock (gate)
            {
                Agreement a = Find(c, out User u, out IResult err);
                return a == null ? err : f(a, u);
            }
        }

        IResult Control(HttpContext c, Func<Agreement, IResult> f)
        {
            lock (gate)
            {
                if (!agreements.TryGetValue(R(c, "id"), out Agreement a)) return Err(404, "INVALID_AGREEMENT_ID", "The agreement ID specified is invalid");
                return f(a) ?? Json(Info(a));
            }
        }

        static object Info(Agreement a) => new
        {
            id = a.Id, name = a.Name, status = a.Status, senderEmail = a.Sender.Email, createdDate = a.Created,
            lastEventDate = a.Events.Count > 0 ? a.Events[a.Events.Count - 1].Date : a.Created, expirationTime = a.Expiration,
            message = a.Message, signatureType = a.SignatureType, documentVisibilityEnabled = a.Visibility,
            externalId = a.ExternalId == null ? null : new { id = a.ExternalId }, ccs = a.Ccs,
            participantSetsInfo = a.Sets.OrderBy(s => s.Order).Select(s => new
            {
                id = s.Id, order = s.Order, role = s.Role, name = s.Name, visiblePages = s.VisiblePages,
                memberInfos = s.Members.Select(m => new { id = m.Id, email = m.Email, securityOption = Mask(m.Security) })
            })
        };

        static JObject Mask(JObject security)
        {
            if (security == null) return null;
            JObject r = (JObject)security.DeepClone();
            r.Remove("password");
            return r;
        }

        static string Method(Member m) => ((string)m.Security?["authenticationMethod"] ?? "NONE").ToUpperInvariant();

        static string Check(PSet s)
        {
            if (string.IsNullOrWhiteSpace(s.Role) || s.Order < 1 || s.Members.Count == 0) return "A participant set needs a role, an order from 1 and members";
            foreach (Member m in s.Members)
            {
                if (m.Email == null || !m.Email.Contains('@')) return "Invalid participant email: " + m.Email;
                if (Method(m) == "PASSWORD" && string.IsNullOrEmpty((string)m.Security["password"])) return "The password authentication needs a password for " + m.Email;
                if (Method(m) == "PHONE" && string.IsNullOrEmpty((string)m.Security["phoneInfo"]?["phone"])) return "The phone authentication needs a phone number for " + m.Email;
            }
            return null;
        }

        // Per role: agreement status / participant status suffix, completion event type, verb.
        static (string Noun, string Type, string Verb) Kind(string role)
        {
            string r = (role ?? "").ToUpperInvariant();
            return r.Contains("APPROVER") ? ("APPROVAL", "APPROVED", "approved") : r.Contains("ACCEPTOR") ? ("ACCEPTANCE", "ACCEPTED", "accepted")
                : r.Contains("FORM_FILLER") ? ("FORM_FILLING", "ESIGNED", "filled in") : r.Contains("CERTIFIED_RECIPIENT") ? ("DELIVERY", "DELIVERED", "received")
                : ("SIGNATURE", "ESIGNED", "e-signed");
        }

        static void Event(Agreement a, string type, Member m, string acting, string comment, string description) =>
            a.Events.Add(new Ev { Type = type, Date = Now(), ParticipantEmail = m?.Email, ParticipantId = m?.Id, ActingUserEmail = acting, Comment = comment, Description = description });

        async Task<IResult> Upload(HttpContext c)
        {
            IFormCollection form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
            IFormFile f = form?.Files.FirstOrDefault();
            byte[] data = null;
            if (f != null)
            {
                using MemoryStream ms = new MemoryStream();
                await f.CopyToAsync(ms);
                data = ms.ToArray();
            }
            lock (gate)
            {
                User u = Actor(c, out IResult err);
                if (u == null) return err;
                if (data == null) return Err(400, "MISSING_REQUIRED_PARAM", "A file is required");
                int pages = PdfFiles.Pages(data);
                // This stub answers 415 for anything but a PDF, whereas Adobe also accepts other
                // formats, such as Word documents and images, as transient documents and converts
                // them.
                if (pages < 1) return Err(415, "UNSUPPORTED_MEDIA_TYPE", "This stand-in takes PDF files only");
                string name = form["File-Name"].ToString();
                Doc t = new Doc { Id = NewId(), Account = u.Account, Name = name == "" ? f.FileName : name, MimeType = "application/pdf", Data = data, Pages = pages };
                // Transient documents stay here until the service stops, whereas Adobe's transient
                // documents expire seven days after upload.
                transients[t.Id] = t;
                return Json(new { transientDocumentId = t.Id }, 201);
            }
        }

        async Task<IResult> CreateAgreement(HttpContext c)
        {
            JObject b = await Body(c);
            lock (gate)
            {
                User u = Actor(c, out IResult err);
                if (u == null) return err;
                if (b == null) return Err(400, "INVALID_JSON", "The request body isn't valid JSON");
                string state = (string)b["state"] ?? "";
                Agreement a = new Agreement
                {
                    Id = NewId(), Name = (string)b["name"], Message = (string)b["message"], SignatureType = (string)b["signatureType"], Sender = u, Created = Now(),
                    ExternalId = (string)b["externalId"]?["id"], Visibility = (bool?)b["documentVisibilityEnabled"] ?? false, Ccs = b["ccs"] as JArray, Status = state
                };
                // Any non-blank signatureType is taken here, whereas Adobe accepts only ESIGN or
                // WRITTEN.
                if (string.IsNullOrWhiteSpace(a.Name) || string.IsNullOrWhiteSpace(a.SignatureType) || !(b["fileInfos"] is JArray files) || files.Count == 0)
                    return Err(400, "MISSING_REQUIRED_PARAM", "name, signatureType and fileInfos are required");
                if (state != "IN_PROCESS" && state != "DRAFT" && state != "AUTHORING") return Err(400, "INVALID_STATE", "Unsupported state: " + b["state"]);
                // The expiration time is stored and reported but nothing here moves an agreement
                // to EXPIRED when it passes, whereas Adobe expires the agreement at that time.
                if (DateTime.TryParse((string)b["expirationTime"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime exp))
                    a.Expiration = exp;
                foreach (JToken f in files)
                {
                    if (!transients.TryGetValue((string)f["transientDocumentId"] ?? "", out Doc t) || t.Account != u.Account)
                        return Err(404, "INVALID_TRANSIENT_DOCUMENT_ID", "Invalid transient document ID: " + f["transientDocumentId"]);
                    a.Docs.Add(new Doc { Id = NewId(), Label = (string)f["label"], Name = t.Name, MimeType = t.MimeType, Data = t.Data, Pages = t.Pages });
                }
                foreach (JToken p in b["participantSetsInfo"] as JArray ?? new JArray())
                {
                    PSet s = new PSet
                    {
                        Id = NewId(), Role = (string)p["role"], Name = (string)p["name"], Order = (int?)p["order"] ?? 0,
                        VisiblePages = p["visiblePages"]?.ToObject<List<string>>(), Status = "NOT_YET_VISIBLE"
                    };
                    foreach (JToken m in p["memberInfos"] as JArray ?? new JArray())
                        s.Members.Add(new Member { Id = NewId(), Email = (string)m["email"], Security = m["securityOption"] as JObject });
                    string bad = Check(s);
                    if (bad != null) return Err(400, "INVALID_PARTICIPANT", bad);
                    a.Sets.Add(s);
                }
                if (state == "IN_PROCESS" && a.Sets.Count == 0) return Err(400, "MISSING_REQUIRED_PARAM", "participantSetsInfo is required");
                agreements[a.Id] = a;
                if (state == "IN_PROCESS") GoOut(a, u.Email);
                return Json(new { id = a.Id }, 201);
            }
        }

        async Task<IResult> PutState(HttpContext c)
        {
            JObject b = await Body(c);
            return OnAgreement(c, (a, u) =>
            {
                if (b == null) return Err(400, "INVALID_JSON", "The request body isn't valid JSON");
                if (c.Request.Headers.IfMatch.Count == 0) return Err(400, "MISSING_REQUIRED_PARAM", "The If-Match header is required");
                if (!IfMatch(c, a.Version)) return Err(412, "RESOURCE_MODIFIED", "The agreement has been modified since its ETag was read");
                if (u != a.Sender && !(u.IsAccountAdmin && u.Account == a.Sender.Account))
                    return Err(403, "PERMISSION_DENIED", "Only the sender or an account administrator can change the agreement's state");
                string state = (string)b["state"] ?? "";
                IResult r = state == "CANCELLED" ? Cancel(a, u.Email, (string)b["agreementCancellationInfo"]?["comment"])
                    : state == "IN_PROCESS" ? Send(a, u.Email) : Err(400, "INVALID_STATE_TRANSITION", "Unsupported state: " + b["state"]);
                return r ?? Results.NoContent();
            });
        }

        IResult Send(Agreement a, string actor)
        {
            if (a.Status != "DRAFT" && a.Status != "AUTHORING") return Err(409, "INVALID_STATE", "Only a DRAFT or AUTHORING agreement can be sent; this one is " + a.Status);
            if (a.Sets.Count == 0) return Err(400, "MISSING_REQUIRED_PARAM", "The agreement has no participants");
            GoOut(a, actor);
            return null;
        }

        IResult Cancel(Agreement a, string actor, string comment)
        {
            if (a.Status == "SIGNED") return Err(400, "INVALID_STATE", "The agreement has already been signed and can't be cancelled");
            if (a.Status == "CANCELLED" || a.Status == "EXPIRED") return Err(400, "INVALID_STATE", "The agreement is already " + a.Status);
            a.Version++;
            a.Status = "CANCELLED";
            Event(a, "RECALLED", null, actor, comment, "Document cancelled by " + actor);
            Notify(a, "AGREEMENT_RECALLED", actor, null);
            return null;
        }

        void GoOut(Agreement a, string actor)
        {
            a.Version++;
            a.Status = "OUT_FOR_" + Kind(a.Sets.OrderBy(s => s.Order).First().Role).Noun;
            Event(a, "CREATED", null, actor, null, "Document created by " + actor);
            Notify(a, "AGREEMENT_CREATED", actor, null);
            Advance(a, actor);
        }

        // Makes the next participant sets in order wait for their action, or completes the agreement.
        void Advance(Agreement a, string actor)
        {
            List<PSet> open = a.Sets.Where(s => s.Status != "COMPLETED").ToList();
            if (open.Count == 0)
            {
                a.Status = "SIGNED";
                Notify(a, "AGREEMENT_WORKFLOW_COMPLETED", actor, null);
                return;
            }
            int order = open.Min(s => s.Order);
            List<PSet> next = open.Where(s => s.Order == order && s.Status == "NOT_YET_VISIBLE").ToList();
            if (next.Count == 0) return;
            foreach (PSet s in next)
            {
                s.Status = "WAITING_FOR_MY_" + Kind(s.Role).Noun;
                foreach (Member m in s.Members) Event(a, "ACTION_REQUESTED", m, actor, null, $"Document sent to {m.Email} for {Kind(s.Role).Noun.ToLowerInvariant().Replace('_', ' ')}");
            }
            a.Status = "OUT_FOR_" + Kind(next[0].Role).Noun;
            Notify(a, "AGREEMENT_ACTION_REQUESTED", actor, next[0].Members[0]);
        }

        IResult Act(HttpContext c, Agreement a, bool sign)
        {
            string email = R(c, "email");
            Func<PSet, bool> has = s => s.Members.Any(m => Eq(m.Email, email));
            PSet set = a.Sets.Find(s => has(s) && s.Status.StartsWith("WAITING_FOR_MY_")) ?? a.Sets.Find(s => has(s));
            if (set == null) return Err(404, "INVALID_PARTICIPANT", email + " isn't a participant of the agreement");
            if (!a.Status.StartsWith("OUT_FOR_") || !set.Status.StartsWith("WAITING_FOR_MY_"))
                return Err(409, "INVALID_STATE", $"It isn't {email}'s turn (agreement {a.Status}, participant {set.Status})");
            Member m = set.Members.First(x => Eq(x.Email, email));
            if (sign && (Method(m) == "PASSWORD" && Q(c, "password") != (string)m.Security["password"]
                || Method(m) == "PHONE" && !Digits(Q(c, "phone")).EndsWith(Digits((string)m.Security["phoneInfo"]?["phone"]))))
                return Err(403, "AUTHENTICATION_FAILED", $"The {Method(m).ToLowerInvariant()} authentication of {email} failed");
            a.Version++;
            if (sign)
            {
                set.Status = "COMPLETED";
                Event(a, Kind(set.Role).Type, m, m.Email, null, $"Document {Kind(set.Role).Verb} by {m.Email}");
                Notify(a, "AGREEMENT_ACTION_COMPLETED", m.Email, m);
                Advance(a, m.Email);
            }
            else
            {
                set.Status = "FAILED";
                a.Status = "CANCELLED";
                Event(a, "REJECTED", m, m.Email, Q(c, "comment"), "Document declined by " + m.Email);
                Notify(a, "AGREEMENT_REJECTED", m.Email, m, Q(c, "comment"));
            }
            return null;
        }

        static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        // A document as it stands: the sent PDF, plus a page listing who has signed it when anyone who sees it has.
        static byte[] Signed(Agreement a, Doc d)
        {
            List<string> lines = (from s in a.Sets
                                   where s.VisiblePages == null || s.VisiblePages.Count == 0 || s.VisiblePages.Contains(d.Label)
                                   from m in s.Members
                                   from e in a.Events
                                   where e.ParticipantId == m.Id && DoneTypes.Contains(e.Type)
                                   orderby e.Date
                                   select $"{e.Description} ({s.Role}) on {e.Date:yyyy-MM-dd HH:mm:ss} UTC").ToList();
            return lines.Count == 0 ? d.Data : PdfFiles.Append(d.Data, "Signatures: " + a.Name, lines);
        }

        static byte[] Audit(Agreement a)
        {
            List<string> lines = new List<string>
            {
                "Agreement: " + a.Name, "Agreement ID: " + a.Id, "Status: " + a.Status, "Sender: " + a.Sender.Email,
                $"Created: {a.Created:yyyy-MM-dd HH:mm:ss} UTC", "Documents: " + string.Join(", ", a.Docs.Select(d => d.Name)), "", "History:"
            };
            lines.AddRange(a.Events.Select(e => $"{e.Date:yyyy-MM-dd HH:mm:ss} UTC  {e.Description}" + (string.IsNullOrEmpty(e.Comment) ? "" : ": " + e.Comment)));
            return PdfFiles.Text("Audit report", lines);
        }
    }
}
