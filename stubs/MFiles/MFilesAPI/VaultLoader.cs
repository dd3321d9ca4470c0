// Stand-in for M-Files' MFilesAPI (not the real product): builds an in-memory vault from a vault structure file (JSON).
//
// Format (every "ref" is an id or an alias):
// { "guid": "{...}", "name": "...", "serverVersion": { "major": 25, "minor": 1, "build": 14445, "patch": 0 },
//   "objectTypes":   [ { "id": 101, "name": "Contact", "alias": "OT.Contact" } ],
//   "propertyDefs":  [ { "id": 1001, "name": "...", "alias": "...", "dataType": "Text", "valueList": ref-of-object-type } ],
//                     dataType: Text, MultiLineText, Integer, Floating, Date, Time, Timestamp, Boolean, Lookup, MultiSelectLookup
//   "classes":       [ { "id": 1, "name": "Document", "alias": "...", "objectType": ref, "namePropertyDef": 0 } ],
//   "workflows":     [ { "id": 101, "name": "...", "alias": "...", "states": [ { "id", "name", "alias" } ],
//                        "stateTransitions": [ { "id", "name", "alias", "fromState": ref, "toState": ref } ] } ],
//   "loginAccounts": [ { "accountName": "alice", "userName": "alice", "fullName": "Alice A", "email": "...", "userId": 1 } ],
//   "objects":       [ { "type": ref, "id": 1, "class": ref, "properties": { "<property ref>": value },
//                        "files": [ "files/a.pdf" ], "singleFile": true } ] }
// Built in: object types Document (0) and Assignment (10); property definitions Name or title 0, Created 20, Last modified 21,
// Single file 22, Last modified by 23, Created by 25, Workflow 38, State 39, State transition 99, Class 100.
// Property values: text, number, boolean, date text; lookups an object id (Workflow, State, State transition, Class also an
// alias), multi-select lookups an array of them. Object ids default to the next free id of the type; file paths are relative
// to the vault file; "singleFile" defaults to "exactly one file". Loaded objects are at version 1, checked in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MFilesAPI
{
    internal static class VaultLoader
    {
        internal static VaultStore Load(string path)
        {
            var j = JObject.Parse(File.ReadAllText(path));
            var s = new VaultStore { Guid = (string)j["guid"] ?? Guid.NewGuid().ToString("B").ToUpperInvariant(), Name = (string)j["name"] ?? "Vault" };
            if (j["serverVersion"] is JObject sv)
                s.ServerVersion = new MFilesVersion { Major = (int?)sv["major"] ?? 0, Minor = (int?)sv["minor"] ?? 0, Build = (int?)sv["build"] ?? 0, Patch = (int?)sv["patch"] ?? 0 };

            void Type(int id, string name, string alias) => s.ObjectTypes[id] = new ObjType { ID = id, Name = name, Alias = alias ?? "" };
            Type(0, "Document", null);
            Type(10, "Assignment", null);
            foreach (var t in Items(j, "objectTypes")) Type((int)t["id"], (string)t["name"], (string)t["alias"]);

            void Def(int id, string name, MFDataType type, int valueList = -1, string alias = "") =>
                s.PropertyDefs[id] = new PropertyDef { ID = id, Name = name, DataType = type, ValueList = valueList, Alias = alias ?? "" };
            Def(0, "Name or title", MFDataType.MFDatatypeText);
            Def(20, "Created", MFDataType.MFDatatypeTimestamp);
            Def(21, "Last modified", MFDataType.MFDatatypeTimestamp);
            Def(22, "Single file", MFDataType.MFDatatypeBoolean);
            Def(23, "Last modified by", MFDataType.MFDatatypeLookup, 16);
            Def(25, "Created by", MFDataType.MFDatatypeLookup, 16);
            Def(38, "Workflow", MFDataType.MFDatatypeLookup, 7);
            Def(39, "State", MFDataType.MFDatatypeLookup, 8);
            Def(99, "State transition", MFDataType.MFDatatypeLookup, 17);
            Def(100, "Class", MFDataType.MFDatatypeLookup, 1);
            foreach (var p in Items(j, "propertyDefs"))
                Def((int)p["id"], (string)p["name"], Enum.Parse<MFDataType>("MFDatatype" + ((string)p["dataType"]).Replace("MFDatatype", ""), true),
                    p["valueList"] == null ? -1 : Ref(p["valueList"], s.ObjectTypes.Values.Select(t => (t.ID, t.Alias))), (string)p["alias"]);

            foreach (var c in Items(j, "classes"))
                s.Classes[(int)c["id"]] = new ObjectClass
                {
                    ID = (int)c["id"], Name = (string)c["name"], Alias = (string)c["alias"] ?? "", NamePropertyDef = (int?)c["namePropertyDef"] ?? 0,
                    ObjectType = c["objectType"] == null ? 0 : Ref(c["objectType"], s.ObjectTypes.Values.Select(t => (t.ID, t.Alias)))
                };

            foreach (var w in Items(j, "workflows"))
            {
                var wa = new WorkflowAdmin { Workflow = new Workflow { ID = (int)w["id"], Name = (string)w["name"], Alias = (string)w["alias"] ?? "" } };
                foreach (var st in Items(w, "states"))
                    wa.States.Add(-1, new State { ID = (int)st["id"], Name = (string)st["name"], Alias = (string)st["alias"] ?? "" });
                var states = wa.States.Select(x => (x.ID, x.Alias)).ToList();
                foreach (var t in Items(w, "stateTransitions"))
                    wa.StateTransitions.Add(-1, new StateTransition
                    {
                        ID = (int)t["id"], Name = (string)t["name"], Alias = (string)t["alias"] ?? "",
                        FromState = Ref(t["fromState"], states), ToState = Ref(t["toState"], states)
                    });
                s.Workflows[wa.Workflow.ID] = wa;
            }

            foreach (var a in Items(j, "loginAccounts"))
                s.Accounts.Add(new LoginAccount
                {
                    AccountName = (string)a["accountName"], UserName = (string)a["userName"] ?? (string)a["accountName"],
                    FullName = (string)a["fullName"], EmailAddress = (string)a["email"], UserID = (int)a["userId"]
                });

            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (var o in Items(j, "objects"))
            {
                int type = Ref(o["type"] ?? 0, s.ObjectTypes.Values.Select(t => (t.ID, t.Alias)));
                var props = new PropertyValues();
                void Add(int def, JToken value)
                {
                    var pv = new PropertyValue { PropertyDef = def };
                    var refs = def switch
                    {
                        38 => s.Workflows.Values.Select(w => (w.Workflow.ID, w.Workflow.Alias)),
                        39 => s.Workflows.Values.SelectMany(w => w.States).Select(x => (x.ID, x.Alias)),
                        99 => s.Workflows.Values.SelectMany(w => w.StateTransitions).Select(x => (x.ID, x.Alias)),
                        100 => s.Classes.Values.Select(c => (c.ID, c.Alias)),
                        _ => Enumerable.Empty<(int, string)>()
                    };
                    var dt = s.PropertyDefs[def].DataType;
                    object v = dt == MFDataType.MFDatatypeLookup || dt == MFDataType.MFDatatypeMultiSelectLookup
                        ? (value is JArray arr ? arr.Select(x => Ref(x, refs)).ToArray() : Ref(value, refs))
                        : ((JValue)value).Value;
                    pv.TypedValue.SetValue(dt, v);
                    props.Add(-1, pv);
                }
                if (o["class"] != null) Add(100, o["class"]);
                foreach (var p in (o["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    Add(Ref(p.Name, s.PropertyDefs.Values.Select(d => (d.ID, d.Alias))), p.Value);
                var files = Items(o, "files").Select(f => Path.Combine(dir, (string)f))
                    .Select(f => (Path.GetFileNameWithoutExtension(f), Path.GetExtension(f).TrimStart('.'), File.ReadAllBytes(f))).ToList();
                Create(s, type, (int?)o["id"] ?? -1, props, files, (bool?)o["singleFile"] ?? files.Count == 1, VaultStore.ServerUserID, true);
            }
            return s;
        }

        private static IEnumerable<JToken> Items(JToken j, string name) => (j[name] as JArray) ?? Enumerable.Empty<JToken>();

        /// <summary>An id given as a number or as one of the aliases.</summary>
        private static int Ref(JToken value, IEnumerable<(int ID, string Alias)> known)
        {
            string v = (string)value;
            if (int.TryParse(v, out int id)) return id;
            return known.Where(k => PropertyDefOperations.Same(k.Alias, v)).Select(k => (int?)k.ID).FirstOrDefault()
                ?? throw new InvalidDataException($"Unknown alias \"{v}\" in the vault file.");
        }

        /// <summary>Creates an object at version 1: checked in (committed) or checked out to the user.</summary>
        internal static ObjVer Create(VaultStore s, int type, int id, PropertyValues props, List<(string Title, string Extension, byte[] Content)> files,
            bool singleFile, int user, bool committed)
        {
            if (!s.ObjectTypes.ContainsKey(type)) throw new InvalidOperationException($"Not found: object type {type}.");
            if (props.GetProperty(100) == null) throw new InvalidOperationException("The object has no class.");
            if (singleFile && files.Count != 1) throw new InvalidOperationException("A single-file object must have exactly one file.");
            if (id == -1) id = s.Objects.Values.Where(o => o.Type == type).Select(o => o.ID).DefaultIfEmpty(0).Max() + 1;
            if (s.Objects.ContainsKey((type, id))) throw new InvalidOperationException($"The object {type}-{id} exists already.");
            var v = new StoredVersion { Version = 1 };
            foreach (var p in props) s.Set(v, p);
            s.Set(v, 20, DateTime.UtcNow);
            s.Set(v, 21, DateTime.UtcNow);
            s.Set(v, 22, singleFile);
            s.Set(v, 23, new Lookup { Item = user });
            s.Set(v, 25, new Lookup { Item = user });
            v.Files.AddRange(files.Select(f => s.NewFile(f.Title, f.Extension, f.Content)));
            var obj = new StoredObject { Type = type, ID = id };
            if (committed) obj.Versions.Add(v);
            else { obj.CheckedOut = v; obj.CheckedOutTo = user; }
            s.Objects[(type, id)] = obj;
            return new ObjVer { Type = type, ID = id, Version = 1 };
        }
    }
}
