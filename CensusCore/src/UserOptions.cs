/*
 * Stores and reads per-user option strings in the tblOptions table, keyed by user ID and setting
 * number. SaveSettingValue opens an ADO recordset for the matching row and either edits it or adds
 * a new row. GetSettingValue reads the value back through the session's users data store and
 * returns an empty string when nothing comes back.
 */
using System;
using Entities;
using MqDBTools404;
using ADODB;
using Mqsysutils40;



namespace CensusCore
{
    public class UserOptions
    {
        private CensusSessionCore _mqCensusSessionCore;

        public UserOptions(CensusSessionCore mqCensusHelper)
        {
            this._mqCensusSessionCore = mqCensusHelper;
        }

        public void SaveSettingValue(int SettingID, long UserID, string Value)
        {
            string strSQL = "SELECT * FROM [tblOptions] WHERE [nUserID] = {0} AND [nSetting] = {1}";

            strSQL = string.Format(strSQL, UserID, SettingID);

            Connection oConn = new Connection();

            oConn.ConnectionString = _mqCensusSessionCore.GetUsersAndContactsConnectionString();

            Recordset oRs = new Recordset();

            // Optimistic locking with a static cursor lets the opened recordset be edited and
            // added to, which the Update call below needs.
            oRs.LockType = LockTypeEnum.adLockOptimistic;
            oRs.CursorType = CursorTypeEnum.adOpenStatic;
            oConn.Open();
            try
            {
                oRs.Open(strSQL, oConn);

                if (!oRs.EOF)
                {
                    oRs.Fields["tValue"].Value = Value;
                }
                else
                {
                    oRs.AddNew(System.Type.Missing, System.Type.Missing);
                    oRs.Fields["tValue"].Value = Value;
                    oRs.Fields["nSetting"].Value = SettingID;
                    oRs.Fields["nUserID"].Value = UserID;
                    CMQADOUtilities utl = new CMQADOUtilities();
                    // The new row's nID is the table's current largest nID plus one, looked up on
                    // the same open connection.
                    oRs.Fields["nID"].Value = utl.GetMaxID(ref oConn, "tblOptions", "nID") + 1;
                }


                // One Update call writes either the edited existing row or the newly added row.
                oRs.Update(System.Type.Missing, System.Type.Missing);
                oRs.Close();
            }
            finally
            {
                oConn.Close();
            }
        }

        public string GetSettingValue(int SettingID, long UserID)
        {
            string strSQL = "SELECT [tValue] FROM [tblOptions] WHERE [nUserID] = {0} AND [nSetting] = {1}";
            strSQL = String.Format(strSQL, UserID, SettingID);
            object value = _mqCensusSessionCore.GetUsersDataStore().ExecuteScalar(strSQL);


            // A null scalar result, meaning no matching row, becomes "".
            if (value == null) value = "";

            return value.ToString();

        }
    }
}
