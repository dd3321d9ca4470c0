// Stand-in for M-Files Server and M-Files Admin (not the real product): the example host program. It builds a vault from
// the example vault file, saves the example configuration, installs and starts the vault application with its HTTPS
// listener, starts the Adobe Acrobat Sign stand-in service, and then takes typed commands from standard input, one per
// line, as an administrator and the vault's users would act. Type "help" for the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using IO.Swagger.Client;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFiles.VAF.Hosting;
using MFilesAPI;

namespace MFilesServer
{
    public static class Program
    {
        const string Usage = "commands: dashboard | command <id> | signin <adobe user email> | config <file> | license <file> | objects | " +
            "show <object id> | add <title> <file[,file]> [<property alias>=<value>]... | transition <object id> <transition alias> <account> | " +
            "call <method> [input] | quit";

        // The Document class of the example vault.
        const int DocumentClass = 1;

                static AuthenticationRequest pendingSignIn;

        // STUB_HOSTS as the process got it; when it is not set, the addresses this host binds are used.
        static readonly string GivenStubHosts = Environment.GetEnvironmentVariable("STUB_HOSTS");

        public static VaultApplicationHost Host { get; private set; }
        public static Microsoft.AspNetCore.Builder.WebApplication Service { get; private set; }

        public static int Main(string[] args)
        {
            Start();
            Console.WriteLine($"Vault \"{Host.Vault.Name}\" {Host.Vault.GetGUID()} is running. {Usage}");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine(Execute(line));
            }
            Stop();
            return 0;
        }

        /// <summary>Starts the Adobe Acrobat Sign stand-in service and the vault with the application; port 0 takes a free port.</summary>
        public static void Start(string serviceUrl = "http://127.0.0.1:5080", string httpsUrl = "https://127.0.0.1:8443")
        {
            string example = Path.Combine(AppContext.BaseDirectory, "example");
            Service = AdobeSignService.AdobeSignServiceApp.Start(serviceUrl);
            serviceUrl = Service.Urls.First();
            Vault vault = Vault.LoadFromFile(Path.Combine(example, "vault.json"));
            new NamedValueKeySource { Namespace = "AdobeSignVaultApp", Key = "Config", Type = MFNamedValueType.MFConfigurationValue }
                .SaveValue(vault, File.ReadAllText(Path.Combine(example, "configuration.json")).Replace("http://127.0.0.1:5080", serviceUrl));
            Host = new VaultApplicationHost();
            Host.Start(new AdobeSignVaultApp.VaultApplication(), vault);
            Host.StartHttpsListener(httpsUrl);
            Environment.SetEnvironmentVariable("STUB_HOSTS", !string.IsNullOrEmpty(GivenStubHosts) ? GivenStubHosts : $"api.echosign.com={serviceUrl};tenant.signing-service.example={serviceUrl};" +
                $"webhook-handler.example={serviceUrl};vault.example={Host.HttpsUrl}");
            pendingSignIn = null;
        }

        public static void Stop()
        {
            Host.Dispose();
            Service.StopAsync().Wait();
        }

        /// <summary>Runs one typed command and returns what it shows.</summary>
        public static string Execute(string line)
        {
            List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            try
            {
                return words.Count == 0 ? "" : Run(words[0], words.Skip(1).ToList());
            }
            catch (Exception e)
            {
                // The message the code gave, out of the wrappers of tasks and reflection.
                while ((e is AggregateException || e is System.Reflection.TargetInvocationException) && e.InnerException != null) e = e.InnerException;
                return $"{words[0]} failed: {e.Message}";
            }
        }

        static string Run(string command, List<string> a)
        {
            Vault vault = Host.Vault;
            switch (command)
            {
                case "dashboard":
                    return Regex.Replace(Regex.Replace(Host.GetDashboard(), "<br ?/?>|</p>|</div>|</h\\d>|</li>", "\n"), "<[^>]+>", " ").Replace("&nbsp;", " ");
                case "command" when a.Count == 1:
                    return RunCommand(a[0]);
                case "signin" when a.Count == 1:
                    return SignIn(a[0]);
                case "config" when a.Count == 1:
                    return string.Join("\n", Host.SaveConfiguration(File.ReadAllText(a[0])).Select(f => $"{f.Type}: {f.Message}").DefaultIfEmpty("No findings."));
                case "license" when a.Count == 1:
                    Host.InstallLicense(File.ReadAllText(a[0]));
                    return $"License status: {((AdobeSignVaultApp.VaultApplication)Host.Application).License.LicenseStatus}.";
                case "objects":
                    return string.Join("\n", vault.ObjectSearchOperations.SearchForObjectsByConditions(new SearchConditions(), MFSearchFlags.MFSearchFlagNone, false)
                        .Select(o => $"{o.ObjVer.Type}-{o.ObjVer.ID} v{o.ObjVer.Version} {o.Title}"));
                case "show" when a.Count == 1:
                    return Show(Object(a[0]));
                case "add" when a.Count >= 2:
                    return Show(Add(a[0], a[1].Split(','), a.Skip(2)).ObjVer.ObjID);
                case "transition" when a.Count == 3:
                    vault.LogIn(a[2]).MakeStateTransition(Object(a[0]), vault.WorkflowOperations.GetWorkflowStateTransitionIDByAlias(a[1]));
                    return Show(Object(a[0]));
                case "call" when a.Count >= 1:
                    return Host.CallExtensionMethod(a[0], a.Count > 1 ? a[1] : "", null);
                default:
                    return Usage;
            }
        }

