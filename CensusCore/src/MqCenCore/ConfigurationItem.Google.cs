/*
 * Gives the session a manager of its configuration items, and lists the Google import rules' IDs
 * by querying the import-rules project.
 */
using System;
using System.Data;
using System.Linq;
using MqDBTools404;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        public ConfigurationItemManager ConfigurationItems
        {
            // Creates a new manager on each read; it holds only the session, so nothing is cached
            // between reads.
            get { return new ConfigurationItemManager(this); }
        }
    }

    public partial class ConfigurationItemManager
    {
        /// <summary>The IDs of the Google import rules.</summary>
        public int[] GetGoogleIntegrationIDs()
        {
            VNProject oRules = m_oSession.Projects.Get(VNProject.ProjTemplate.ImportRules);
            // Returns the rules whose SourceSystem is Google, with their IDs in ascending order;
            // the result is an empty array, not null, when the session has no import-rules
            // project.
            return oRules == null ? new int[0] : oRules.ExecuteQuery("SELECT [nID] FROM [tblDts] WHERE [SourceSystem] = ? ORDER BY [nID]", cenDataStoreType.cenDat, (int)ImportRule.SourceSystemType.Google)
                .Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
        }
    }
}
