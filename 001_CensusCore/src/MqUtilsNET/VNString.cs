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
    }
}
