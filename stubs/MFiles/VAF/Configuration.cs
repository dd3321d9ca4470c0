// Stand-in for M-Files' Vault Application Framework (not the real product): configuration attributes, MFIdentifier
// and its resolution against the vault metadata, validation findings, configuration storage and the licence manager base.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MFiles.VAF.Configuration.Domain;
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.Configuration
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonConfEditorAttribute : Attribute
    {
        public object DefaultValue { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public bool IsRequired { get; set; }
        public bool Hidden { get; set; }
        public string ShowWhen { get; set; }
    }

    public class JsonConfIntegerEditorAttribute : JsonConfEditorAttribute
    {
        public int Min { get; set; } = int.MinValue;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SecurityAttribute : Attribute
    {
        public enum UserLevel { Vault, VaultAdmin, SystemAdmin, SpecifiedRolesOnly, SpecifiedViewsExtensionMethodsAndRequestHandlers }
        public UserLevel ViewBy { get; set; }
        public UserLevel ChangeBy { get; set; }
        public bool IsPassword { get; set; }
    }

    /// <summary>Base of the attributes that tell what vault metadata an MFIdentifier refers to.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public abstract class MFMetadataAttribute : Attribute
    {
        public bool Required { get; set; }
        public bool AllowEmpty { get; set; }
        internal abstract string Kind { get; }
        // The id of the item with the alias (or, given as a number, with that id); -1 when there is none.
        internal abstract int Find(Vault vault, string aliasOrId);
        internal virtual string Check(Vault vault, int id) => null;
    }

    public class MFPropertyDefAttribute : MFMetadataAttribute
    {
        public MFDataType[] Datatypes { get; set; }
        internal override string Kind => "property definition";
        internal override int Find(Vault v, string aliasOrId) => v.PropertyDefOperations.GetPropertyDefIDByAlias(aliasOrId);
        internal override string Check(Vault v, int id)
        {
            MFDataType t = v.PropertyDefOperations.GetPropertyDef(id).DataType;
            return Datatypes == null || Datatypes.Length == 0 || Array.IndexOf(Datatypes, t) >= 0 ? null
                : $"The property definition {id} has the data type {t}; expected {string.Join(" or ", Datatypes)}.";
        }
    }

    public class MFWorkflowAttribute : MFMetadataAttribute
    {
        internal override string Kind => "workflow";
        internal override int Find(Vault v, string aliasOrId) => v.WorkflowOperations.GetWorkflowIDByAlias(aliasOrId);
    }

    public class MFStateAttribute : MFMetadataAttribute
    {
        internal override string Kind => "workflow state";
        internal override int Find(Vault v, string aliasOrId) => v.WorkflowOperations.GetWorkflowStateIDByAlias(aliasOrId);
    }

    public class MFStateTransitionAttribute : MFMetadataAttribute
    {
        internal override string Kind => "state transition";
        internal override int Find(Vault v, string aliasOrId) => v.WorkflowOperations.GetWorkflowStateTransitionIDByAlias(aliasOrId);
    }

    /// <summary>A reference to vault metadata by alias or id; in JSON a string (alias) or a number (id).</summary>
    [JsonConverter(typeof(MFIdentifierJsonConverter))]
    public class MFIdentifier
    {
        public MFIdentifier() { }
        public MFIdentifier(string alias) { Alias = alias; }
        public MFIdentifier(int id) { ID = id; }

        public int ID { get; set; } = -1;
        public string Alias { get; set; }
        public bool IsResolved { get; internal set; }

        public static implicit operator int(MFIdentifier identifier) => identifier?.ID ?? -1;
        public override string ToString() => string.IsNullOrEmpty(Alias) ? ID.ToString() : Alias;

        /// <summary>Resolves every MFIdentifier in the object graph (nested objects, lists) by the attribute on its member.</summary>
        internal static List<ValidationFinding> ResolveAll(Vault vault, object root)
        {
            var findings = new List<ValidationFinding>();
            Walk(vault, root, "", findings, new HashSet<object>(ReferenceEqualityComparer.Instance));
            return findings;
        }

        static void Walk(Vault vault, object obj, string path, List<ValidationFinding> findings, HashSet<object> seen)
        {
            if (!seen.Add(obj))
                return;
            foreach (MemberInfo m in obj.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                object value;
                if (m is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0) value = p.GetValue(obj);
                else if (m is FieldInfo f) value = f.GetValue(obj);
                else continue;
                string name = path + m.Name;
                MFMetadataAttribute attr = m.GetCustomAttribute<MFMetadataAttribute>();
                Type type = m is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)m).FieldType;
                if (type == typeof(MFIdentifier))
                    Resolve(vault, (MFIdentifier)value, attr, name, findings);
                else if (value is IEnumerable list && !(value is string))
                {
                    int i = 0;
                    foreach (object item in list)
                    {
                        string itemName = $"{name}[{i++}]";
                        if (item is MFIdentifier id) Resolve(vault, id, attr, itemName, findings);
                        else if (IsWalkable(item)) Walk(vault, item, itemName + ".", findings, seen);
                    }
                }
                else if (IsWalkable(value))
                    Walk(vault, value, name + ".", findings, seen);
            }
        }

        static bool IsWalkable(object v) =>
            v != null && !(v is string) && !v.GetType().IsPrimitive && !v.GetType().IsEnum && v.GetType().Namespace?.StartsWith("System") != true;

        static void Resolve(Vault vault, MFIdentifier id, MFMetadataAttribute attr, string path, List<ValidationFinding> findings)
        {
            if (attr == null)
                return;
            if (id == null || (string.IsNullOrEmpty(id.Alias) && id.ID < 0))
            {
                if (attr.Required && !attr.AllowEmpty)
                    findings.Add(new ValidationFinding(ValidationFindingType.Error, path, $"A {attr.Kind} is required."));
                return;
            }
            int found;
            try { found = attr.Find(vault, string.IsNullOrEmpty(id.Alias) ? id.ID.ToString() : id.Alias); }
            catch (Exception) { found = -1; }
            id.IsResolved = found >= 0;
            if (!id.IsResolved)
            {
                if (!string.IsNullOrEmpty(id.Alias)) id.ID = -1;
                findings.Add(new ValidationFinding(attr.Required ? ValidationFindingType.Error : ValidationFindingType.Warning, path,
                    $"The {attr.Kind} \"{id}\" was not found in the vault."));
                return;
            }
            id.ID = found;
            string error = attr.Check(vault, found);
            if (error != null)
                findings.Add(new ValidationFinding(ValidationFindingType.Error, path, error));
        }
    }

    public sealed class MFIdentifierJsonConverter : JsonConverter<MFIdentifier>
    {
        public override MFIdentifier ReadJson(JsonReader reader, Type objectType, MFIdentifier existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null: return null;
                case JsonToken.Integer: return new MFIdentifier(Convert.ToInt32(reader.Value));
                case JsonToken.String:
                    string alias = ((string)reader.Value).Trim();
                    return alias.Length == 0 ? null : new MFIdentifier(alias);
                default: throw new JsonSerializationException($"An MFIdentifier is a string alias or a number id (path {reader.Path}).");
            }
        }

        public override void WriteJson(JsonWriter writer, MFIdentifier value, JsonSerializer serializer)
        {
            if (string.IsNullOrEmpty(value.Alias)) writer.WriteValue(value.ID);
            else writer.WriteValue(value.Alias);
        }
    }

    public enum ValidationFindingType { Info, Warning, Error }

    public class ValidationFinding
    {
        public ValidationFinding(ValidationFindingType type, string path, string message)
        {
            Type = type;
            Path = path;
            Message = message;
        }

        public ValidationFindingType Type { get; }
        public string Path { get; }
        public string Message { get; }
        public override string ToString() => $"{Type}: {Path}: {Message}";
    }

    /// <summary>Keeps the configuration JSON in the vault's named value storage (MFConfigurationValue, namespace, key).</summary>
    public class SecureConfigurationManager<TConfig> where TConfig : class, new()
    {
        private readonly NamedValueKeySource source;

        public SecureConfigurationManager(string configurationNamespace, string key, SecurityAttribute.UserLevel userLevel, object options)
        {
            source = new NamedValueKeySource { Namespace = configurationNamespace, Key = key, Type = MFNamedValueType.MFConfigurationValue };
        }

        public void SaveJson(Vault vault, string json) => source.SaveValue(vault, json);

        /// <summary>The stored configuration, or a new default one when none is stored.</summary>
        public TConfig Load(Vault vault) => Parse(source.ReadValue(vault));

        public static TConfig Parse(string json) =>
            string.IsNullOrWhiteSpace(json) ? new TConfig() : JsonConvert.DeserializeObject<TConfig>(json) ?? new TConfig();
    }

    /// <summary>The text of an installed licence.</summary>
    public class LicenseContent
    {
        public LicenseContent(string text) { Text = text; }
        public string Text { get; }
        public override string ToString() => "The licence server refused this licence.\n" + Text;
    }

    /// <summary>
    /// Licence manager base. The stand-in licence server always refuses: with no licence the status is not installed,
    /// after any licence text is loaded it is invalid. Never trial, grace period or valid.
    /// </summary>
    public abstract class LicenseManagerBase
    {
        protected LicenseContent Content { get; private set; }
        public MFApplicationLicenseStatus LicenseStatus { get; private set; } = MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled;

        public void Load(string licenseText, Vault vault, bool throwOnError)
        {
            Content = string.IsNullOrWhiteSpace(licenseText) ? null : new LicenseContent(licenseText);
            Evaluate(vault, throwOnError);
        }

        public void Evaluate(Vault vault, bool throwOnError)
        {
            LicenseStatus = Content == null ? MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled
                : MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid;
        }
    }
}

