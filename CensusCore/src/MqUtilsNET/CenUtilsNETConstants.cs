namespace MqUtilsNET
{
    public static class CenUtilsNETConstants
    {
        /// <summary>How dates and times are written in the texts the product keeps (logs of records).</summary>
        public const string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm:ss";
    }
}