        static string RunCommand(string id)
        {
            CommandResult result = Host.RunCommand(id);
            pendingSignIn = result.Directives.OfType<AuthenticateUser>().SelectMany(d => d.AuthenticationOptions).LastOrDefault() ?? pendingSignIn;
            return string.Join("\n", result.Messages
                .Concat(result.Directives.OfType<AuthenticateUser>().SelectMany(d => d.AuthenticationOptions)
                    .Select(o => "Sign-in requested: " + string.Join(", ", o.Configuration.Select(c => c.Key + "=" + c.Value))))
                .Append(result.RefreshRequested ? "Dashboard refreshed." : "Done."));
        }

        /// <summary>Signs in to Adobe in the browser as the given user and hands the authentication data to the vault, as M-Files Admin and Server do.</summary>
        static string SignIn(string email)
        {
            if (pendingSignIn == null)
            {
                return "Run the Authenticate command first.";
            }
            Dictionary<string, string> c = pendingSignIn.Configuration;
            string url = StubHosts.Map(c["AuthorizationEndpoint"]) + "?response_type=code&client_id=" + Uri.EscapeDataString(c.GetValueOrDefault("ClientID", "")) +
                "&redirect_uri=" + Uri.EscapeDataString(c["RedirectUri"]) + "&scope=" + Uri.EscapeDataString(c["Scope"]) + "&login_email=" + Uri.EscapeDataString(email);
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // This stub signs in without Adobe's sign-in page: it sends one GET to the
            // authorization endpoint with login_email naming the user and no password, does not
            // follow redirects, and reads the code from the Location header, whereas in M-Files
            // Admin the administrator signs in on the provider's page in a browser window.
            HttpResponseMessage response = http.GetAsync(url).Result;
            if (response.Headers.Location == null)
            {
                return $"Sign-in refused: {(int)response.StatusCode} {response.Content.ReadAsStringAsync().Result}";
            }
            var query = HttpUtility.ParseQueryString(response.Headers.Location.Query);
            NamedValues data = new NamedValuesClass();
            data.set_Value("RefreshToken", "");
            data.set_Value("AuthorizationToken", query["code"]);
            data.set_Value("AdditionalQueryParamValues", Newtonsoft.Json.JsonConvert.SerializeObject(new { api_access_point = query["api_access_point"], web_access_point = query["web_access_point"] }));
            Host.Vault.ExtensionAuthenticationOperations.StoreExtensionAuthenticationSpecialCredentials(MFExtensionAuthenticationSpecialUserType.MFExtensionAuthenticationSpecialUserCommon,
                pendingSignIn.RepositoryId.Trim('{', '}'), new ExtensionAuthenticationResponseClass { ConfigurationName = pendingSignIn.Name, AuthenticationData = data });
            pendingSignIn = null;
            return $"Signed in to Adobe Acrobat Sign as {email}.";
        }

        static ObjID Object(string id) => new ObjID { Type = 0, ID = int.Parse(id) };

        static ObjectVersionAndProperties Add(string title, IEnumerable<string> files, IEnumerable<string> properties)
        {
            Vault vault = Host.Vault;
            PropertyValues values = new PropertyValues();
            void Set(int def, object value) => values.Add(-1, new PropertyValue { PropertyDef = def, TypedValue = { Value = value } });
            Set(0, title);
            Set(100, DocumentClass);
            foreach (string[] p in properties.Select(p => p.Split('=', 2)))
            {
                Set(vault.PropertyDefOperations.GetPropertyDefIDByAlias(p[0]), Regex.IsMatch(p[1], "^\\d+(,\\d+)+$") ? p[1].Split(',').Select(int.Parse).ToArray() : p[1]);
            }
            SourceObjectFiles sources = new SourceObjectFiles();
            foreach (string file in files)
            {
                sources.AddFile(Path.GetFileNameWithoutExtension(file), Path.GetExtension(file).TrimStart('.'), file);
            }
            return vault.ObjectOperations.CreateNewObjectEx(0, values, sources, false);
        }

        static string Show(ObjID id)
        {
            Vault vault = Host.Vault;
            ObjectVersionAndProperties o = vault.ObjectOperations.GetObjectVersionAndProperties(new ObjVer { Type = id.Type, ID = id.ID, Version = -1 });
            return $"{id.Type}-{id.ID} version {o.ObjVer.Version}\n" +
                string.Join("\n", o.Properties.Where(p => !p.TypedValue.IsNULL()).Select(p => $"  {vault.PropertyDefOperations.GetPropertyDef(p.PropertyDef).Name}: {p.TypedValue.DisplayValue}")) +
                "\n" + string.Join("\n", vault.ObjectFileOperations.GetFiles(o.ObjVer).Select(f => $"  file {f.ID}: {f.Title}.{f.Extension} ({f.LogicalSize} bytes)"));
        }
    }
}
