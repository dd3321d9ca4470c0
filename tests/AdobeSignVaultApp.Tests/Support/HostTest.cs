using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using MFiles.VAF.Configuration.Logging;
using MFilesServer;
using Newtonsoft.Json.Linq;
using Xunit;

// The host program, the service and STUB_HOSTS are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdobeSignVaultApp.Tests.Support
{
    /// <summary>
    /// Starts the example host program (vault, application, HTTPS listener) and the Adobe Acrobat Sign stand-in service on
    /// free loopback ports for each test, and drives them with the host's typed commands.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Port 0 makes each test's HTTP and HTTPS listeners take free loopback ports.
        /// </summary>
        protected HostTest()
        {
            Program.Start("http://127.0.0.1:0", "https://127.0.0.1:0");
        }

        protected VaultApplication App => (VaultApplication)Program.Host.Application;

        protected MFilesAPI.Vault Vault => Program.Host.Vault;

        protected string ServiceUrl => Program.Service.Urls.First();

        protected static string Run(string line) => Program.Execute(line);

        // The length of the log file before this test's host started (field initializers run before the constructor).
        private readonly long logStart = File.Exists(LogManager.LogFilePath) ? new FileInfo(LogManager.LogFilePath).Length : 0;

        /// <summary>What the runtime and the application logged since this test began.</summary>
        protected string Log()
        {
            // FileShare.ReadWrite is needed because the logger keeps the file open for writing.
            // Starting at logStart skips earlier tests' output.
            using var stream = new FileStream(LogManager.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = logStart };
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>The example configuration as the host saved it at the start (partner URLs pointing at this test's service).</summary>
        protected JObject ExampleConfiguration() => JObject.Parse(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example", "configuration.json")).Replace("http://127.0.0.1:5080", ServiceUrl));

        /// <summary>Saves the example configuration with the given edit through the host's config command; returns the findings it printed.</summary>
        protected string Configure(Action<JObject> edit)
        {
            JObject configuration = ExampleConfiguration();
            edit(configuration);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, configuration.ToString());
            // The temporary file is deleted and due tasks are run even when the config command
            // throws.
            try { return Run($"config \"{file}\""); }
            finally
            {
                File.Delete(file);
                Program.Host.RunDueTasks(); // the configuration broadcast reloads the workflow maps
            }
        }

        /// <summary>Begins behind the licence check, once the start-up's licence check task (which refuses) has run.</summary>
        protected void BehindLicenceCheck()
        {
            // The refusing check runs first; setting the flag before it ran would let the check
            // overwrite it.
            Program.Host.RunDueTasks();
            App.IsLicenseValid = true;
        }

        /// <summary>Authenticates the common user as the given Adobe user and registers the webhook.</summary>
        protected static void SignIn(string email = "alice@example.com", bool registerWebhook = true)
        {
            // The authenticate command must come before signin, which completes that sign-in.
            Run("command cmdButtonCommand__Authenticate");
            Assert.Contains("Signed in", Run("signin " + email));
            if (registerWebhook)
            {
                Assert.Contains("registered successfully", Run("command cmdButtonCommand__CreateWebhook"));
            }
        }

        /// <summary>Calls one of the service's own control endpoints (a participant's or the sender's action in Adobe).</summary>
        protected string Control(string path)
        {
            using HttpClient http = new HttpClient();
            HttpResponseMessage response = http.PostAsync(ServiceUrl + "/control/" + path, null).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            // The service's reply is used as the assertion message, so a failure shows why the
            // control call was rejected.
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        /// <summary>Shows the object until the text appears (webhook events arrive in the background), at most 15 s.</summary>
        protected static string WaitFor(string objectId, string text)
        {
            string shown = Run("show " + objectId);
            // 75 tries 200 ms apart give the 15 s limit.
            for (int i = 0; i < 75 && !shown.Contains(text); i++)
            {
                System.Threading.Thread.Sleep(200);
                shown = Run("show " + objectId);
            }
            // Asserting after the loop makes a timeout fail with the last text that was shown.
            Assert.Contains(text, shown);
            return shown;
        }

        public void Dispose()
        {
            // The host is one per process, so each test stops it so that the next constructor can
            // start a new one.
            Program.Stop();
        }
    }
}
