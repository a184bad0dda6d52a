namespace VNDBUtils
{
    /// <summary>
    /// A field that code names in advance: its ID in the project's field definitions and its column.
    /// </summary>
    public class DeclaredDtsField
    {
        public DeclaredDtsField(int iID, string sName)
        {
            ID = iID;
            Name = sName;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
    }
}
