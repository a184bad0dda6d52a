namespace VNDBUtils
{
    /// <summary>
    /// A field that code names in advance: its ID in the project's field definitions and its column.
    /// </summary>
    public class DeclaredDtsField
    {
        public DeclaredDtsField(int iID, string sName, string sGID = null)
        {
            ID = iID;
            Name = sName;
            GID = sGID ?? sName;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        /// <summary>The field's global ID (tblFields.tGlobalID).</summary>
        public string GID { get; private set; }
    }
}
