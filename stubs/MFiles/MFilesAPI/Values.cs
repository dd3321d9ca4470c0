// Stand-in for M-Files' MFilesAPI (not the real product): values, ids and 1-based collections as the project uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MFilesAPI
{
    /// <summary>M-Files style collection: 1-based indexer, Add(index, item) with -1 meaning "at the end".</summary>
    public class MFCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        /// <summary>
        /// An index of 0 or past Count throws ArgumentOutOfRangeException from the backing List
        /// here, whereas the real MFilesAPI collections report a bad index as a COM error.
        /// </summary>
        public T this[int index] { get => Items[index - 1]; set => Items[index - 1] = value; }
        public void Add(int index, T item)
        {
            if (index < 1 || index > Items.Count) Items.Add(item); else Items.Insert(index - 1, item);
        }
        public void Remove(int index) => Items.RemoveAt(index - 1);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Strings : MFCollection<string> { }
    public class UserOrUserGroupIDs : MFCollection<int> { }

    public class Lookup
    {
        public int Item { get; set; }
        public int ObjectType { get; set; }
        public int Version { get; set; } = -1;
        public string DisplayValue { get; set; } = "";
        public Lookup Clone() => (Lookup)MemberwiseClone();
    }

    public class Lookups : MFCollection<Lookup>
    {
        public int GetLookupIndexByItem(int item)
        {
            int i = Items.FindIndex(l => l.Item == item);
            return i < 0 ? -1 : i + 1;
        }
        public Lookups Clone()
        {
            var c = new Lookups();
            c.Items.AddRange(Items.Select(l => l.Clone()));
            return c;
        }
    }

    public class TypedValue
    {
        private object value;
        public MFDataType DataType { get; private set; }

        /// <summary>Text: string, Integer: int, Floating: double, Date/Time/Timestamp: DateTime, Boolean: bool, Lookup: Lookup, MultiSelectLookup: Lookups.</summary>
        public object Value
        {
            get => value;
            set
            {
                MFDataType t = value switch
                {
                    null => DataType,
                    string => MFDataType.MFDatatypeText,
                    bool => MFDataType.MFDatatypeBoolean,
                    int or short or long => MFDataType.MFDatatypeInteger,
                    double or float or decimal => MFDataType.MFDatatypeFloating,
                    DateTime => MFDataType.MFDatatypeTimestamp,
                    Lookup => MFDataType.MFDatatypeLookup,
                    Lookups or int[] => MFDataType.MFDatatypeMultiSelectLookup,
                    _ => MFDataType.MFDatatypeText
                };
                SetValue(t, value);
            }
        }

        public void SetValue(MFDataType dataType, object v)
        {
            DataType = dataType;
            value = v == null ? null : Convert(dataType, v);
        }

        private static object Convert(MFDataType t, object v)
        {
            var ci = CultureInfo.InvariantCulture;
            switch (t)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeMultiLineText:
                    return v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", ci) : System.Convert.ToString(v, ci);
                case MFDataType.MFDatatypeInteger: return System.Convert.ToInt32(v, ci);
                case MFDataType.MFDatatypeFloating: return System.Convert.ToDouble(v, ci);
                case MFDataType.MFDatatypeBoolean: return System.Convert.ToBoolean(v, ci);
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeTimestamp: return v is DateTime dt ? dt : DateTime.Parse(System.Convert.ToString(v, ci), ci);
                case MFDataType.MFDatatypeLookup:
                    if (v is Lookup l) return l.Clone();
                    if (v is Lookups ls) return ls.Count == 0 ? null : ls[1].Clone();
                    return new Lookup { Item = System.Convert.ToInt32(v, ci) };
                case MFDataType.MFDatatypeMultiSelectLookup:
                    var r = new Lookups();
                    if (v is Lookups many) return many.Clone();
                    if (v is Lookup one) r.Add(-1, one.Clone());
                    else if (v is IEnumerable e && v is not string) foreach (object o in e) r.Add(-1, new Lookup { Item = System.Convert.ToInt32(o, ci) });
                    else r.Add(-1, new Lookup { Item = System.Convert.ToInt32(v, ci) });
                    return r;
                default: return v;
            }
        }

        public void SetValueToMultiSelectLookup(Lookups lookups) => SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);

        public bool IsNULL() => value == null || (value is string s && s.Length == 0) || (value is Lookups l && l.Count == 0);

        public Lookup GetValueAsLookup() => value is Lookups l ? (l.Count > 0 ? l[1].Clone() : null) : (value as Lookup)?.Clone();

        public Lookups GetValueAsLookups()
        {
            if (value is Lookups l) return l.Clone();
            var r = new Lookups();
            if (value is Lookup one) r.Add(-1, one.Clone());
            return r;
        }

        public int GetLookupID() => GetValueAsLookup()?.Item ?? -1;

        public string DisplayValue
        {
            get
            {
                switch (value)
                {
                    case null: return "";
                    case bool b: return b ? "Yes" : "No";
                    case DateTime d: return DataType == MFDataType.MFDatatypeDate ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    case double f: return f.ToString(CultureInfo.InvariantCulture);
                    case Lookup l: return Name(l);
                    case Lookups ls: return string.Join("; ", ls.Select(Name));
                    default: return System.Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
        }

        private static string Name(Lookup l) => string.IsNullOrEmpty(l.DisplayValue) ? l.Item.ToString() : l.DisplayValue;

        public string GetValueAsUnlocalizedText() => value is bool b ? (b ? "true" : "false") : DisplayValue;
        public string GetValueAsText(bool localized = false) => localized ? DisplayValue : GetValueAsUnlocalizedText();

        public TypedValue Clone()
        {
            var c = new TypedValue { DataType = DataType };
            c.value = value is Lookups ls ? ls.Clone() : value is Lookup l ? l.Clone() : value;
            return c;
        }
    }

    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();
        public TypedValue Value { get => TypedValue; set => TypedValue = value; }
        public string GetValueAsUnlocalizedText() => TypedValue.GetValueAsUnlocalizedText();
        public PropertyValue Clone() => new PropertyValue { PropertyDef = PropertyDef, TypedValue = TypedValue.Clone() };
    }

    public class PropertyValues : MFCollection<PropertyValue>
    {
        /// <summary>1-based index of the property, -1 when the collection does not hold it.</summary>
        public int IndexOf(int propertyDef)
        {
            int i = Items.FindIndex(p => p.PropertyDef == propertyDef);
            return i < 0 ? -1 : i + 1;
        }
        /// <summary>
        /// A missing property throws KeyNotFoundException in this stub, while the real MFilesAPI
        /// raises a COM error, so catch blocks written for one exception type will not see the
        /// other.
        /// </summary>
        public PropertyValue SearchForProperty(int propertyDef) =>
            SearchForPropertyEx(propertyDef, true) ?? throw new KeyNotFoundException($"Property {propertyDef} not found.");
        public PropertyValue SearchForPropertyEx(int propertyDef, bool onlyIfProperty) => Items.Find(p => p.PropertyDef == propertyDef);
        /// <summary>The property, or null when the collection does not hold it.</summary>
        public PropertyValue GetProperty(int propertyDef) => SearchForPropertyEx(propertyDef, true);
        public bool TryGetProperty(int propertyDef, out PropertyValue value) => (value = GetProperty(propertyDef)) != null;
        public PropertyValues Clone()
        {
            var c = new PropertyValues();
            c.Items.AddRange(Items.Select(p => p.Clone()));
            return c;
        }
    }

    /// <summary>Names compare case-insensitively (HTTP headers arrive in it too).</summary>
    public class NamedValues
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Strings Names
        {
            get { var s = new Strings(); s.Items.AddRange(values.Keys); return s; }
        }
        /// <summary>Throws when the name is not there, as the server's collection does.</summary>
        public object get_Value(string name) =>
            values.TryGetValue(name, out object v) ? v : throw new KeyNotFoundException($"Named value \"{name}\" not found.");
        public void set_Value(string name, object value) => values[name] = value;
        public object this[string name] { get => get_Value(name); set => set_Value(name, value); }
        public NamedValues Clone()
        {
            var c = new NamedValues();
            foreach (var kv in values) c.values[kv.Key] = kv.Value;
            return c;
        }
    }

    public class NamedValuesClass : NamedValues { }

    public class ObjID
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public override string ToString() => Type + "-" + ID;
    }

    public class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        /// <summary>-1 means the latest version.</summary>
        public int Version { get; set; } = -1;
        public ObjID ObjID => new ObjID { Type = Type, ID = ID };
        public void SetIDs(int objType, int id, int version) { Type = objType; ID = id; Version = version; }
        public ObjVer Clone() => new ObjVer { Type = Type, ID = ID, Version = Version };
    }

    public class ObjVers : MFCollection<ObjVer> { }

    public class FileVer
    {
        public int ID { get; set; }
        public int Version { get; set; }
    }

    public class ObjectFile
    {
        public int ID { get; set; }
        public int Version { get; set; }
        public FileVer FileVer => new FileVer { ID = ID, Version = Version };
        public string Title { get; set; }
        public string Extension { get; set; }
        public string FileGUID { get; set; }
        public DateTime ChangeTimeUtc { get; set; }
        public long LogicalSize { get; set; }
        public string GetNameForFileSystem() => string.IsNullOrEmpty(Extension) ? Title : Title + "." + Extension;
    }

    public class ObjectFiles : MFCollection<ObjectFile> { }

    public class SourceObjectFile
    {
        public string SourceFilePath { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
    }

    public class SourceObjectFiles : MFCollection<SourceObjectFile>
    {
        public void AddFile(string title, string extension, string sourcePath) =>
            Add(-1, new SourceObjectFile { Title = title, Extension = extension, SourceFilePath = sourcePath });
    }

    /// <summary>
    /// This class has an empty body here, while the real DataFunctionCall has setter methods that
    /// choose a data function such as date or year.
    /// </summary>
    public class DataFunctionCall { }

    public class Expression
    {
        internal enum Kind { None, Property, Status, File, ObjectIDSegment }
        internal Kind ExpressionKind { get; private set; }
        internal int DataPropertyValuePropertyDef { get; private set; }
        internal MFStatusType DataStatusValueType { get; private set; }
        internal int DataObjectIDSegmentSegmentSize { get; private set; }

        /// <summary>
        /// The parent-child behavior and data function arguments are dropped here, whereas the real
        /// Expression keeps them in its property-value data members.
        /// </summary>
        public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior behavior, DataFunctionCall call)
        { ExpressionKind = Kind.Property; DataPropertyValuePropertyDef = propertyDef; }
        public void SetStatusValueExpression(MFStatusType statusType, DataFunctionCall call)
        { ExpressionKind = Kind.Status; DataStatusValueType = statusType; }
        /// <summary>
        /// The file value type argument is ignored here and only the kind is recorded, whereas the
        /// real Expression stores which file value it refers to.
        /// </summary>
        public void SetFileValueExpression(MFFileValueType fileValueType)
        { ExpressionKind = Kind.File; }
        public void SetObjectIDSegmentExpression(int segmentSize)
        { ExpressionKind = Kind.ObjectIDSegment; DataObjectIDSegmentSegmentSize = segmentSize; }
    }

    public class SearchCondition
    {
        public MFConditionType ConditionType { get; set; }
        public Expression Expression { get; set; } = new Expression();
        public TypedValue TypedValue { get; set; } = new TypedValue();
    }

    public class SearchConditions : MFCollection<SearchCondition> { }
}
