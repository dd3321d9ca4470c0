// Stand-in for M-Files' MFilesAPI (not the real product): the vault operations the project calls, on the in-memory store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace MFilesAPI
{
    public abstract class VaultOperationsBase
    {
        internal readonly Vault V;
        internal VaultStore S => V.S;
        internal int User => V.SessionInfo.UserID;
        internal VaultOperationsBase(Vault vault) { V = vault; }
    }

    public class ObjectOperations : VaultOperationsBase
    {
        internal ObjectOperations(Vault v) : base(v) { }

        public ObjectVersion CheckOut(ObjID objID)
        {
            lock (S.Sync)
            {
                var o = S.Obj(objID.Type, objID.ID);
                if (o.CheckedOut != null) throw new InvalidOperationException($"The object {objID} is already checked out to {S.UserName(o.CheckedOutTo)}.");
                var last = o.Versions[^1];
                var co = new StoredVersion { Version = last.Version + 1, Props = last.Props.Clone(), Files = last.Files.ToList() };
                int i = co.Props.IndexOf(99);
                if (i != -1) co.Props.Remove(i);
                o.CheckedOut = co;
                o.CheckedOutTo = User;
                return S.ToObjectVersion(o, co);
            }
        }

        /// <summary>Raises BeforeCheckInChanges, then commits; a handler's exception undoes the check-out and is rethrown.</summary>
        public ObjectVersion CheckIn(ObjVer objVer)
        {
            ObjVer ov;
            Action<Vault, ObjVer> handlers;
            lock (S.Sync)
            {
                ov = new ObjVer { Type = objVer.Type, ID = objVer.ID, Version = S.CheckedOut(objVer).Version };
                handlers = S.BeforeCheckIn;
            }
            try
            {
                handlers?.Invoke(V, ov.Clone());
            }
            catch
            {
                UndoCheckout(ov);
                throw;
            }
            lock (S.Sync)
            {
                var o = S.Obj(ov.Type, ov.ID);
                var co = S.CheckedOut(ov);
                S.Set(co, 21, DateTime.UtcNow);
                S.Set(co, 23, new Lookup { Item = User });
                o.Versions.Add(co);
                o.CheckedOut = null;
                return S.ToObjectVersion(o, co);
            }
        }

        public ObjectVersion UndoCheckout(ObjVer objVer)
        {
            lock (S.Sync)
            {
                var co = S.CheckedOut(objVer);
                var o = S.Obj(objVer.Type, objVer.ID);
                o.CheckedOut = null;
                if (o.Versions.Count == 0) S.Objects.Remove((o.Type, o.ID));
                return S.ToObjectVersion(o, o.Versions.Count == 0 ? co : o.Versions[^1]);
            }
        }

        /// <summary>
        /// updateFromServer is ignored here, as in every method of this stub that takes it, since
        /// there is only the one in-memory store; in MFilesAPI it makes the call read from the
        /// server instead of the local cache.
        /// </summary>
        public bool IsObjectCheckedOut(ObjID objID, bool updateFromServer = false)
        {
            lock (S.Sync) return S.Obj(objID.Type, objID.ID).CheckedOut != null;
        }

        /// <summary>The version objVer names; version -1: the session's own check-out or else the latest checked-in version.</summary>
        public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool updateFromServer = false)
        {
            lock (S.Sync)
            {
                var o = S.Obj(objVer.Type, objVer.ID);
                return S.ToOVAP(V, o, S.Ver(o, objVer.Version, User));
            }
        }

        /// <summary>
        /// allowMissingAccess has no effect, because this stub checks no access rights at all,
        /// unlike MFilesAPI, where the session's permissions limit which objects can be read.
        /// </summary>
        public ObjectVersionAndPropertiesOfMultipleObjects GetObjectVersionAndPropertiesOfMultipleObjects(ObjVers objVers,
            bool latestVersions, bool allowMissingObjects, bool allowMissingAccess = false, bool updateFromServer = false)
        {
            var r = new ObjectVersionAndPropertiesOfMultipleObjects();
            lock (S.Sync)
                foreach (var ov in objVers)
                {
                    if (!S.Objects.TryGetValue((ov.Type, ov.ID), out var o))
                    {
                        if (allowMissingObjects) continue;
                        throw new InvalidOperationException($"Not found: object {ov.Type}-{ov.ID}.");
                    }
                    r.Add(-1, S.ToOVAP(V, o, S.Ver(o, latestVersions ? -1 : ov.Version, User)));
                }
            return r;
        }

        public bool IsSingleFileObject(ObjVer objVer)
        {
            lock (S.Sync)
            {
                var o = S.Obj(objVer.Type, objVer.ID);
                return S.Ver(o, objVer.Version, User).Props.GetProperty(22)?.TypedValue.Value as bool? ?? false;
            }
        }

        public ObjectVersion SetSingleFileObject(ObjVer objVer, bool singleFile)
        {
            lock (S.Sync)
            {
                var co = S.CheckedOut(objVer);
                if (singleFile && co.Files.Count != 1) throw new InvalidOperationException("Only an object with exactly one file can be a single-file object.");
                S.Set(co, 22, singleFile);
                return S.ToObjectVersion(S.Obj(objVer.Type, objVer.ID), co);
            }
        }

        /// <summary>Creates an object (version 1) with the properties and files; with checkIn the BeforeCheckInChanges handlers run,
        /// else it stays checked out to this session.</summary>
        public ObjectVersionAndProperties CreateNewObjectEx(int objectType, PropertyValues properties, SourceObjectFiles sourceFiles,
            bool sfd, bool checkIn = true)
        {
            var files = (sourceFiles ?? new SourceObjectFiles()).Select(f => (f.Title, f.Extension, File.ReadAllBytes(f.SourceFilePath))).ToList();
            ObjVer ov;
            lock (S.Sync) ov = VaultLoader.Create(S, objectType, -1, properties, files, sfd, User, false);
            if (checkIn) CheckIn(ov);
            return GetObjectVersionAndProperties(new ObjVer { Type = ov.Type, ID = ov.ID, Version = checkIn ? -1 : ov.Version });
        }
    }

    public class ObjectPropertyOperations : VaultOperationsBase
    {
        internal ObjectPropertyOperations(Vault v) : base(v) { }

        private StoredVersion Read(ObjVer ov) => S.Ver(S.Obj(ov.Type, ov.ID), ov.Version, User);

        public PropertyValues GetProperties(ObjVer objVer, bool updateFromServer = false)
        {
            lock (S.Sync) return Read(objVer).Props.Clone();
        }

        /// <summary>Throws when the version does not have the property.</summary>
        public PropertyValue GetProperty(ObjVer objVer, int property)
        {
            lock (S.Sync) return Read(objVer).Props.SearchForProperty(property).Clone();
        }

        public ObjectVersionAndProperties SetProperty(ObjVer objVer, PropertyValue propertyValue)
        {
            var p = new PropertyValues();
            p.Add(-1, propertyValue);
            return SetProperties(objVer, p);
        }

        /// <summary>Sets (adds or replaces) the given properties on a checked-out version; the others stay.</summary>
        public ObjectVersionAndProperties SetProperties(ObjVer objVer, PropertyValues propertyValues)
        {
            lock (S.Sync)
            {
                var co = S.CheckedOut(objVer);
                foreach (var n in propertyValues.Select(S.Normalize).ToList()) S.Set(co, n);
                return S.ToOVAP(V, S.Obj(objVer.Type, objVer.ID), co);
            }
        }

        public ObjectWorkflowState GetWorkflowState(ObjVer objVer, bool updateFromServer = false)
        {
            lock (S.Sync)
            {
                var v = Read(objVer);
                PropertyValue Get(int id)
                {
                    var p = v.Props.GetProperty(id)?.Clone() ?? new PropertyValue { PropertyDef = id };
                    if (p.TypedValue.IsNULL()) p.TypedValue.SetValue(MFDataType.MFDatatypeLookup, null);
                    return p;
                }
                return new ObjectWorkflowState { Workflow = Get(38), State = Get(39) };
            }
        }
    }

    public class ObjectFileOperations : VaultOperationsBase
    {
        internal ObjectFileOperations(Vault v) : base(v) { }

        private static ObjectFiles ToFiles(IEnumerable<StoredFile> files)
        {
            var r = new ObjectFiles();
            foreach (var f in files) r.Add(-1, f.ToObjectFile());
            return r;
        }

        public ObjectFiles GetFiles(ObjVer objVer)
        {
            lock (S.Sync) return ToFiles(S.Ver(S.Obj(objVer.Type, objVer.ID), objVer.Version, User).Files);
        }

        /// <summary>The files of the version being checked in, for changes made in a BeforeCheckInChanges handler.</summary>
        public ObjectFiles GetFilesForModificationInEventHandler(ObjVer objVer)
        {
            lock (S.Sync) return ToFiles(S.CheckedOut(objVer).Files);
        }

        /// <summary>Writes the file's content (version -1: the latest) to the path.</summary>
        public void DownloadFile(int fileID, int fileVersion, string filePath)
        {
            byte[] content;
            lock (S.Sync)
                content = S.Objects.Values.SelectMany(o => o.Versions.Append(o.CheckedOut)).Where(v => v != null)
                    .SelectMany(v => v.Files).Where(f => f.ID == fileID && (fileVersion == -1 || f.Version == fileVersion))
                    .OrderByDescending(f => f.Version).FirstOrDefault()?.Content
                    ?? throw new InvalidOperationException($"Not found: file {fileID} version {fileVersion}.");
            File.WriteAllBytes(filePath, content);
        }

        /// <summary>Replaces the content of a file of a checked-out object; the file gets a new version.</summary>
        public void UploadFile(int fileID, int fileVersion, string sourcePath)
        {
            byte[] content = File.ReadAllBytes(sourcePath);
            lock (S.Sync)
            {
                var o = S.Objects.Values.FirstOrDefault(x => x.CheckedOut?.Files.Any(f => f.ID == fileID) == true)
                    ?? throw new InvalidOperationException($"The file {fileID} does not belong to a checked-out object.");
                var files = o.CheckedOut.Files;
                int i = files.FindIndex(f => f.ID == fileID);
                var old = files[i];
                int last = o.Versions.SelectMany(v => v.Files).Where(f => f.ID == fileID).Select(f => f.Version).DefaultIfEmpty(0).Max();
                files[i] = new StoredFile
                {
                    ID = fileID, Version = Math.Max(last, old.Version) + 1, Title = old.Title, Extension = old.Extension,
                    Guid = old.Guid, ChangeTimeUtc = DateTime.UtcNow, Content = content
                };
            }
        }

        public FileVer AddFile(ObjVer objVer, string title, string extension, string sourcePath)
        {
            byte[] content = File.ReadAllBytes(sourcePath);
            lock (S.Sync)
            {
                var co = S.CheckedOut(objVer);
                if (co.Props.GetProperty(22)?.TypedValue.Value as bool? == true && co.Files.Count > 0)
                    throw new InvalidOperationException("A single-file object cannot have more than one file.");
                var f = S.NewFile(title, extension, content);
                co.Files.Add(f);
                return new FileVer { ID = f.ID, Version = f.Version };
            }
        }
    }

    public class ObjectSearchOperations : VaultOperationsBase
    {
        internal ObjectSearchOperations(Vault v) : base(v) { }

        /// <summary>The latest versions of the objects that meet every condition.</summary>
        public ObjectSearchResults SearchForObjectsByConditions(SearchConditions searchConditions, MFSearchFlags searchFlags, bool sortResults)
        {
            // searchFlags and sortResults are ignored, and hits come in object type, then object
            // id order, with no permission filtering; MFilesAPI applies the flags, sorts on
            // request and returns only objects the session may see.
            var r = new ObjectSearchResults();
            lock (S.Sync)
                foreach (var o in S.Objects.Values.OrderBy(x => x.Type).ThenBy(x => x.ID))
                {
                    var v = S.Ver(o, -1, User);
                    if (searchConditions.All(c => Matches(o, v, c))) r.Add(-1, S.ToObjectVersion(o, v));
                }
            return r;
        }

        private static bool Matches(StoredObject o, StoredVersion v, SearchCondition c)
        {
            var e = c.Expression;
            // Status conditions differ from MFilesAPI here: no object in this stub is ever
            // deleted, so the deleted status is always false, and every other status type, the
            // display id included, is compared against the object id as text, whereas a real
            // display id can be an external id.
            object left = e.ExpressionKind switch
            {
                Expression.Kind.Property => v.Props.GetProperty(e.DataPropertyValuePropertyDef)?.TypedValue.Value,
                Expression.Kind.File => v.Files.Select(f => string.IsNullOrEmpty(f.Extension) ? f.Title : f.Title + "." + f.Extension).ToArray(),
                Expression.Kind.ObjectIDSegment => o.ID / e.DataObjectIDSegmentSegmentSize,
                _ => e.DataStatusValueType switch
                {
                    MFStatusType.MFStatusTypeObjectTypeID => new Lookup { Item = o.Type },
                    MFStatusType.MFStatusTypeObjectID => o.ID,
                    MFStatusType.MFStatusTypeDeleted => false,
                    _ => o.ID.ToString()
                }
            };
            object[] l = Flatten(left), r = Flatten(c.TypedValue.Value);
            bool Any(Func<object, object, bool> f) => l.Any(a => r.Any(b => f(a, b)));
            switch (c.ConditionType)
            {
                case MFConditionType.MFConditionTypeEqual: return Any((a, b) => Compare(a, b) == 0) || (l.Length == 0 && r.Length == 0);
                case MFConditionType.MFConditionTypeNotEqual: return !(Any((a, b) => Compare(a, b) == 0) || (l.Length == 0 && r.Length == 0));
                case MFConditionType.MFConditionTypeGreaterThanOrEqual: return Any((a, b) => Compare(a, b) >= 0);
                case MFConditionType.MFConditionTypeContains:
                    return Any((a, b) => Convert.ToString(a).IndexOf(Convert.ToString(b), StringComparison.OrdinalIgnoreCase) >= 0);
                case MFConditionType.MFConditionTypeMatchesWildcardPattern:
                    return Any((a, b) => Regex.IsMatch(Convert.ToString(a),
                        "^" + Regex.Escape(Convert.ToString(b)).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
                default: throw new NotSupportedException($"Condition type {c.ConditionType}.");
            }
        }

        /// <summary>The comparable values: lookup ids, list items; no values for null or empty text.</summary>
        private static object[] Flatten(object value) => value switch
        {
            null => new object[0],
            string s when s.Length == 0 => new object[0],
            Lookup l => new object[] { l.Item },
            Lookups ls => ls.Select(x => (object)x.Item).ToArray(),
            string s => new object[] { s },
            System.Collections.IEnumerable e => e.Cast<object>().ToArray(),
            _ => new[] { value }
        };

        private static int Compare(object a, object b)
        {
            if (a is string || b is string) return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
            if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
            if (a is bool ba && b is bool bb) return ba.CompareTo(bb);
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        }
    }

    public class PropertyDefOperations : VaultOperationsBase
    {
        internal PropertyDefOperations(Vault v) : base(v) { }

        public PropertyDef GetPropertyDef(int propertyDef)
        {
            lock (S.Sync) return S.PropertyDefs.GetValueOrDefault(propertyDef)?.Clone() ?? throw new InvalidOperationException($"Not found: property definition {propertyDef}.");
        }

        /// <summary>-1 when no property definition has the alias. Like every *IDByAlias here, a number finds the item with that id.</summary>
        public int GetPropertyDefIDByAlias(string alias)
        {
            lock (S.Sync) return Find(S.PropertyDefs.Values.Select(p => (p.ID, p.Alias)), alias);
        }

        /// <summary>The id of the item with the alias (or, given as a number, with that id); -1 when there is none.</summary>
        internal static int Find(IEnumerable<(int ID, string Alias)> items, string alias) =>
            items.Where(i => Same(i.Alias, alias) || i.ID.ToString() == alias?.Trim()).Select(i => (int?)i.ID).FirstOrDefault() ?? -1;

        internal static bool Same(string alias, string wanted) =>
            !string.IsNullOrEmpty(wanted) && (alias ?? "").Split(';').Any(a => string.Equals(a.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public class ClassOperations : VaultOperationsBase
    {
        internal ClassOperations(Vault v) : base(v) { }

        public ObjectClass GetObjectClass(int objectClass)
        {
            lock (S.Sync) return S.Classes.TryGetValue(objectClass, out var c) ? (ObjectClass)c.MemberwiseCopy() : throw new InvalidOperationException($"Not found: class {objectClass}.");
        }
    }

    public class WorkflowOperations : VaultOperationsBase
    {
        internal WorkflowOperations(Vault v) : base(v) { }

        public WorkflowAdmin GetWorkflowAdmin(int workflow)
        {
            lock (S.Sync) return S.Workflows.TryGetValue(workflow, out var w) ? Copy(w) : throw new InvalidOperationException($"Not found: workflow {workflow}.");
        }

        public int GetWorkflowIDByAlias(string alias)
        {
            lock (S.Sync) return PropertyDefOperations.Find(S.Workflows.Values.Select(w => (w.Workflow.ID, w.Workflow.Alias)), alias);
        }

        public int GetWorkflowStateIDByAlias(string alias)
        {
            lock (S.Sync) return PropertyDefOperations.Find(S.Workflows.Values.SelectMany(w => w.States).Select(x => (x.ID, x.Alias)), alias);
        }

        public int GetWorkflowStateTransitionIDByAlias(string alias)
        {
            lock (S.Sync) return PropertyDefOperations.Find(S.Workflows.Values.SelectMany(w => w.StateTransitions).Select(x => (x.ID, x.Alias)), alias);
        }

        private static WorkflowAdmin Copy(WorkflowAdmin w)
        {
            var c = new WorkflowAdmin { Workflow = (Workflow)w.Workflow.MemberwiseCopy() };
            foreach (var s in w.States) c.States.Add(-1, (State)s.MemberwiseCopy());
            foreach (var t in w.StateTransitions) c.StateTransitions.Add(-1, (StateTransition)t.MemberwiseCopy());
            return c;
        }
    }

    /// <summary>Login accounts of a vault (or, from MFilesServerApplication, of every vault loaded in this process).</summary>
    public class LoginAccountOperations
    {
        private readonly Func<IEnumerable<VaultStore>> stores;
        internal LoginAccountOperations(Func<IEnumerable<VaultStore>> stores) { this.stores = stores; }

        /// <summary>Throws when no login account has the name.</summary>
        public LoginAccount GetLoginAccount(string accountName)
        {
            foreach (var s in stores())
                lock (s.Sync)
                    if (s.Accounts.Find(a => string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase)) is LoginAccount a)
                        return (LoginAccount)a.MemberwiseCopy();
            throw new InvalidOperationException($"Not found: login account \"{accountName}\".");
        }
    }

    public class NamedValueStorageOperations : VaultOperationsBase
    {
        internal NamedValueStorageOperations(Vault v) : base(v) { }

        public NamedValues GetNamedValues(MFNamedValueType type, string @namespace)
        {
            lock (S.Sync) return S.Named.TryGetValue((type, @namespace), out var n) ? n.Clone() : new NamedValues();
        }

        /// <summary>Adds or replaces the given names; the other names of the namespace stay.</summary>
        public void SetNamedValues(MFNamedValueType type, string @namespace, NamedValues namedValues)
        {
            lock (S.Sync)
            {
                if (!S.Named.TryGetValue((type, @namespace), out var n)) S.Named[(type, @namespace)] = n = new NamedValues();
                foreach (string name in namedValues.Names) n.set_Value(name, namedValues.get_Value(name));
            }
        }
    }

    public class ExtensionAuthenticationOperations : VaultOperationsBase
    {
        internal ExtensionAuthenticationOperations(Vault v) : base(v) { }

        /// <summary>Stores the credentials as authentication data JSON and raises Vault.ExtensionAuthenticationStored.</summary>
        public void StoreExtensionAuthenticationSpecialCredentials(MFExtensionAuthenticationSpecialUserType specialUser, string applicationGuid,
            ExtensionAuthenticationResponse response)
        {
            var data = response.AuthenticationData ?? new NamedValues();
            string json = JsonConvert.SerializeObject(new
            {
                __type = new { name = "MFiles.ExtensionAuthentication.AuthenticationData", version = 1 },
                configurationName = response.ConfigurationName,
                output = data.Names.Select(n => new
                {
                    name = n,
                    value = new { dataType = "text", value = new { text = data.get_Value(n)?.ToString() } }
                })
            });
            Action<string, string> handlers;
            lock (S.Sync)
            {
                S.Credentials[applicationGuid] = json;
                handlers = S.ExtensionAuthenticationStored;
            }
            handlers?.Invoke(applicationGuid, json);
        }

        /// <summary>Stand-in: the authentication data JSON stored for the application, or null.</summary>
        public string GetStoredCredentials(string applicationGuid)
        {
            lock (S.Sync) return S.Credentials.GetValueOrDefault(applicationGuid);
        }
    }

    public class NotificationOperations : VaultOperationsBase
    {
        internal NotificationOperations(Vault v) : base(v) { }

        /// <summary>Records the notification (Vault.CustomNotifications) and raises Vault.CustomNotificationSent; no mail is sent.</summary>
        public void SendCustomNotification(UserOrUserGroupIDs userOrUserGroupIDs, bool sendToExternalUsers, Strings emailAddresses,
            bool sendAsHtml, string subject, string body)
        {
            // sendToExternalUsers and sendAsHtml are ignored in this stub; MFilesAPI uses them to
            // reach external users and to send the body as HTML.
            var n = new CustomNotification
            {
                TimeUtc = DateTime.UtcNow, Subject = subject, Body = body,
                Recipients = emailAddresses?.Concat(userOrUserGroupIDs?.Select(S.UserName) ?? new string[0]).ToArray() ?? new string[0]
            };
            Action<string> handlers;
            lock (S.Sync)
            {
                S.Notifications.Add(n);
                handlers = S.CustomNotificationSent;
            }
            handlers?.Invoke(n.ToString());
        }
    }

    public class CustomApplicationManagementOperations : VaultOperationsBase
    {
        internal CustomApplicationManagementOperations(Vault v) : base(v) { }

        /// <summary>Records the package (Vault.InstalledApplications); the file must exist.</summary>
        public void InstallCustomApplication(string applicationPackagePath)
        {
            if (!File.Exists(applicationPackagePath)) throw new FileNotFoundException("Application package not found.", applicationPackagePath);
            lock (S.Sync) S.InstalledApplications.Add(applicationPackagePath);
        }
    }

    internal static class CopyExtensions
    {
        private static readonly System.Reflection.MethodInfo Clone =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        internal static object MemberwiseCopy(this object o) => Clone.Invoke(o, null);
    }
}
