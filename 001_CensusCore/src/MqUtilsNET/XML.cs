using System;

namespace MqUtilsNET
{
    /// <summary>
    /// Helpers for XML files.
    /// </summary>
    public static class XML
    {
        /// <summary>
        /// Opens a recordset that ADO persisted as XML (rows are z:row elements of the "#RowsetSchema" namespace,
        /// one attribute per column). Null, after logging, when the file cannot be read.
        /// </summary>
        public static ADODB.Recordset ADOXMLToRecordset(string sPath)
        {
            try
            {
                ADODB.Recordset rs = new ADODB.Recordset();
                rs.Open(sPath, "Provider=MSPersist;", ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, (int)ADODB.CommandTypeEnum.adCmdFile);
                return rs;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, "XML.ADOXMLToRecordset: cannot read " + sPath);
                return null;
            }
        }
    }
}