namespace MFiles.VAF.Configuration.Domain
{
    /// <summary>One value in the vault's named value storage.</summary>
    public class NamedValueKeySource
    {
        public string Namespace { get; set; }
        public string Key { get; set; }
        public MFNamedValueType Type { get; set; }

        public void SaveValue(Vault vault, string value)
        {
            NamedValues values = vault.NamedValueStorageOperations.GetNamedValues(Type, Namespace);
            values.set_Value(Key, value);
            vault.NamedValueStorageOperations.SetNamedValues(Type, Namespace, values);
        }

        public string ReadValue(Vault vault)
        {
            NamedValues values = vault.NamedValueStorageOperations.GetNamedValues(Type, Namespace);
            return values.Names.Any(n => string.Equals(n, Key, StringComparison.OrdinalIgnoreCase)) ? Convert.ToString(values.get_Value(Key)) : null;
        }
    }

    /// <summary>An authentication the admin client is asked to carry out (e.g. OAuth).</summary>
    public class AuthenticationRequest
    {
        public string AccountIdentifier { get; set; }
        public string RepositoryId { get; set; }
        public string Name { get; set; }
        public string AssemblyName { get; set; }
        public bool IsDefault { get; set; }
        public bool IsScopeIndependent { get; set; }
        public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
    }
}

