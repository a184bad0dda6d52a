using System;
using System.Globalization;
using System.Web;

namespace MqUtilsNET
{
    /// <summary>
    /// The census helpers under the name the services and importers use; each hands on to MqCenUtilsNET.MqCenUtils
    /// where that one has the member.
    /// </summary>
    public static class MqCenUtils
    {
        public static string Decrypt(string s)
        {
            return MqCenUtilsNET.MqCenUtils.Decrypt(s);
        }

        /// <summary>The value as an int; 0 for null, DBNull and text that is not a whole number (an action's name).</summary>
        public static int IfNullL(object oValue)
        {
            int iValue;
            return oValue is string && !int.TryParse(((string)oValue).Trim(), out iValue) ? 0 : MqCenUtilsNET.MqCenUtils.IfNullL(oValue);
        }

        /// <summary>The value as text; "" for null and DBNull.</summary>
        public static string IfNull(object oValue)
        {
            return MqCenUtilsNET.MqCenUtils.IfNull(oValue);
        }

        /// <summary>True when the text reads as a number (invariant culture).</summary>
        public static bool IsNumeric(string s)
        {
            double dValue;
            return !string.IsNullOrWhiteSpace(s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);
        }

        /// <summary>Decodes URL-encoded text (%XX and + for a space); "" for null.</summary>
        public static string URLDecode(string s)
        {
            return s == null ? "" : HttpUtility.UrlDecode(s);
        }

        /// <summary>True when the recordset has a column of that name (case-insensitive).</summary>
        public static bool FieldExistsInRec(ADODB.Recordset rs, string sFieldName)
        {
            for (int i = 0; i < rs.Fields.Count; i++)
            {
                if (string.Equals(rs.Fields[i].Name, sFieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
