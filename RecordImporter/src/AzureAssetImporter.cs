/*
 * Reads devices from Microsoft Graph page by page and hands them to the import process as computer
 * assets. AzureAssetImporter picks the request and converter for Intune or Entra ID devices and
 * sets the import parameters. Each converter fills the asset's IDs, name, type and source fields
 * and fetches the next page. The Intune converter also assigns primary users first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Imports the computers of an MS-Graph rule into the assets project through the asset converter: Intune's managed
    /// devices, each assigned to its primary user, and Entra ID's devices. Their counters and log are the rule's log 2;
    /// the first device import of a run starts them.
    /// </summary>
    public class AzureAssetImporter
    {
        public ImportRule _importRule;
        private readonly VNProject _assetProject;
        /// <summary>
        /// False until this object's first Import call. Only that call resets the counters of log
        /// 2, so after ImportDevices then ImportEntraDevices the totals cover both sources rather
        /// than Entra ID alone.
        /// </summary>
        private bool _countersStarted;

        public AzureAssetImporter(VNProject assetProject, ImportRule importRule)
        {
            _assetProject = assetProject;
            _importRule = importRule;
        }

        public void ImportDevices(AzureConnector connector)
        {
            Import(connector, connector.GetGraphClient().DeviceManagement.ManagedDevices.Request(), new IntuneDeviceConverter(_assetProject, _importRule, connector), "Intune");
        }

        public void ImportEntraDevices(AzureConnector connector)
        {
            Import(connector, connector.GetGraphClient().Devices.Request(), new EntraDeviceConverter(_assetProject, _importRule, connector), "Entra ID");
        }

        private void Import<S>(AzureConnector connector, CollectionRequest<S> request, AzureDeviceConverter<S> converter, string source) where S : Entity
        {
            var parameters = new ImportProcessParameters { LogNumber = 2, EraseLogOnStart = false, ResetCountersOnStart = !_countersStarted, FirstLogHeader = "Devices from " + source };
            _countersStarted = true;
            _importRule.Logger.LogInformation("Importing the devices of " + source, MqEventLog.EventLogLevel.Minor);
            Task<CollectionPage<S>> firstPage = request.GetAsync();
            // Only a first page that arrived in time and without error is imported. ImportProcess
            // takes the page by reference, and the converter's AfterPageImport replaces it with
            // each following page.
            if (connector.WaitForTask(firstPage))
            {
                CollectionPage<S> page = firstPage.Result;
                new ImportProcess<S, AssetBase, CollectionPage<S>>(_assetProject, _importRule, parameters).Import(request, ref page, converter);
            }
            else
            {
                // When the first page failed, the log is still committed under this source's
                // header, after WaitForTask wrote the reason, and no device of this source is
                // imported.
                _importRule.CommitLog(parameters.LogNumber, parameters.FirstLogHeader);
            }
        }
    }

    /// <summary>Graph devices as computer assets (the asset type of the Computers choice); after each page it reads the next.</summary>
    public abstract class AzureDeviceConverter<S> : AssetConverter<S, CollectionPage<S>> where S : Entity
    {
        protected readonly VNProject _assetProject;
        private readonly AzureConnector _connector;

        protected AzureDeviceConverter(VNProject assetProject, ImportRule rule, AzureConnector connector) : base(assetProject.Session, rule)
        {
            _assetProject = assetProject;
            _connector = connector;
        }

        protected void FillComputer(AssetBase target, string externalID, string name)
        {
            target.ExternalID = externalID;
            // The external ID goes both to the asset and to its ExternalID field; the Intune
            // converter looks up each device's record by this ID after its page is imported.
            target.AdditionalData.Add(Asset.DtsFields.ExternalID, externalID);
            target.AdditionalData.Add(Asset.DtsFields.Name, name);
            target.AdditionalData.Add(Asset.DtsFields.AssetType, (int)ConfigurationItem.DtsFields.SyncEntities.Computers);
        }

        public override bool AfterPageImport(object request, ref CollectionPage<S> page)
        {
            // A missing next page and a next page that failed or timed out both return false. True
            // means page now holds the next page.
            if (page.NextPageRequest == null)
            {
                return false;
            }
            Task<CollectionPage<S>> next = page.NextPageRequest.GetAsync();
            if (!_connector.WaitForTask(next))
            {
                return false;
            }
            page = next.Result;
            return true;
        }
    }

    public class IntuneDeviceConverter : AzureDeviceConverter<ManagedDevice>
    {
        public IntuneDeviceConverter(VNProject assetProject, ImportRule rule, AzureConnector connector) : base(assetProject, rule, connector)
        {
        }

        public override void FillSpecificData(ManagedDevice source, AssetBase target)
        {
            FillComputer(target, source.Id, source.DeviceName);
            target.AdditionalData.Add(Asset.DtsFields.SerialNumber, source.SerialNumber);
        }

        /// <summary>Assigns each asset of the page to the device's primary user, when the census has that user.</summary>
        public override bool AfterPageImport(object request, ref CollectionPage<ManagedDevice> page)
        {
            // Devices with no user principal name, and those whose record is not found by device
            // ID, get no primary user. This loop must run before base.AfterPageImport, which
            // replaces page with the next one.
            foreach (ManagedDevice device in page.Where(d => !string.IsNullOrEmpty(d.UserPrincipalName)))
            {
                DtsRecord record = GetEntityWithExternalID(device.Id, this);
                if (record != null)
                {
                    AzureImporter.ProcessUsers(new Asset(_assetProject, record.ID) { PrimaryUser = device.UserPrincipalName }, _assetProject.Session);
                }
            }
            return base.AfterPageImport(request, ref page);
        }
    }

    public class EntraDeviceConverter : AzureDeviceConverter<Device>
    {
        public EntraDeviceConverter(VNProject assetProject, ImportRule rule, AzureConnector connector) : base(assetProject, rule, connector)
        {
        }

        /// <summary>The device's extension attributes go to the asset's notes.</summary>
        public override void FillSpecificData(Device source, AssetBase target)
        {
            FillComputer(target, source.Id, source.DisplayName);
            // A null AdditionalData is read as empty. A dictionary holds the extensionAttributes
            // key at most once, so ParseExtensionAttributes runs zero or one time.
            foreach (KeyValuePair<string, object> extensions in (source.AdditionalData ?? new Dictionary<string, object>()).Where(a => a.Key == "extensionAttributes"))
            {
                AzureImporter.ParseExtensionAttributes(target, extensions);
            }
        }
    }
}
