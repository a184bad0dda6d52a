using System;

namespace VNDBUtils
{
    /// <summary>The values of a text field.</summary>
    public static class DtsField_Text
    {
        /// <summary>Whether two values are the same text: ignoring case and the spaces around them, none being "".</summary>
        public static bool Equal(string sValue1, string sValue2)
        {
            return string.Equals((sValue1 ?? "").Trim(), (sValue2 ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
