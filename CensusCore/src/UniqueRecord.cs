using System;
using System.Runtime.InteropServices;
using ADODB;
using MqUtilsNET;

namespace CensusCore
{
    [ComVisible(true)]
    class UniqueRecord
    {
        string m_sTableNameToCheck = "";
        string m_sIDFldName = "";
        string m_sUniqueValueFldName = "";
        MqDBTools404.CMqDataStore m_dsDatastore;

        /// <summary>
        /// Initialize the class with the various needed values.
        /// </summary>
        /// <param name="sTableNameToCheck">The name of the table that we want to verify the uniqueness of the records for.</param>
        /// <param name="sIDFldName">The name of the field in sTableNameToCheck that contains the ID or index field for the table.</param>
        /// <param name="sUniqueValueFldName">The name of the field in sTableNameToCheck that we want to verify for uniqueness.</param>
        /// <param name="dsDatastore">The datastore that the sUniqueValueFldName is in.</param>
        [ComVisible(true)]
        public void Init(string sTableNameToCheck, string sIDFldName, string sUniqueValueFldName, MqDBTools404.CMqDataStore dsDatastore)
        {
            // The names are wrapped in square brackets when the query is built, so they are passed
            // without brackets.
            m_sTableNameToCheck = sTableNameToCheck;
            m_sIDFldName = sIDFldName;
            m_sUniqueValueFldName = sUniqueValueFldName;
            m_dsDatastore = dsDatastore;
        }

        [ComVisible(true)]
        public Boolean Exists(string sUniqueValue, out int iExistingID, int iExcludeID = 0, string sAdditionalWhere = "")
        {
            try
            {
                Boolean bRet = false;
                iExistingID = 0;

                // Single quotes in the value are doubled for the SQL literal, so O'Brien becomes
                // 'O''Brien'. A null value throws and Exists returns false.
                string sSQL = "SELECT [" + m_sIDFldName + "] FROM [" + m_sTableNameToCheck + "] WHERE ([" + m_sUniqueValueFldName + "]='" + sUniqueValue.Replace("'", "''") + "'";
                // Zero or a negative ID excludes nothing. A positive one skips that record, such
                // as the one being edited, so it doesn't match itself.
                if (iExcludeID > 0)
                {
                    sSQL += " AND [" + m_sIDFldName + "]<>" + iExcludeID;
                }
                // Closes the group of value and exclusion before sAdditionalWhere is ANDed on as
                // raw SQL. For example: WHERE ([Name]='x' AND [ID]<>5) AND (Active=1).
                sSQL += ")";
                if(sAdditionalWhere != "")
                {
                    sSQL += " AND (" + sAdditionalWhere + ")";
                }

                MqDBTools404.cenDSConnectionReturnEnum oCenDSReturnType = MqDBTools404.cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                object oVal;
                Recordset oRS = m_dsDatastore.GetConnection(ref oCenDSReturnType).Execute(sSQL, out oVal, 0);
                // Only the first matching row's ID is reported, even when several records share
                // the value.
                if (oRS.EOF == false)//If there are records...
                {
                    bRet = true;
                    iExistingID = MqCenUtilsNET.MqCenUtils.IfNullL(oRS.Fields[m_sIDFldName]);
                }

                oRS.Close();

                return bRet;
            }
            catch (Exception ex)
            {
                // On error the caller sees the same result as no match: false and ID 0.
                MqEventLog.LogError(ex);
                iExistingID = 0;
                return false;
            }
        }
    }
}
