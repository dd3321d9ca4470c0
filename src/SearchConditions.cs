/*
 * Builds M-Files SearchCondition objects for vault searches. Each factory creates a fresh
 * condition, sets a comparison operator, an expression (status value, property value, file value
 * or object ID segment) and a typed value to compare against. GetSearchCondition dispatches on a
 * PropertyValue's data type to the property factories, so an existing property value can be turned
 * into a condition matching objects with the same value. Every call or property access returns a
 * new object, so callers can adjust one condition without affecting another.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdobeSignVaultApp
{
    public class SearchConditionsUtility
    {

        /// <summary>
        /// Text, date, lookup, boolean, number and time types compare for equality. Multi-line text
        /// instead uses a Contains match, and lookups compare only item IDs. For any other data
        /// type, the freshly constructed condition is returned without an operator, expression or
        /// value having been set by this code.
        /// </summary>
        public static SearchCondition GetSearchCondition(PropertyValue pv)
        {
            SearchCondition sc = new SearchCondition();

            switch (pv.TypedValue.DataType)
            {
                case MFDataType.MFDatatypeText:
                    sc = SearchConditionsUtility.TextProperty(pv.PropertyDef, (string)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeMultiLineText:
                    sc = SearchConditionsUtility.MultilineTextProperty(pv.PropertyDef, (string)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeDate:
                    sc = SearchConditionsUtility.DateProperty(pv.PropertyDef, (DateTime)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeLookup:
                    // Only the lookup's Item ID is used, so the condition matches the referenced
                    // object whatever version the original value pointed to.
                    sc = SearchConditionsUtility.LookupID(pv.PropertyDef, pv.TypedValue.GetValueAsLookup().Item);
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    Lookups lookups = pv.TypedValue.GetValueAsLookups();

                    // Item IDs are collected in the order the Lookups collection yields them; an
                    // empty collection produces an empty ID array.
                    List<int> ids = new List<int>();

                    foreach (Lookup lookup in lookups)
                    {
                        ids.Add(lookup.Item);
                    }

                    sc = SearchConditionsUtility.LookupIDs(pv.PropertyDef, ids);
                    break;
                case MFDataType.MFDatatypeBoolean:
                    sc = SearchConditionsUtility.BooleanProperty(pv.PropertyDef, (bool)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeFloating:
                    sc = SearchConditionsUtility.FloatingProperty(pv.PropertyDef, (double)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeInteger:
                    sc = SearchConditionsUtility.IntegerProperty(pv.PropertyDef, (int)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeTime:
                    sc = SearchConditionsUtility.TimeProperty(pv.PropertyDef, (DateTime)pv.TypedValue.Value);
                    break;
                case MFDataType.MFDatatypeTimestamp:
                    sc = SearchConditionsUtility.TimeStampProperty(pv.PropertyDef, (DateTime)pv.TypedValue.Value);
                    break;
                // Unlisted types fall through to the initial new SearchCondition() created at the
                // top of the method.
                default:
                    break;
            }

            return sc;
        }

        /// <summary>
        /// Matches objects whose Deleted status is false. As a property getter, it builds a new
        /// condition on every access instead of sharing one instance.
        /// </summary>
        public static SearchCondition NotDeleted
        {
            get
            {
                SearchCondition sc = new SearchCondition();
                sc.ConditionType = MFConditionType.MFConditionTypeEqual;
                sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted, null);
                sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, false);
                return sc;
            }
        }

        /// <summary>
        /// Compares the built-in SingleFile property with true, so only objects flagged as
        /// single-file documents match.
        /// </summary>
        public static SearchCondition SingleFile
        {
            get
            {
                SearchCondition sc = new SearchCondition();
                sc.ConditionType = MFConditionType.MFConditionTypeEqual;
                sc.Expression.SetPropertyValueExpression((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFile, MFParentChildBehavior.MFParentChildBehaviorNone, null);
                sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, true);
                return sc;
            }
        }

        /// <summary>
        /// Object types are compared as a lookup value, e.g. passing the built-in document type ID
        /// restricts results to documents.
        /// </summary>
        public static SearchCondition ObjectTypeID(int objTypeID)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, objTypeID);
            return sc;
        }

        /// <summary>
        /// Compares the ObjectTypeID status against a multi-select lookup value built from the
        /// whole array.
        /// </summary>
        public static SearchCondition ObjectTypeIDs(int[] objTypeIDs)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID, null);

            sc.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, objTypeIDs);

            return sc;
        }

        /// <summary>
        /// Exact match on the internal object ID, stored as an integer value.
        /// </summary>
        public static SearchCondition ObjectID(int objID)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, objID);
            return sc;
        }

        /// <summary>
        /// Uses greater-than-or-equal, so MinObjectID(100) matches objects with IDs 100, 101 and
        /// above.
        /// </summary>
        public static SearchCondition MinObjectID(int objID)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeGreaterThanOrEqual;
            sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectID, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, objID);
            return sc;
        }

        /// <summary>
        /// The expression splits object IDs into segments of size range, and the value selects one
        /// segment. For example, range 1000 and segment 2 cover IDs 2000 to 2999, which lets a
        /// large search be run in chunks.
        /// </summary>
        public static SearchCondition ObjectIDSegment(int segment, int range)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetObjectIDSegmentExpression(range);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, segment);
            return sc;
        }

        /// <summary>
        /// The display ID is compared as text, unlike ObjectID, which compares the integer internal
        /// ID.
        /// </summary>
        public static SearchCondition DisplayID(string displayID)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDisplayID, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeText, displayID);
            return sc;
        }

        /// <summary>
        /// Shortcut for ObjectTypeID with the built-in document type, recreated on each access.
        /// </summary>
        public static SearchCondition Documents
        {
            get
            {
                return ObjectTypeID((int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument);
            }
        }

        public static SearchCondition Assignments
        {
            get
            {
                return ObjectTypeID((int)MFBuiltInObjectType.MFBuiltInObjectTypeAssignment);
            }
        }

        /// <summary>
        /// The list is copied with ToArray into a multi-select lookup value; a null list makes
        /// ToArray throw ArgumentNullException.
        /// </summary>
        public static SearchCondition LookupIDs (int propDefID, List<int> lookupIDs)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookupIDs.ToArray());
            return sc;
        }

        public static SearchCondition LookupID(int propDefID, int lookupID)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeLookup, lookupID);
            return sc;
        }

        /// <summary>
        /// Exact equality on a single-line text property.
        /// </summary>
        public static SearchCondition TextProperty(int propDefID, string value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeText, value);
            return sc;
        }

        /// <summary>
        /// Same expression as TextProperty, but with the NotEqual operator.
        /// </summary>
        public static SearchCondition TextPropertyNotEqual(int propDefID, string value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeNotEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeText, value);
            return sc;
        }

        /// <summary>
        /// Uses Contains instead of Equal, so the value matches anywhere inside the multi-line text
        /// rather than needing the whole text to be equal.
        /// </summary>
        public static SearchCondition MultilineTextProperty(int propDefID, string value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeContains;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeMultiLineText, value);
            return sc;
        }

        /// <summary>
        /// These typed factories differ only in the data type passed to SetValue. The floating
        /// version compares a double for exact equality.
        /// </summary>
        public static SearchCondition IntegerProperty(int propDefID, int value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeInteger, value);
            return sc;
        }

        public static SearchCondition BooleanProperty(int propDefID, bool value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, value);
            return sc;
        }

        public static SearchCondition FloatingProperty(int propDefID, double value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeFloating, value);
            return sc;
        }

        /// <summary>
        /// Date, time and timestamp conditions all take a DateTime. They differ only in the M-Files
        /// data type tag, which decides how the value is compared.
        /// </summary>
        public static SearchCondition DateProperty(int propDefID, DateTime value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeDate, value);
            return sc;
        }

        public static SearchCondition TimeProperty(int propDefID, DateTime value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeTime, value);
            return sc;
        }

        public static SearchCondition TimeStampProperty(int propDefID, DateTime value)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.Expression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeTimestamp, value);
            return sc;
        }

        /// <summary>
        /// Matches any file name against a wildcard pattern. Pass the extension without a dot:
        /// "pdf" becomes "*.pdf".
        /// </summary>
        public static SearchCondition FileExtension(string fileExtension)
        {
            SearchCondition sc = new SearchCondition();
            sc.ConditionType = MFConditionType.MFConditionTypeMatchesWildcardPattern;
            sc.Expression.SetFileValueExpression(MFFileValueType.MFFileValueTypeFileName);
            sc.TypedValue.SetValue(MFDataType.MFDatatypeText, "*." + fileExtension);
            return sc;
        }
    }
}
