/*
 * Connector that uses the "Solarwinds" export folder and the NCM_SolarWinds_Integration record.
 * Its Import runs the nodes rule and then the interfaces rule.
 */
using System;
using System.Threading;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    class SolarWindsConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER { get; } = "Solarwinds";

        public SolarWindsConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.NCM_SolarWinds_Integration)
        {
        }

        public override void Import()
        {
            try
            {
                // There is a 4000 ms pause after each of the two rules, 8 seconds in all. If the
                // first rule throws, the second is skipped.
                int wait = 4000;

                ImportManagerTool importMgr = new ImportManagerTool();
                importMgr.Import(ImportManagerTool.ImportRuleID.SolarWindsNCMNodes);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.SolarWindsNCMInterfaces);
                Thread.Sleep(wait);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }
    }
}
