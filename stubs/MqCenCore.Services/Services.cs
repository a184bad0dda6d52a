// Plain stand-ins for product services whose logic is not in this tree (application setup, JAMF, money
// transactions, asset maintenance, warranty lookup at the vendors, depreciation, organizational units, software
// installations, sample data, web views, the built-in import rules, the exporter setup, the location import and
// the organizations' KPIs): each only logs that it was called, and with what.
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    internal static class StandIn
    {
        internal static void Called(string sWhat)
        {
            MqEventLog.LogInformation("Stand-in " + sWhat + " called");
        }
    }

    public class SetupParams
    {
        public bool ExecutedFromDailyTask { get; set; }
    }

    public class ApplicationSetup
    {
        public void Setup(SetupParams oParams) { StandIn.Called("ApplicationSetup.Setup(ExecutedFromDailyTask=" + oParams.ExecutedFromDailyTask + ")"); }
    }

    public class MoneyTransactionMonitor
    {
        public void Process(MqCensusSessionCore oSession) { StandIn.Called("MoneyTransactionMonitor.Process"); }
    }

    public class AssetMaintenance
    {
        public AssetMaintenance(MqCensusSessionCore oSession) { }
        public void SetAssetTypeCost() { StandIn.Called("AssetMaintenance.SetAssetTypeCost"); }
    }

    public class WarrantyInfoUpdater
    {
        private readonly VNProject m_oAssets;
        public WarrantyInfoUpdater(VNProject oAssets) { m_oAssets = oAssets; }
        public void Update() { StandIn.Called("WarrantyInfoUpdater.Update(project " + (m_oAssets == null ? "none" : m_oAssets.Name) + ")"); }
    }

    public class DepreciationCalculator
    {
        public DepreciationCalculator(MqCensusSessionCore oSession) { }
        public void Calculate() { StandIn.Called("DepreciationCalculator.Calculate"); }
    }

    public class OrganizationalUnitCollection
    {
        public OrganizationalUnitCollection(MqCensusSessionCore oSession) { }
        public void ExecuteAssetMaintenanceTasks() { StandIn.Called("OrganizationalUnitCollection.ExecuteAssetMaintenanceTasks"); }
    }

    public class SWInstallation
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Asset_Type = new DeclaredDtsField(60, "AssetType");
        }
    }

    public class SWInstallationsCollection
    {
        public SWInstallationsCollection(MqCensusSessionCore oSession) { }
        public void ReconcileWithAssetInstances(string sCondition) { StandIn.Called("SWInstallationsCollection.ReconcileWithAssetInstances(" + sCondition + ")"); }
    }

    public class SampleData
    {
        public SampleData(MqCensusSessionCore oSession) { }
        public void Remove() { StandIn.Called("SampleData.Remove"); }
    }

    public class WebViewGenerator
    {
        public WebViewGenerator(MqCensusSessionCore oSession) { }
        public void GeneratePending() { StandIn.Called("WebViewGenerator.GeneratePending"); }
    }

    public class ImportManagerTool
    {
        public enum ImportRuleID
        {
            SCCM_Clients, SCCM_Computers, SCCM_Assets, SCCM_Users, SCCM_Software, SCCM_User_Software,
            SolarWindsNCMNodes, SolarWindsNCMInterfaces,
            VAMExportedHosts, VAMExportedNetwAdapters, VAMExportedNetInterfaces, VAMExportedScans, NCMDiscoveryCVE
        }

        public void Import(ImportRuleID eRule) { StandIn.Called("ImportManagerTool.Import(" + eRule + ")"); }
    }

    public class ExtConnectorSetup
    {
        public void Setup(string sFolder) { StandIn.Called("ExtConnectorSetup.Setup(" + sFolder + ")"); }
    }

    public static class ServiceStandIns
    {
        public static void Import(this VNLocationCollection oLocations) { StandIn.Called("Locations.Import"); }
        public static void UpdateKPIs(this OrganizationCollection oOrganizations) { StandIn.Called("Organizations.UpdateKPIs"); }
    }
}

namespace RecordImporter
{
    /// <summary>Stand-in for the JAMF import: a JAMF server cannot be had here, so it is never enabled.</summary>
    public class JAMFImporter
    {
        public JAMFImporter(MqCenCore.MqCensusSessionCore oSession) { }
        public bool IsEnabled { get { MqEventLog.LogInformation("Stand-in JAMFImporter.IsEnabled called"); return false; } }
        public void SyncAll() { MqEventLog.LogInformation("Stand-in JAMFImporter.SyncAll called"); }
    }
}

namespace MqHRITActionExec
{
    /// <summary>Stand-in for the action executer: it only logs that it was called.</summary>
    public class MqHRITActionExec
    {
        public void ExecuteActions(MqCenCore.MqCensusSessionCore oSession) { MqEventLog.LogInformation("Stand-in MqHRITActionExec.ExecuteActions called"); }
    }
}
