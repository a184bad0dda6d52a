using System;
using System.Globalization;
using System.Text;

namespace MqCenUtilsNET
{
    public static class MqCenUtils
    {
        /// <summary>
        /// The product's cipher is not in this build: it keeps encrypted values as base64 of their UTF-8 text,
        /// which this reverses.
        /// </summary>
        public static string Decrypt(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim()));
        }

        /// <summary>The value as text; "" for null and DBNull. Takes an ADODB.Field (its Value) or a plain value.</summary>
        public static string IfNull(object oValue)
        {
            object o = ValueOf(oValue);
            return o == null ? "" : Convert.ToString(o);
        }

        /// <summary>The value as an int; 0 for null, DBNull and empty text. Takes an ADODB.Field (its Value) or a plain value.</summary>
        public static int IfNullL(object oValue)
        {
            object o = ValueOf(oValue);
            if (o == null || (o is string && ((string)o).Trim() == ""))
            {
                return 0;
            }
            return Convert.ToInt32(o);
        }

        public static MqDBTools404.CMqDataStore GetDataStore(MqDBTools404.CMqDataStoreCollection oStores, MqDBTools404.cenDataStoreType eType)
        {
            return oStores.Item(eType);
        }

        /// <summary>Closes the recordset; null and a recordset that is already closed are fine.</summary>
        public static void CloseRecordsetADO(ADODB.Recordset rs)
        {
            if (rs == null)
            {
                return;
            }
            try
            {
                rs.Close();
            }
            catch (Exception)
            {
                // Already closed.
            }
        }

        /// <summary>
        /// items and keys are the arrays of a Scripting.Dictionary (Items() and Keys()): gives the item whose key
        /// is key, or null.
        /// </summary>
        public static object GetObjectFromArray(object items, object keys, int key)
        {
            Array arrItems = items as Array;
            Array arrKeys = keys as Array;
            if (arrItems == null || arrKeys == null)
            {
                return null;
            }

            string sKey = key.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < arrKeys.Length && i < arrItems.Length; i++)
            {
                if (Convert.ToString(arrKeys.GetValue(i), CultureInfo.InvariantCulture) == sKey)
                {
                    return arrItems.GetValue(i);
                }
            }
            return null;
        }

        private static object ValueOf(object oValue)
        {
            ADODB.Field oField = oValue as ADODB.Field;
            object o = oField != null ? oField.Value : oValue;
            return o == DBNull.Value ? null : o;
        }
    }
}
