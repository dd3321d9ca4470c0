// Stand-in for M-Files' MFilesAPI (not the real product): metadata structure, accounts and object version types.
using System;
using System.Linq;

namespace MFilesAPI
{
    internal class ObjType
    {
        public int ID;
        public string Name, Alias;
    }

    public class PropertyDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public MFDataType DataType { get; set; }
        /// <summary>For lookups: the object type (value list) the values point to; -1 otherwise.</summary>
        public int ValueList { get; set; } = -1;
        public MFAutomaticValueType AutomaticValueType { get; set; }
        public PropertyDef Clone() => (PropertyDef)MemberwiseClone();
    }

    public class ObjectClass
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int ObjectType { get; set; }
        public int NamePropertyDef { get; set; }
    }

    public class Workflow
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    public class State
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    public class States : MFCollection<State> { }

    public class StateTransition
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public int FromState { get; set; }
        public int ToState { get; set; }
    }

    public class StateTransitions : MFCollection<StateTransition> { }

    public class WorkflowAdmin
    {
        public Workflow Workflow { get; set; } = new Workflow();
        public States States { get; set; } = new States();
        public StateTransitions StateTransitions { get; set; } = new StateTransitions();
    }

    public class LoginAccount
    {
        public string AccountName { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string EmailAddress { get; set; }
        /// <summary>The vault user id of the account (stand-in: one id for every vault).</summary>
        public int UserID { get; set; }
    }

    public class SessionInfo
    {
        public string AccountName { get; set; }
        public int UserID { get; set; }
    }

    /// <summary>
    /// SessionInfo here holds only the account name and user id, while the real MFilesAPI
    /// SessionInfo carries further details of the session.
    /// </summary>
    public class MFilesVersion
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int Build { get; set; }
        public int Patch { get; set; }
        public int CompareTo(MFilesVersion other)
        {
            int[] a = { Major, Minor, Build, Patch }, b = { other.Major, other.Minor, other.Build, other.Patch };
            return a.Zip(b, (x, y) => x.CompareTo(y)).FirstOrDefault(c => c != 0);
        }
        public override string ToString() => $"{Major}.{Minor}.{Build}.{Patch}";
    }

    public class VaultServerAttachment
    {
        public string ServerID { get; set; }
    }

    public class ExtensionAuthenticationResponse
    {
        public string ConfigurationName { get; set; }
        public NamedValues AuthenticationData { get; set; }
    }

    public class ExtensionAuthenticationResponseClass : ExtensionAuthenticationResponse { }

    /// <summary>A custom notification the vault sent (stand-in record; no mail leaves the machine).</summary>
    public class CustomNotification
    {
        public DateTime TimeUtc { get; set; }
        public string[] Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public override string ToString() => $"Notification to {string.Join(", ", Recipients)}: {Subject}\n{Body}";
    }

    public class ObjectVersion
    {
        public ObjVer ObjVer { get; set; }
        public string Title { get; set; }
        public int Class { get; set; }
        public ObjectFiles Files { get; set; }
        public int FilesCount => Files.Count;
        public bool SingleFile { get; set; }
        public bool ObjectCheckedOut { get; set; }
        public string CheckedOutToUserName { get; set; }
    }

    public class ObjectVersions : MFCollection<ObjectVersion>
    {
        public ObjVers GetAsObjVers()
        {
            var r = new ObjVers();
            foreach (var v in Items) r.Add(-1, v.ObjVer.Clone());
            return r;
        }
    }

    public class ObjectSearchResults : ObjectVersions
    {
        public bool MoreResults { get; set; }
        public ObjectVersions GetAsObjectVersions()
        {
            var r = new ObjectVersions();
            r.Items.AddRange(Items);
            return r;
        }
    }

    public class ObjectVersionAndProperties
    {
        public ObjVer ObjVer { get; set; }
        public ObjectVersion VersionData { get; set; }
        public PropertyValues Properties { get; set; }
        /// <summary>The session that read it.</summary>
        public Vault Vault { get; set; }
    }

    public class ObjectVersionAndPropertiesOfMultipleObjects : MFCollection<ObjectVersionAndProperties> { }

    public class ObjectWorkflowState
    {
        public PropertyValue Workflow { get; set; }
        public PropertyValue State { get; set; }
    }
}
