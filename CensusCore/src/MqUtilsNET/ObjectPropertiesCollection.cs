using System;
using System.Collections;
using System.Data;
using System.Reflection;

namespace MqUtilsNET
{
    /// <summary>
    /// Reads values from objects by property name, for importers that map outside objects to fields.
    /// </summary>
    public class ObjectPropertiesCollection
    {
        /// <summary>
        /// The value at a dotted path of public properties ("Address.City", names matched case-insensitively);
        /// a DataRow source gives its column of that name. Null when a step is null or missing, and for DBNull.
        /// </summary>
        public static object GetPropValue(string sPropertyPath, object oSource)
        {
            DataRow oRow = oSource as DataRow;
            if (oRow != null)
            {
                return oRow.Table.Columns.Contains(sPropertyPath) && oRow[sPropertyPath] != DBNull.Value ? oRow[sPropertyPath] : null;
            }
            object oValue = oSource;
            foreach (string sName in sPropertyPath.Split('.'))
            {
                PropertyInfo oProp = oValue == null ? null : oValue.GetType().GetProperty(sName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (oProp == null || oProp.GetIndexParameters().Length > 0)
                {
                    return null;
                }
                oValue = oProp.GetValue(oValue, null);
            }
            return oValue;
        }

        /// <summary>True for a collection of values (anything enumerable but a string).</summary>
        public static bool IsList(object oValue)
        {
            return oValue is IEnumerable && !(oValue is string);
        }

        /// <summary>
        /// For a string cell: the text of the first item of collectionValue, the collection that property prop
        /// (of source or of an object below it) holds; "" when the collection is empty.
        /// </summary>
        public static object FirstInCollection<T>(T source, PropertyInfo prop, object collectionValue)
        {
            IEnumerable oItems = collectionValue as IEnumerable;
            if (oItems != null)
            {
                foreach (object oItem in oItems)
                {
                    return MqCenUtils.IfNull(oItem);
                }
            }
            return "";
        }
    }
}
