using Newtonsoft.Json;

namespace MqUtilsNET
{
    public class VNString
    {
        public VNString()
        {
        }

        /// <summary>
        /// Escapes a value for the engine's "fieldID=value;fieldID=value" record-info text, which the engine
        /// decodes with Uri.UnescapeDataString.
        /// </summary>
        public static string PropStringEncode(string s)
        {
            if (s == null)
            {
                return "";
            }
            return s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
        }

        /// <summary>The text as the content of a data grid's XML cell (&amp;, &lt;, &gt;, quotes escaped).</summary>
        public static string EncodeXMLValueForDataGrid(string s)
        {
            return System.Security.SecurityElement.Escape(s ?? "");
        }

        /// <summary>The object as JSON text (Newtonsoft.Json, default settings).</summary>
        public static string JSON_Serialize(object oValue)
        {
            return JsonConvert.SerializeObject(oValue);
        }

        /// <summary>
        /// The text in single quotes for a Google search query (name='x'); a backslash or single quote inside is
        /// escaped with a backslash, as that query syntax needs.
        /// </summary>
        public static string SurroundSingleQuote(string s)
        {
            return "'" + (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }
    }
}
