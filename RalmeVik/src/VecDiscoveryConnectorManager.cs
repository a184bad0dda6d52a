/*
 * Connector that uses the "VAM" export folder and the VAM_Exporter record. Import runs five rules
 * in order: exported hosts, network adapters, network interfaces, scans, then the CVE rule.
 */
using System;
using System.Threading;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    class VecDiscoveryConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER { get; } = "VAM";

        public VecDiscoveryConnectorManager(MqCensusSessionCore session) : base(session,ConfigurationItem.RecordIDs.VAM_Exporter)
        {
        }

        public override void Import()
        {
            try
            {
                // Each rule is followed by a 4000 ms pause, 20 seconds over all five. An exception
                // stops the remaining rules and is only logged.
                int wait = 4000;

                ImportManagerTool importMgr = new ImportManagerTool();
                importMgr.Import(ImportManagerTool.ImportRuleID.VAMExportedHosts);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.VAMExportedNetwAdapters);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.VAMExportedNetInterfaces);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.VAMExportedScans);
                Thread.Sleep(wait);

                importMgr.Import(ImportManagerTool.ImportRuleID.NCMDiscoveryCVE);
                Thread.Sleep(wait);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }
    }
}
