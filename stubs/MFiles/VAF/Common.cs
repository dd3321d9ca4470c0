// Stand-in for M-Files' Vault Application Framework (not the real product): the application base class, the handler
// attributes, the event handler environment, ObjVerEx, anonymous method results and the application definition.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;

namespace MFiles.VAF
{
    public abstract class VaultApplicationBase
    {
        /// <summary>The server's own session to the vault.</summary>
        public Vault PermanentVault { get; protected internal set; }

        protected internal virtual void InitializeApplication(Vault vault) { }
        protected internal virtual void StartApplication() { }
    }
}

namespace MFiles.VAF.Common
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventHandlerAttribute : Attribute
    {
        public EventHandlerAttribute(MFEventHandlerType eventType) { EventType = eventType; }
        public MFEventHandlerType EventType { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class VaultExtensionMethodAttribute : Attribute
    {
        public VaultExtensionMethodAttribute(string name) { Name = name; }
        public string Name { get; }
        public MFVaultAccess RequiredVaultAccess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class VaultAnonymousExtensionMethodAttribute : Attribute
    {
        public VaultAnonymousExtensionMethodAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>What an event handler or extension method is called with.</summary>
    public class EventHandlerEnvironment
    {
        public Vault Vault { get; set; }
        public ObjVer ObjVer { get; set; }
        public ObjVerEx ObjVerEx { get; set; }
        public SessionInfo CurrentUserSessionInfo { get; set; }
        public string Input { get; set; }
        public byte[] InputBytes { get; set; }
        public NamedValues InputHttpHeaders { get; set; }
        public string InputHttpMethod { get; set; }
        public string InputQueryString { get; set; }
    }

    /// <summary>An object version with its vault, read from the vault when asked.</summary>
    public class ObjVerEx
    {
        private ObjectVersionAndProperties info;

        public ObjVerEx(Vault vault, ObjVer objVer)
        {
            Vault = vault;
            ObjVer = objVer;
        }

        public Vault Vault { get; }
        public ObjVer ObjVer { get; }
        public ObjectVersionAndProperties Info => info ??= Vault.ObjectOperations.GetObjectVersionAndProperties(ObjVer, false);
        public PropertyValues Properties => Info.Properties;
        public string Title => Info.VersionData.Title;
        public int Class => Info.VersionData.Class;

        /// <summary>The version before this one, or null for the first version.</summary>
        public ObjVerEx PreviousVersion
        {
            get
            {
                if (ObjVer.Version <= 1)
                    return null;
                var previous = new ObjVer();
                previous.SetIDs(ObjVer.Type, ObjVer.ID, ObjVer.Version - 1);
                return new ObjVerEx(Vault, previous);
            }
        }
    }

    /// <summary>The HTTP answer of an anonymous extension method.</summary>
    public class AnonymousExtensionMethodResult
    {
        public int OutputHttpStatusCode { get; set; } = 200;
        public NamedValues OutputHttpHeadersValue { get; set; }
        public byte[] OutputBytesValue { get; set; }
        public byte[] GetOutputBytes() => OutputBytesValue;
    }

    /// <summary>
    /// The application definition: appdef.xml next to the application assembly (set by the host), in the base or in the
    /// current directory. Format: &lt;application&gt;&lt;guid&gt;{...}&lt;/guid&gt;&lt;name&gt;...&lt;/name&gt;&lt;version&gt;...&lt;/version&gt;&lt;/application&gt;.
    /// </summary>
    public static class ApplicationDefinition
    {
        private static Guid? guid;
        private static string directory;

        internal static string Directory
        {
            get => directory;
            set { directory = value; guid = null; }
        }

        public static Guid Guid => guid ??= Read();

        private static Guid Read()
        {
            foreach (string dir in new[] { Directory, AppContext.BaseDirectory, Environment.CurrentDirectory })
            {
                string path = dir == null ? null : Path.Combine(dir, "appdef.xml");
                if (File.Exists(path))
                    return Guid.Parse(XDocument.Load(path).Root.Elements().First(e => e.Name.LocalName == "guid").Value.Trim());
            }
            throw new FileNotFoundException("appdef.xml was found neither next to the application nor in the base or current directory.");
        }
    }

    public static class SysUtils
    {
        public static void ReportInfoToEventLog(string message) => LogManager.GetLogger(typeof(SysUtils)).Info($"{message}");
    }

    public static class PropertyValuesExtensions
    {
        public static bool TryGetProperty(this PropertyValues values, int propertyDef, out PropertyValue value)
        {
            value = values.SearchForPropertyEx(propertyDef, true);
            return value != null;
        }
    }
}