namespace MFiles.VAF.Configuration.Domain.ClientDirective
{
    /// <summary>An instruction to the admin client, returned by a dashboard command.</summary>
    public abstract class DirectiveBase { }

    public class AuthenticateUser : DirectiveBase
    {
        public List<AuthenticationRequest> AuthenticationOptions { get; } = new List<AuthenticationRequest>();
    }
}

namespace MFiles.VAF.Configuration.Interfaces.Domain
{
    public interface ICommandLocation { }

    public interface IConfigurationRequestContext
    {
        Vault Vault { get; }
    }
}

namespace MFiles.VAF.Configuration.AdminConfigurations
{
    using MFiles.VAF.Configuration.Domain.ClientDirective;
    using MFiles.VAF.Configuration.Interfaces.Domain;

    public class DomainMenuCommandLocation : ICommandLocation { }

    public class CustomDomainCommand
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public bool Blocking { get; set; }
        public string ConfirmMessage { get; set; }
        public List<ICommandLocation> Locations { get; set; } = new List<ICommandLocation>();
        public Action<IConfigurationRequestContext, ClientOperations> Execute { get; set; }
    }

    /// <summary>What a command asks the admin client to do: messages to show, dashboard refresh, directives.</summary>
    public class ClientOperations
    {
        public List<string> Messages { get; } = new List<string>();
        public bool RefreshRequested { get; private set; }
        public List<DirectiveBase> Directives { get; } = new List<DirectiveBase>();
        public void ShowMessage(string message) => Messages.Add(message);
        public void RefreshDashboard() => RefreshRequested = true;
    }
}
