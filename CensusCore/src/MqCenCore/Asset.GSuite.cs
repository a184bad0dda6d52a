using VNDBUtils;

namespace MqCenCore
{
    public partial class AssetBase
    {
        /// <summary>The action queued for the asset's device (an Asset.Action, by name or number), or null.</summary>
        public string ToDoActions { get; set; }
    }

    public partial class Asset
    {
        public static partial class DtsFields
        {
            /// <summary>What was done to the asset's device, one line each.</summary>
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(200, "ActivityLog");
        }

        /// <summary>The actions that can be queued (ToDoActions) for a Google Chrome device.</summary>
        public enum Action
        {
            ReplacementSameType = 1,
            ReplacementDifferentType = 2,
            RetiringDevice = 3,
            UpgradeTransfer = 4,
            Disable = 5,
            Enable = 6,
            Powerwash = 7,
            Reboot = 8,
            WipeUsers = 9
        }

        /// <summary>The asset of the record: its ID, external ID, serial number and queued action.</summary>
        public Asset(DtsRecord oRecord) : base(oRecord.Project)
        {
            m_oProject = oRecord.Project;
            DtsRecAsset = oRecord;
            ID = oRecord.ID;
            ExternalID = oRecord.GetFieldValueS(DtsFields.ExternalID);
            SerialNumber = oRecord.GetFieldValueS(DtsFields.SerialNumber);
            ToDoActions = oRecord.GetFieldValueS(DtsFields.ToDoActions);
        }

        public DtsRecord DtsRecAsset { get; private set; }
    }
}
