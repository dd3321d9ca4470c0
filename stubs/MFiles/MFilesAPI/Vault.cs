// Stand-in for M-Files' MFilesAPI (not the real product): the in-memory vault, its sessions and the in-process server.
// One VaultStore holds a vault's data; every Vault object is a session on a store (the loaded one is the server's own).
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    /// <summary>
    /// Keeps a vault entirely in memory. VaultStore holds the object types, property definitions,
    /// classes, workflows, accounts, objects with their versions and files, named values and event
    /// handlers, and every Vault built on it is a session that shares that store and its Sync lock.
    /// LoadFromFile builds a store through VaultLoader, replaces any registered store with the same
    /// GUID in the static list, and returns a session for the server user (-102). LogIn and
    /// MFilesServerApplication.LogInToVaultAdministrative reach the same stores. Property values
    /// are converted to their definition's data type, with lookup names filled in, before they are
    /// stored. MakeStateTransition checks the transition against the latest version's workflow and
    /// state, then checks out, sets State and State transition, and checks in, undoing the
    /// check-out if setting the properties fails.
    /// </summary>
    internal class StoredFile
    {
        public int ID, Version;
        public string Title, Extension, Guid;
        public DateTime ChangeTimeUtc;
        public byte[] Content;
        public ObjectFile ToObjectFile() => new ObjectFile
        {
            ID = ID, Version = Version, Title = Title, Extension = Extension, FileGUID = Guid,
            ChangeTimeUtc = ChangeTimeUtc, LogicalSize = Content.LongLength
        };
    }

    internal class StoredVersion
    {
        public int Version;
        public PropertyValues Props = new PropertyValues();
        public List<StoredFile> Files = new List<StoredFile>();
    }

    internal class StoredObject
    {
        public int Type, ID, CheckedOutTo;
        public List<StoredVersion> Versions = new List<StoredVersion>();
        public StoredVersion CheckedOut;
    }

    internal class VaultStore
    {
        internal static readonly List<VaultStore> All = new List<VaultStore>();
        internal readonly object Sync = new object();
        internal string Guid, Name;
        internal MFilesVersion ServerVersion = new MFilesVersion();
        internal readonly Dictionary<int, ObjType> ObjectTypes = new Dictionary<int, ObjType>();
        internal readonly Dictionary<int, PropertyDef> PropertyDefs = new Dictionary<int, PropertyDef>();
        internal readonly Dictionary<int, ObjectClass> Classes = new Dictionary<int, ObjectClass>();
        internal readonly Dictionary<int, WorkflowAdmin> Workflows = new Dictionary<int, WorkflowAdmin>();
        internal readonly List<LoginAccount> Accounts = new List<LoginAccount>();
        internal readonly Dictionary<(int, int), StoredObject> Objects = new Dictionary<(int, int), StoredObject>();
        internal readonly Dictionary<(MFNamedValueType, string), NamedValues> Named = new Dictionary<(MFNamedValueType, string), NamedValues>();
        internal readonly Dictionary<string, string> Credentials = new Dictionary<string, string>();
        internal readonly List<CustomNotification> Notifications = new List<CustomNotification>();
        internal readonly List<string> InstalledApplications = new List<string>();
        internal int NextFileID = 1;
        internal Action<Vault, ObjVer> BeforeCheckIn;
        internal Action<string, string> ExtensionAuthenticationStored;
        internal Action<string> CustomNotificationSent;

        internal const int ServerUserID = -102;

        internal StoredObject Obj(int type, int id) =>
            Objects.TryGetValue((type, id), out var o) ? o : throw new InvalidOperationException($"Not found: object {type}-{id}.");

        /// <summary>The given version; -1 is the latest: the session's own check-out (or a new object's first version), else the latest checked-in version.</summary>
        internal StoredVersion Ver(StoredObject o, int version, int userID)
        {
            if (version == -1)
                return o.CheckedOut != null && (o.CheckedOutTo == userID || o.Versions.Count == 0) ? o.CheckedOut : o.Versions[^1];
            if (o.CheckedOut?.Version == version) return o.CheckedOut;
            return o.Versions.Find(v => v.Version == version) ?? throw new InvalidOperationException($"Not found: object version {o.Type}-{o.ID}-{version}.");
        }

        /// <summary>The checked-out version that objVer names; changes are allowed only there.</summary>
        internal StoredVersion CheckedOut(ObjVer objVer)
        {
            var o = Obj(objVer.Type, objVer.ID);
            if (o.CheckedOut == null || (objVer.Version != -1 && objVer.Version != o.CheckedOut.Version))
                throw new InvalidOperationException($"The object {objVer.Type}-{objVer.ID}-{objVer.Version} is not checked out.");
            return o.CheckedOut;
        }

        internal string UserName(int userID) => userID == ServerUserID ? "(M-Files Server)" :
            Accounts.Find(a => a.UserID == userID) is LoginAccount a ? a.FullName ?? a.UserName ?? a.AccountName : userID.ToString();

        internal string LookupName(int propertyDef, int item)
        {
            switch (propertyDef)
            {
                case 38: return Workflows.TryGetValue(item, out var w) ? w.Workflow.Name : "";
                case 39: return Workflows.Values.SelectMany(x => x.States).FirstOrDefault(s => s.ID == item)?.Name ?? "";
                case 99: return Workflows.Values.SelectMany(x => x.StateTransitions).FirstOrDefault(s => s.ID == item)?.Name ?? "";
                case 100: return Classes.TryGetValue(item, out var c) ? c.Name : "";
                case 23: case 25: return UserName(item);
            }
            var def = PropertyDefs.GetValueOrDefault(propertyDef);
            return def != null && Objects.TryGetValue((def.ValueList, item), out var o) ? Title(Ver(o, -1, 0)) : "";
        }

        internal static string Title(StoredVersion v) => v.Props.GetProperty(0)?.TypedValue.DisplayValue ?? "";

        /// <summary>A copy of the value in the property definition's data type, lookups with their object type and name.</summary>
        internal PropertyValue Normalize(PropertyValue pv)
        {
            var def = PropertyDefs.GetValueOrDefault(pv.PropertyDef) ?? throw new InvalidOperationException($"Not found: property definition {pv.PropertyDef}.");
            var r = new PropertyValue { PropertyDef = def.ID };
            r.TypedValue.SetValue(def.DataType, pv.TypedValue?.IsNULL() != false ? null : pv.TypedValue.Value);
            var lookups = r.TypedValue.Value is Lookup one ? new[] { one } : (r.TypedValue.Value as Lookups)?.ToArray() ?? new Lookup[0];
            foreach (var l in lookups)
            {
                l.ObjectType = def.ValueList;
                if (string.IsNullOrEmpty(l.DisplayValue)) l.DisplayValue = LookupName(def.ID, l.Item);
            }
            return r;
        }

        internal void Set(StoredVersion v, PropertyValue pv)
        {
            var n = Normalize(pv);
            int i = v.Props.IndexOf(n.PropertyDef);
            if (i == -1) v.Props.Add(-1, n); else v.Props[i] = n;
        }

        internal void Set(StoredVersion v, int propertyDef, object value)
        {
            var pv = new PropertyValue { PropertyDef = propertyDef };
            pv.TypedValue.Value = value;
            Set(v, pv);
        }

        internal StoredFile NewFile(string title, string extension, byte[] content) => new StoredFile
        {
            ID = NextFileID++, Version = 1, Title = title, Extension = extension ?? "", Content = content,
            Guid = System.Guid.NewGuid().ToString("B").ToUpperInvariant(), ChangeTimeUtc = DateTime.UtcNow
        };

        internal ObjectVersion ToObjectVersion(StoredObject o, StoredVersion v)
        {
            var files = new ObjectFiles();
            foreach (var f in v.Files) files.Add(-1, f.ToObjectFile());
            return new ObjectVersion
            {
                ObjVer = new ObjVer { Type = o.Type, ID = o.ID, Version = v.Version },
                Title = Title(v), Class = v.Props.GetProperty(100)?.TypedValue.GetLookupID() ?? -1, Files = files,
                SingleFile = v.Props.GetProperty(22)?.TypedValue.Value as bool? ?? false,
                ObjectCheckedOut = o.CheckedOut != null, CheckedOutToUserName = o.CheckedOut != null ? UserName(o.CheckedOutTo) : ""
            };
        }

        internal ObjectVersionAndProperties ToOVAP(Vault session, StoredObject o, StoredVersion v)
        {
            var ov = ToObjectVersion(o, v);
            return new ObjectVersionAndProperties { ObjVer = ov.ObjVer, VersionData = ov, Properties = v.Props.Clone(), Vault = session };
        }
    }

    /// <summary>A session on an in-memory vault. The vault that LoadFromFile returns is the server's own session.</summary>
    public class Vault
    {
        internal readonly VaultStore S;

        internal Vault(VaultStore store, SessionInfo session)
        {
            S = store;
            SessionInfo = session;
            ObjectOperations = new ObjectOperations(this);
            ObjectPropertyOperations = new ObjectPropertyOperations(this);
            ObjectFileOperations = new ObjectFileOperations(this);
            ObjectSearchOperations = new ObjectSearchOperations(this);
            PropertyDefOperations = new PropertyDefOperations(this);
            ClassOperations = new ClassOperations(this);
            WorkflowOperations = new WorkflowOperations(this);
            LoginAccountOperations = new LoginAccountOperations(() => new[] { S });
            NamedValueStorageOperations = new NamedValueStorageOperations(this);
            ExtensionAuthenticationOperations = new ExtensionAuthenticationOperations(this);
            NotificationOperations = new NotificationOperations(this);
            CustomApplicationManagementOperations = new CustomApplicationManagementOperations(this);
        }

        /// <summary>Builds a vault from a vault structure file (format: VaultLoader.cs) and registers it with the in-process server
        /// (in place of an earlier one with the same GUID).</summary>
        public static Vault LoadFromFile(string path)
        {
            var store = VaultLoader.Load(path);
            lock (VaultStore.All)
            {
                VaultStore.All.RemoveAll(x => string.Equals(x.Guid, store.Guid, StringComparison.OrdinalIgnoreCase));
                VaultStore.All.Add(store);
            }
            return ServerSession(store);
        }

        internal static Vault ServerSession(VaultStore s) =>
            new Vault(s, new SessionInfo { AccountName = "(M-Files Server)", UserID = VaultStore.ServerUserID });

        /// <summary>A session of the login account on the same vault.</summary>
        public Vault LogIn(string accountName)
        {
            LoginAccount a;
            lock (S.Sync) a = S.Accounts.Find(x => string.Equals(x.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
            if (a == null) throw new InvalidOperationException($"Login account \"{accountName}\" not found.");
            return new Vault(S, new SessionInfo { AccountName = a.AccountName, UserID = a.UserID });
        }

        public SessionInfo SessionInfo { get; }
        public string Name => S.Name;
        public string GetGUID() => S.Guid;
        /// <summary>
        /// Always 1 in this stub, unlike M-Files, where the value follows the vault's current
        /// metadata structure version.
        /// </summary>
        public int GetMetadataStructureVersionID() => 1;
        public MFilesVersion GetServerVersionOfVault()
        {
            var v = S.ServerVersion;
            return new MFilesVersion { Major = v.Major, Minor = v.Minor, Build = v.Build, Patch = v.Patch };
        }

        public ObjectOperations ObjectOperations { get; }
        public ObjectPropertyOperations ObjectPropertyOperations { get; }
        public ObjectFileOperations ObjectFileOperations { get; }
        public ObjectSearchOperations ObjectSearchOperations { get; }
        public PropertyDefOperations PropertyDefOperations { get; }
        public ClassOperations ClassOperations { get; }
        public WorkflowOperations WorkflowOperations { get; }
        public LoginAccountOperations LoginAccountOperations { get; }
        public NamedValueStorageOperations NamedValueStorageOperations { get; }
        public ExtensionAuthenticationOperations ExtensionAuthenticationOperations { get; }
        public NotificationOperations NotificationOperations { get; }
        public CustomApplicationManagementOperations CustomApplicationManagementOperations { get; }

        /// <summary>Raised by ObjectOperations.CheckIn (with the checking-in session and the checked-out ObjVer) before it commits.
        /// A handler's exception undoes the check-out and reaches the caller of CheckIn. Shared by all sessions of the vault.</summary>
        public event Action<Vault, ObjVer> BeforeCheckInChanges
        {
            add { lock (S.Sync) S.BeforeCheckIn += value; }
            remove { lock (S.Sync) S.BeforeCheckIn -= value; }
        }

        /// <summary>(application GUID, authentication data JSON) after StoreExtensionAuthenticationSpecialCredentials.</summary>
        public event Action<string, string> ExtensionAuthenticationStored
        {
            add { lock (S.Sync) S.ExtensionAuthenticationStored += value; }
            remove { lock (S.Sync) S.ExtensionAuthenticationStored -= value; }
        }

        /// <summary>The text of each custom notification sent.</summary>
        public event Action<string> CustomNotificationSent
        {
            add { lock (S.Sync) S.CustomNotificationSent += value; }
            remove { lock (S.Sync) S.CustomNotificationSent -= value; }
        }

        /// <summary>Copy of the custom notifications sent so far.</summary>
        public List<CustomNotification> CustomNotifications { get { lock (S.Sync) return S.Notifications.ToList(); } }

        /// <summary>Copy of the paths given to InstallCustomApplication.</summary>
        public List<string> InstalledApplications { get { lock (S.Sync) return S.InstalledApplications.ToList(); } }

        /// <summary>Moves the object through a workflow state transition as this session's user: checks it out, sets
        /// State (39) to the transition's target and State transition (99) to its id, checks it in (handlers run).</summary>
        public ObjectVersionAndProperties MakeStateTransition(ObjID objID, int stateTransitionID)
        {
            StateTransition t;
            lock (S.Sync)
            {
                var v = S.Obj(objID.Type, objID.ID).Versions[^1];
                int wf = v.Props.GetProperty(38)?.TypedValue.GetLookupID() ?? -1, state = v.Props.GetProperty(39)?.TypedValue.GetLookupID() ?? -1;
                t = S.Workflows.GetValueOrDefault(wf)?.StateTransitions.FirstOrDefault(x => x.ID == stateTransitionID)
                    ?? throw new InvalidOperationException($"The state transition {stateTransitionID} is not in the object's workflow.");
                if (t.FromState != state) throw new InvalidOperationException($"The state transition \"{t.Name}\" is not allowed from the current state.");
            }
            var co = ObjectOperations.CheckOut(objID).ObjVer;
            try
            {
                var props = new PropertyValues();
                foreach (var (pd, id) in new[] { (39, t.ToState), (99, t.ID) })
                {
                    var pv = new PropertyValue { PropertyDef = pd };
                    pv.TypedValue.SetValue(MFDataType.MFDatatypeLookup, id);
                    props.Add(-1, pv);
                }
                ObjectPropertyOperations.SetProperties(co, props);
            }
            catch
            {
                ObjectOperations.UndoCheckout(co);
                throw;
            }
            var checkedIn = ObjectOperations.CheckIn(co);
            return ObjectOperations.GetObjectVersionAndProperties(checkedIn.ObjVer);
        }
    }

    /// <summary>The in-process M-Files server: reaches the vaults loaded in this process.</summary>
    public class MFilesServerApplication
    {
        private static VaultStore[] Stores() { lock (VaultStore.All) return VaultStore.All.ToArray(); }

        public LoginAccountOperations LoginAccountOperations { get; } = new LoginAccountOperations(Stores);

        /// <summary>
        /// Does nothing in this stub and ignores every argument, whereas in M-Files this opens the
        /// administrative connection to the server. Here LogInToVaultAdministrative finds vaults
        /// loaded in this process whether or not this was called.
        /// </summary>
        public void ConnectAdministrativeEx(object TimeZone = null, MFAuthType AuthType = MFAuthType.MFAuthTypeLoggedOnWindowsUser,
            string UserName = null, string Password = null, string Domain = null, string SPN = null, string ProtocolSequence = "ncacn_ip_tcp",
            string NetworkAddress = "localhost", string Endpoint = "2266", bool EncryptedConnection = false, string LocalComputerName = "")
        { }

        /// <summary>
        /// Does nothing here, while in M-Files it closes the server connection.
        /// </summary>
        public void Disconnect() { }

        /// <summary>The server's session on a vault loaded in this process, by GUID (braces optional).</summary>
        public Vault LogInToVaultAdministrative(string vaultGuid)
        {
            string g = "{" + vaultGuid.Trim('{', '}') + "}";
            var s = Stores().FirstOrDefault(x => string.Equals(x.Guid, g, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Vault {vaultGuid} not found.");
            return Vault.ServerSession(s);
        }
    }
}
