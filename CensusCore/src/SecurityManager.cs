/*
 * Builds a SELECT statement that lists the rows of a feature's table that the current user may
 * access. The feature is mapped to a table name, a table type and a feature ID list. A security
 * manager bound to the active session and the users data store then produces the alias and WHERE
 * clause. These are formatted into one query, and any error is rethrown unchanged.
 */
using ADODB;
using MqCenInt;
using MqCenX20;
using MqCenUtilsNET;
using MqRulesNET;
using MqUtilsNET;
using MqCensusWeb;
using System;
using ASPTypeLibrary;
using MqCensusWeb65;
using VNDBUtils;

namespace CensusCore
{
    public class SecurityManager
    {
        public enum SecurityFeature { Widget }
        CensusSessionCore _mqCensusSessionCore;
        public SecurityManager(CensusSessionCore mqCensusSessionCore)
        {
            _mqCensusSessionCore = mqCensusSessionCore;
        }
        public string GetAvailableObjectsSQL(SecurityFeature securityFeature)
        {
            try
            {
                string tableName = "";
                cenTableTypeID tableType = cenTableTypeID.cenTableTypeID_Widget;
                string sFeatureIDs = "";

                if (securityFeature == SecurityFeature.Widget)
                {
                    tableName = "tblWidget";
                    tableType = cenTableTypeID.cenTableTypeID_Widget;
                    sFeatureIDs = "115";
                }


                string sAlias = "";
                IMqSecurityMgr oMgr = (IMqSecurityMgr)new CMqSecurityMgr ();
                // The active session is selected before Initialize, so the security manager reads
                // rights from that session rather than from whichever one was current before.
                _mqCensusSessionCore.UseActiveSession();
                oMgr.Initialize(_mqCensusSessionCore.ActualSession, _mqCensusSessionCore.GetUsersDataStore().MQDataStore);
                string sAvailableObjectsWhere = oMgr.GetAvailableObjectsWhere(sFeatureIDs, tableType, false, ref sAlias);

                // The alias returned by reference is placed after AS, so the WHERE clause can
                // refer to the table through it.
                return string.Format("SELECT * FROM [{0}] AS {1} WHERE {2}", tableName, sAlias, sAvailableObjectsWhere);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
