/*
 * Connector that uses the "SCCM" export folder and the SCCM_Exporter record. After the base class
 * has run the exporter, Import runs six import rules in a fixed order through ImportManagerTool.
 */
using System;
using System.Threading;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    class SCCMConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER { get; } = "SCCM";

        public SCCMConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.SCCM_Exporter)
        {
        }

        public override void Import()
        {
            // If any rule throws, the remaining rules are skipped and the error is only logged.
            try
            {
                // There is a 4000 ms pause after each rule, so six rules add 24 seconds of sleep
                // to every import.
                int wait = 4000;

                ImportManagerTool importMgr = new ImportManagerTool();
                importMgr.Import(ImportManagerTool.ImportRuleID.SCCM_Clients);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.SCCM_Computers);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.SCCM_Assets);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.SCCM_Users);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.SCCM_Software);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.SCCM_User_Software);
                Thread.Sleep(wait);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }
    }
}
