namespace MqCenUtilsNET
{
    public static class Constants
    {
        /// <summary>A sub-record table's own row ID column.</summary>
        public const string FLD_COMPOSITE_ID = "nCompositeID";

        /// <summary>A sub-record table's column holding the ID of its parent record.</summary>
        public const string FLD_ID = "nID";
    }
}
