// Stand-in for the part of M-Files Server that runs a VAF vault application (not the real product): starts the
// application in a vault, dispatches event handlers and extension methods by attribute, runs the task manager, renders
// the dashboard, runs dashboard commands and serves anonymous extension methods over HTTPS (Kestrel, loopback only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ILogger = MFiles.VAF.Configuration.Logging.ILogger;

namespace MFiles.VAF.Hosting
{
    /// <summary>The calls the host makes into a configurable application.</summary>
    internal interface IHostedApplication
    {
        TaskManager TaskManager { get; }
        void Start(Vault vault);
        IList<ValidationFinding> SaveConfiguration(string json);
        string GetDashboardContent(IConfigurationRequestContext context);
        IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context);
        void SetAuthenticationData(string authenticationData);
        void SetApplicationLicense(string license);
    }

    /// <summary>What a dashboard command did: Messages shown, RefreshRequested, Directives (e.g. AuthenticateUser).</summary>
    public class CommandResult : ClientOperations { }

    internal sealed class RequestContext : IConfigurationRequestContext
    {
        public Vault Vault { get; set; }
    }

    /// <summary>One server running one vault application in one vault.</summary>
    public sealed class VaultApplicationHost : IDisposable
    {
        private const BindingFlags Methods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly ILogger logger = LogManager.GetLogger(typeof(VaultApplicationHost));
        private readonly List<MethodInfo> beforeCheckInHandlers = new List<MethodInfo>();
        private readonly Dictionary<string, MethodInfo> extensionMethods = new Dictionary<string, MethodInfo>();
        private readonly Dictionary<string, MethodInfo> anonymousMethods = new Dictionary<string, MethodInfo>();
        private IHostedApplication hosted;
        private Timer timer;
        private WebApplication web;

        public VaultApplicationBase Application { get; private set; }
        public Vault Vault { get; private set; }
        /// <summary>The address the HTTPS listener is bound to, and its self-signed certificate.</summary>
        public string HttpsUrl { get; private set; }
        public X509Certificate2 Certificate { get; private set; }
        /// <summary>How often the background timer runs due tasks; Timeout.InfiniteTimeSpan (set before Start) turns it off.</summary>
        public TimeSpan TaskTimerInterval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>Loads the configuration, runs InitializeApplication, StartApplication, InitializeTaskManager, subscribes to the vault.</summary>
        public void Start(VaultApplicationBase app, Vault vault)
        {
            hosted = app as IHostedApplication ?? throw new ArgumentException("The application must derive from ConfigurableVaultApplicationBase<T>.");
            Application = app;
            Vault = vault;
            ApplicationDefinition.Directory = Path.GetDirectoryName(app.GetType().Assembly.Location);
            foreach (MethodInfo m in app.GetType().GetMethods(Methods))
            {
                // Only the event type of each EventHandler attribute is checked and only
                // BeforeCheckInChanges handlers are kept, so in this stub every such handler runs
                // for every checked-in object and handlers for other events never run; a VAF
                // application in M-Files Server also gets the other event types it subscribes to,
                // filtered by any object type or class set on the attribute.
                if (m.GetCustomAttributes<EventHandlerAttribute>().Any(a => a.EventType == MFEventHandlerType.MFEventHandlerBeforeCheckInChanges))
                    beforeCheckInHandlers.Add(m);
                if (m.GetCustomAttribute<VaultExtensionMethodAttribute>() is VaultExtensionMethodAttribute e)
                    extensionMethods[e.Name] = m;
                if (m.GetCustomAttribute<VaultAnonymousExtensionMethodAttribute>() is VaultAnonymousExtensionMethodAttribute a)
                    anonymousMethods[a.Name] = m;
            }
            logger.Info($"Starting {app.GetType().FullName} in the vault \"{vault.Name}\" {vault.GetGUID()}.");
            hosted.Start(vault);
            vault.BeforeCheckInChanges += OnBeforeCheckInChanges;
            vault.ExtensionAuthenticationStored += OnExtensionAuthenticationStored;
            timer = new Timer(_ => hosted.TaskManager?.TryRunDueTasks(), null, TaskTimerInterval, TaskTimerInterval);
        }

        public string GetDashboard() => hosted.GetDashboardContent(Context());

        /// <summary>Runs the dashboard command with the given ID, as the admin would click it.</summary>
        public CommandResult RunCommand(string commandId)
        {
            IConfigurationRequestContext context = Context();
            CustomDomainCommand command = hosted.GetCommands(context).FirstOrDefault(c => c?.ID == commandId)
                ?? throw new ArgumentException($"No dashboard command \"{commandId}\".");
            var result = new CommandResult();
            command.Execute?.Invoke(context, result);
            return result;
        }

        /// <summary>Validates and stores the configuration JSON, swaps it in and calls OnConfigurationUpdated.</summary>
        public IList<ValidationFinding> SaveConfiguration(string json)
        {
            IList<ValidationFinding> findings = hosted.SaveConfiguration(json);
            foreach (ValidationFinding f in findings)
                logger.Info($"Configuration validation: {f}");
            return findings;
        }

        public void InstallLicense(string text) => hosted.SetApplicationLicense(text);

        public string CallExtensionMethod(string name, string input, Vault session)
        {
            MethodInfo m = extensionMethods.TryGetValue(name, out MethodInfo found) ? found : throw new ArgumentException($"No vault extension method \"{name}\".");
            // A null session makes the method run in the host's own vault with that vault's
            // session info, unlike M-Files, where a vault extension method runs in the session of
            // the user who called it.
            session ??= Vault;
            return (string)Invoke(m, new EventHandlerEnvironment { Vault = session, Input = input, CurrentUserSessionInfo = session.SessionInfo });
        }

        /// <summary>Calls an anonymous extension method; null when there is none with that name.</summary>
        public AnonymousExtensionMethodResult CallAnonymousMethod(string method, string httpMethod, IEnumerable<KeyValuePair<string, string>> headers,
            string queryString, byte[] body)
        {
            if (!anonymousMethods.TryGetValue(method, out MethodInfo m))
                return null;
            NamedValues h = new NamedValuesClass();
            foreach (KeyValuePair<string, string> header in headers ?? Enumerable.Empty<KeyValuePair<string, string>>())
                h.set_Value(header.Key, header.Value);
            var env = new EventHandlerEnvironment
            {
                Vault = Vault, CurrentUserSessionInfo = Vault.SessionInfo, InputHttpMethod = httpMethod, InputHttpHeaders = h,
                InputQueryString = queryString, InputBytes = body, Input = body == null ? null : Encoding.UTF8.GetString(body)
            };
            return (AnonymousExtensionMethodResult)Invoke(m, env) ?? new AnonymousExtensionMethodResult();
        }

        /// <summary>Runs the due tasks and broadcasts of this server (a timer also does it every second).</summary>
        public void RunDueTasks() => hosted.TaskManager?.RunDueTasks();

        /// <summary>
        /// Serves /webhook/{method}?vaultGuid=... (anonymous extension methods) and GET /webhook/verify over HTTPS on a
        /// loopback address, with a self-signed certificate made now. Port 0 picks a free port (see HttpsUrl).
        /// </summary>
        public void StartHttpsListener(string url)
        {
            var uri = new Uri(url);
            IPAddress address = uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(uri.Host);
            if (!IPAddress.IsLoopback(address))
                throw new ArgumentException("The listener serves loopback addresses only.");
            Certificate = CreateCertificate();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.ConfigureKestrel(k => k.Listen(address, uri.Port, o => o.UseHttps(Certificate)));
            web = builder.Build();
            web.MapGet("/webhook/verify", () => Results.Text("OK"));
            web.Map("/webhook/{method}", (Func<HttpContext, string, Task>)HandleWebhook);
            web.Start();
            HttpsUrl = web.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            logger.Info($"HTTPS listener started at {HttpsUrl}.");
        }

        private async Task HandleWebhook(HttpContext context, string method)
        {
            HttpRequest request = context.Request;
            if (!Guid.TryParse(request.Query["vaultGuid"].ToString(), out Guid guid) || guid != Guid.Parse(Vault.GetGUID()) || !anonymousMethods.ContainsKey(method))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            AnonymousExtensionMethodResult result;
            try
            {
                result = CallAnonymousMethod(method, request.Method, request.Headers.Select(h => new KeyValuePair<string, string>(h.Key, h.Value.ToString())),
                    request.QueryString.Value?.TrimStart('?'), body.ToArray());
            }
            catch (Exception e)
            {
                logger.Error($"The anonymous extension method \"{method}\" failed: {e}");
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync(e.Message);
                return;
            }
            context.Response.StatusCode = result.OutputHttpStatusCode;
            if (result.OutputHttpHeadersValue != null)
                foreach (string name in result.OutputHttpHeadersValue.Names)
                    context.Response.Headers[name] = Convert.ToString(result.OutputHttpHeadersValue.get_Value(name));
            byte[] output = result.GetOutputBytes();
            if (output != null)
                await context.Response.Body.WriteAsync(output);
        }

        public void Dispose()
        {
            timer?.Dispose();
            if (Vault != null)
            {
                Vault.BeforeCheckInChanges -= OnBeforeCheckInChanges;
                Vault.ExtensionAuthenticationStored -= OnExtensionAuthenticationStored;
            }
            hosted?.TaskManager?.Unregister();
            if (web != null)
            {
                web.StopAsync().Wait();
                ((IDisposable)web).Dispose();
            }
        }

        private void OnBeforeCheckInChanges(Vault session, ObjVer objVer)
        {
            var env = new EventHandlerEnvironment
            {
                Vault = session, ObjVer = objVer, ObjVerEx = new ObjVerEx(session, objVer), CurrentUserSessionInfo = session.SessionInfo
            };
            foreach (MethodInfo m in beforeCheckInHandlers)
                Invoke(m, env);
        }

        // Stored credentials of this application are delivered back to it, as M-Files Server does on a start.
        private void OnExtensionAuthenticationStored(string appGuid, string authenticationData)
        {
            if (!Guid.TryParse(appGuid, out Guid guid) || guid != ApplicationDefinition.Guid)
                return;
            try { hosted.SetAuthenticationData(authenticationData); }
            catch (Exception e) { logger.Error($"SetAuthenticationData failed: {e}"); }
        }

        private object Invoke(MethodInfo m, EventHandlerEnvironment env)
        {
            try
            {
                return m.Invoke(Application, new object[] { env });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private RequestContext Context() => new RequestContext { Vault = Vault };

        private static X509Certificate2 CreateCertificate()
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
