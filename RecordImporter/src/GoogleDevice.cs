using System;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>An asset whose Chrome device is to be updated in Google: its record ID and its device ID (ExternalID).</summary>
    public class AssetRequest
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
    }

    public class GoogleDevice
    {
        /// <summary>The device properties Google lets an update change.</summary>
        private static readonly string[] UpdatableProperties = { "AnnotatedUser", "AnnotatedLocation", "AnnotatedAssetId", "Notes", "OrgUnitPath" };

        /// <summary>
        /// The update of the asset's device: its ID from the request, and each updatable property the rule maps from Google
        /// to a field, with the asset's value of that field.
        /// </summary>
        public static ChromeOsDevice ConvertToDeviceToUpdateInGoogle(AssetRequest asset, ImportRule importRule, MqCensusSessionCore session)
        {
            var device = new ChromeOsDevice { DeviceId = asset.ExternalID };
            DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(asset.ID);
            foreach (MappedField mapped in importRule.MappedFields.Where(m => !m.Disabled))
            {
                string property = UpdatableProperties.FirstOrDefault(p => p.Equals(mapped.ExternalFieldName, StringComparison.OrdinalIgnoreCase));
                if (property != null && record != null)
                {
                    typeof(ChromeOsDevice).GetProperty(property).SetValue(device, record.GetFieldValueS(mapped.FieldID));
                }
            }
            return device;
        }
    }
}
