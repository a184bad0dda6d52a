/*
 * Copies every sub-record of one base record onto another record for COM callers. Initialize must
 * run first to store the application and the sub-record field that the later calls use. Copy calls
 * Load, which queries the field's table for the composite IDs of the base record and wraps each
 * row in a SubRec, then copies each one to the new record ID. Errors are logged and reported as
 * false or null instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MqUtilsNET;
using MqCenX20;
using ADODB;
using VNDBUtils;

namespace CensusCore
{
    [ComVisible(true)]
    public class SubRecMgr
    {
        private IMqCenApp m_oCenApp;
        private MqDBTools404.CMqField m_oSubRecField;

        [ComVisible(true)]
        
        public Boolean Initialize(IMqCenApp oCenApp, MqDBTools404.CMqField oSubRecField)
        {
            try
            {
                m_oCenApp = oCenApp;
                m_oSubRecField = oSubRecField;

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
        [ComVisible(true)]
        public Boolean Copy(int iBaseRecordID, int iNewRecordID)
        {
            try
            {
                // Load returns null only on failure and an empty list when the base record has no
                // sub-records, so a record without any still makes Copy return true.
                List<SubRec> oSubRecs = Load(iBaseRecordID);
                if (oSubRecs != null)
                {
                    foreach (SubRec oSubRec in oSubRecs)
                    {
                        // The integer returned by each copy is not checked, so a single failed
                        // copy does not change the overall result.
                        oSubRec.Copy(iNewRecordID);
                    }
                }
                return oSubRecs != null;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        private List<SubRec> Load(int iBaseRecordID)
        {
            try
            {
                List<SubRec> oRet = new List<SubRec>();
                // Selects only the composite ID column, filtered on the base record's ID column;
                // for base record 42 the filter is that ID equal to 42.
                string sSQL = "SELECT [" + MqCenUtilsNET.Constants.FLD_COMPOSITE_ID + "] FROM [" + m_oSubRecField.TableName + "] WHERE [" + MqCenUtilsNET.Constants.FLD_ID + "]=" + iBaseRecordID;
                object oVal = null;
                MqDBTools404.cenDSConnectionReturnEnum oCenDSRetType = MqDBTools404.cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                Recordset oRS = MqCenUtilsNET.MqCenUtils.GetDataStore(m_oCenApp.CurrentProject.DataStores, m_oSubRecField.TableDSType).GetConnection(ref oCenDSRetType).Execute(sSQL, out oVal);
                if (oRS.EOF == false)
                {
                    while (oRS.EOF == false)
                    {
                        // Each composite ID goes through IfNullL before it becomes the SubRec's
                        // own ID, and every SubRec shares the same base record ID and field.
                        oRet.Add(new SubRec(m_oCenApp, m_oSubRecField, iBaseRecordID, MqCenUtilsNET.MqCenUtils.IfNullL(oRS.Fields[MqCenUtilsNET.Constants.FLD_COMPOSITE_ID])));
                        oRS.MoveNext();
                    }
                }
                oRS.Close();

                return oRet;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
    }
}
