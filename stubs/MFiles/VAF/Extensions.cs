// Stand-in for M-Files' VAF Extensions (not the real product): the configurable vault application base class that the
// host (MFiles.VAF.Hosting.VaultApplicationHost) starts and calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain.Dashboards;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Hosting;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.Extensions.Configuration
{
    [DataContract]
    public class ConfigurationBase { }
}

namespace MFiles.VAF.Extensions
{
    public abstract class ConfigurableVaultApplicationBase<TConfig> : VaultApplicationBase, IHostedApplication where TConfig : class, new()
    {
        public TConfig Configuration { get; set; }
        public LicenseManagerBase License { get; set; }
        public TaskManager TaskManager { get; protected set; }
        protected string AuthenticationData { get; private set; }

        protected virtual SecureConfigurationManager<TConfig> GetConfigurationManager() =>
            new SecureConfigurationManager<TConfig>(GetType().FullName, "configuration", SecurityAttribute.UserLevel.VaultAdmin, null);

        /// <summary>Reads the stored configuration (a default one when none is stored) and resolves its MFIdentifiers.</summary>
        protected TConfig LoadConfiguration(Vault vault, bool forceReload)
        {
            TConfig config = GetConfigurationManager().Load(vault);
            MFIdentifier.ResolveAll(vault, config);
            return config;
        }

        /// <summary>True when the current configuration has no Error finding; the result and the errors are logged.</summary>
        public bool IsValid(Vault vault)
        {
            List<ValidationFinding> errors = Validate(vault, Configuration).Where(f => f.Type == ValidationFindingType.Error).ToList();
            LogManager.GetLogger(GetType()).Info($"The configuration is {(errors.Count == 0 ? "valid." : "not valid: " + string.Join(" ", errors.Select(e => e.Message)))}");
            return errors.Count == 0;
        }

        protected virtual IEnumerable<ValidationFinding> CustomValidation(Vault vault, TConfig config) => Enumerable.Empty<ValidationFinding>();

        protected virtual void OnConfigurationUpdated(TConfig oldConfiguration, bool updateExternals) { }

        protected virtual void InitializeTaskManager() => TaskManager = new TaskManager(this, PermanentVault);

        public virtual string GetDashboardContent(IConfigurationRequestContext context)
        {
            var panel = new DashboardPanel { Title = GetType().Name };
            panel.SetInnerContent(IsValid(PermanentVault) ? "The configuration is valid." : "The configuration is not valid.");
            return DashboardHelper.ToXmlString(new[] { panel }, false);
        }

        public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context) => new List<CustomDomainCommand>();

        public virtual void SetAuthenticationData(string authenticationData) => AuthenticationData = authenticationData;

        public virtual void SetApplicationLicense(string license) => License?.Load(license, PermanentVault, false);

        /// <summary>Resolves the configuration's MFIdentifiers again against the (changed) metadata.</summary>
        protected void ReinitializeMetadataStructureCache(Vault vault) => MFIdentifier.ResolveAll(vault, Configuration);

        /// <summary>Anonymous extension methods came with M-Files 22.11 (November '22).</summary>
        public bool AnonymousExtensionMethodsSupported(Vault vault)
        {
            MFilesVersion v = vault.GetServerVersionOfVault();
            return v.Major > 22 || (v.Major == 22 && v.Minor >= 11);
        }

        /// <summary>Identifier findings and the whole CustomValidation; an exception in it becomes an Error finding.</summary>
        private List<ValidationFinding> Validate(Vault vault, TConfig config)
        {
            List<ValidationFinding> findings = MFIdentifier.ResolveAll(vault, config);
            try
            {
                findings.AddRange(CustomValidation(vault, config) ?? Enumerable.Empty<ValidationFinding>());
            }
            catch (Exception e)
            {
                findings.Add(new ValidationFinding(ValidationFindingType.Error, "", "The validation failed: " + e.Message));
            }
            return findings;
        }

        TaskManager IHostedApplication.TaskManager => TaskManager;

        void IHostedApplication.Start(Vault vault)
        {
            PermanentVault = vault;
            Configuration = LoadConfiguration(vault, true);
            InitializeApplication(vault);
            StartApplication();
            InitializeTaskManager();
        }

        IList<ValidationFinding> IHostedApplication.SaveConfiguration(string json)
        {
            TConfig config;
            try
            {
                config = SecureConfigurationManager<TConfig>.Parse(json);
            }
            catch (JsonException e)
            {
                return new List<ValidationFinding> { new ValidationFinding(ValidationFindingType.Error, "", "The configuration is not valid JSON: " + e.Message) };
            }
            List<ValidationFinding> findings = Validate(PermanentVault, config);
            GetConfigurationManager().SaveJson(PermanentVault, json);
            TConfig old = Configuration;
            Configuration = config;
            OnConfigurationUpdated(old, true);
            return findings;
        }
    }
}
