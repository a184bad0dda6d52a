namespace MqUtilsNET
{
    public static class MqUtils
    {
        /// <summary>The text as an SQL string literal: in single quotes, its own single quotes doubled.</summary>
        public static string SingleQuoteStringForSQL(string s)
        {
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }
    }
}
