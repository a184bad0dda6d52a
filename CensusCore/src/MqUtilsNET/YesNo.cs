namespace MqUtilsNET
{
    public class YesNo
    {
        public enum Values
        {
            No = 0,
            Yes = 1
        }

        /// <summary>"Y", "Yes", "1" and "True" (any case) are Yes; anything else is No.</summary>
        public static Values Parse(object oValue)
        {
            string s = (oValue ?? "").ToString().Trim().ToUpperInvariant();
            return s == "Y" || s == "YES" || s == "1" || s == "TRUE" ? Values.Yes : Values.No;
        }
    }
}
