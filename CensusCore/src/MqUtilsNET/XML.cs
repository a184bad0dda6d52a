namespace MqUtilsNET
{
    /// <summary>
    /// Helpers for XML files.
    /// </summary>
    public static class XML
    {
        /// <summary>
        /// Opens a recordset that ADO persisted as XML (rows are z:row elements of the "#RowsetSchema" namespace,
        /// one attribute per column). A file that cannot be read throws, for the caller to log.
        /// </summary>
        public static ADODB.Recordset ADOXMLToRecordset(string sPath)
        {
            ADODB.Recordset rs = new ADODB.Recordset();
            rs.Open(sPath, "Provider=MSPersist;", ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, (int)ADODB.CommandTypeEnum.adCmdFile);
            return rs;
        }
    }
}
