using System;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Google's Chrome OS devices as computer assets: the external ID is the device ID, with its serial number and OU;
    /// the rule's mapping adds the device's other properties. After each page it reads the next one of the request.
    /// </summary>
    public class GoogleAssetConverter : AssetConverter<ChromeOsDevice, ChromeOsDevices>
    {
        private const int MAX_RETRIES = 20;
        private readonly DateTime _importFrom;

        public GoogleAssetConverter(VNProject assetProject, ImportRule rule, DateTime importFrom) : base(assetProject.Session, rule)
        {
            _importFrom = importFrom;
        }

        public override bool BeforeStartImport(ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            ImpRuleDefinition.Logger.LogInformation("Importing the Chrome OS devices synchronized since " + _importFrom, MqEventLog.EventLogLevel.SimpleScreenMessage);
            return base.BeforeStartImport(importProcess);
        }

        public override void FillSpecificData(ChromeOsDevice source, AssetBase target)
        {
            target.ExternalID = source.DeviceId;
            target.AdditionalData.Add(Asset.DtsFields.ExternalID, source.DeviceId);
            target.AdditionalData.Add(Asset.DtsFields.SerialNumber, source.SerialNumber);
            target.AdditionalData.Add(Asset.DtsFields.Organizational_Unit, source.OrgUnitPath);
            target.AdditionalData.Add(Asset.DtsFields.AssetType, (int)ConfigurationItem.DtsFields.SyncEntities.Computers);
        }

        public override bool AfterPageImport(object request, ref ChromeOsDevices page)
        {
            var listRequest = (ChromeosdevicesResource.ListRequest)request;
            if (string.IsNullOrEmpty(page.NextPageToken))
            {
                return false;
            }
            listRequest.PageToken = page.NextPageToken;
            page = GoogleConnector.ExecuteRequest(listRequest, MAX_RETRIES, 2000, ImpRuleDefinition, listRequest.PageToken);
            return page != null;
        }
    }
}
