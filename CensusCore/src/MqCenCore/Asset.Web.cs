using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Request;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>The asset fields and rules of the web app's record API.</summary>
    public partial class Asset
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(5, "Asset_Location");
            /// <summary>The asset type by its name (the choices of the type field) or its ID.</summary>
            public static readonly DeclaredDtsField AssetTypeFull = new DeclaredDtsField(60, "AssetType");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(150, "Status");
            /// <summary>The ID of the user (a record of the users project) the asset is allocated to.</summary>
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(151, "Allocated_To_Person");
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(152, "LastAudit");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(153, "User_Confirmation");
            public static readonly DeclaredDtsField UIDAcceptAsset = new DeclaredDtsField(154, "UIDAcceptAsset");
            public static readonly DeclaredDtsField ToDoActions = new DeclaredDtsField(155, "ToDoActions");
            public static readonly DeclaredDtsField ActionOnAssignmentLimit = new DeclaredDtsField(156, "ActionOnAssignmentLimit");
            public static readonly DeclaredDtsField Send_For_Repair = new DeclaredDtsField(157, "Send_For_Repair");
            public static readonly DeclaredDtsField Track_As = new DeclaredDtsField(158, "Track_As");
            public static readonly DeclaredDtsField Location_Latitude = new DeclaredDtsField(159, "Location_Latitude");
            public static readonly DeclaredDtsField Location_Longitude = new DeclaredDtsField(160, "Location_Longitude");
            public static readonly DeclaredDtsField Primary_User = new DeclaredDtsField(161, "Primary_User");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(162, "Model");
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(163, "Manufacturer");
            /// <summary>The ID of the container asset the asset is in.</summary>
            public static readonly DeclaredDtsField Container = new DeclaredDtsField(164, "Container");
            public static readonly DeclaredDtsField Asset_Class_ID = new DeclaredDtsField(165, "Asset_Class_ID");
        }

        /// <summary>The value is the asset's Status; a new asset is checked in.</summary>
        public enum StatusLifeCycle
        {
            CheckedIn = 1,
            CheckedOut = 2,
            In_Repair = 3
        }

        /// <summary>True when the status is one of the life cycle's and not the asset's status already.</summary>
        public static bool IsValidNewStatus(int iNewStatus, StatusLifeCycle eOldStatus)
        {
            return Enum.IsDefined(typeof(StatusLifeCycle), iNewStatus) && iNewStatus != (int)eOldStatus;
        }

        /// <summary>The status trigger: an asset sent for repair is in repair; else one allocated to a person is checked out, and one allocated to nobody is checked in.</summary>
        internal static void ApplyStatusTrigger(FieldValueCollection oValues)
        {
            FieldValue oRepair = oValues.Get(DtsFields.Send_For_Repair);
            FieldValue oPerson = oValues.Get(DtsFields.Allocated_To_Person);
            if (oRepair != null && oRepair.ValueL == 1)
            {
                oValues.Add(DtsFields.Status, (int)StatusLifeCycle.In_Repair);
            }
            else if (oPerson != null)
            {
                oValues.Add(DtsFields.Status, (int)(oPerson.ValueL > 0 ? StatusLifeCycle.CheckedOut : StatusLifeCycle.CheckedIn));
            }
        }
    }

    /// <summary>Gives people assets by the allocation rule: a person holds one asset of a type.</summary>
    public class AssetAllocator
    {
        private readonly VNProject m_oProject;

        public AssetAllocator(VNProject oProject)
        {
            m_oProject = oProject;
        }

        /// <summary>
        /// The asset of the type that the person holds; else the first checked-in asset of the type that nobody holds,
        /// now allocated to the person; else, with bCreateIfNoneFree, a new asset of the type allocated to the person.
        /// Its ID, or 0 with the reason in sMessage.
        /// </summary>
        public int AssignBasedOnAllocationRule(int iAssetTypeID, int iUserID, bool bCreateIfNoneFree, out string sMessage)
        {
            sMessage = "";
            int iID = m_oProject.Records.FirstID("[AssetType] = ? AND [Allocated_To_Person] = ?", iAssetTypeID, iUserID);
            if (iID > 0)
            {
                sMessage = "The person holds asset " + iID + " of this type already.";
                return iID;
            }
            FieldValueCollection oValues = m_oProject.FieldValuesToSave();
            oValues.Add(Asset.DtsFields.Allocated_To_Person, iUserID);
            UpdatableDtsRecord.UpdateResults oResults;
            iID = m_oProject.Records.FirstID("[AssetType] = ? AND [Status] = ? AND IFNULL([Allocated_To_Person], 0) = 0", iAssetTypeID, (int)Asset.StatusLifeCycle.CheckedIn);
            if (iID > 0)
            {
                bool bDone = m_oProject.Records.GetRecord(iID).Update(oValues, true, true, out oResults);
                sMessage = oResults.Message;
                return bDone ? iID : 0;
            }
            if (!bCreateIfNoneFree)
            {
                sMessage = "No asset of type " + iAssetTypeID + " is free.";
                return 0;
            }
            Asset.ApplyStatusTrigger(oValues);
            iID = new AssetCreator(m_oProject).Create(iAssetTypeID, oValues, out oResults);
            sMessage = oResults.Message ?? "";
            return iID;
        }
    }

    /// <summary>The settings of adding assets: the fields whose values must be unique (setting ImportUniqueFields).</summary>
    public class AddAssetConfig
    {
        private readonly MqCensusSessionCore m_oSession;

        public AddAssetConfig(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        public string UniqueFields { get; private set; }

        public void Load()
        {
            UniqueFields = m_oSession.Settings.GetSettingValue(ConfigurationItemManager.Setting.ImportUniqueFields);
        }
    }

    /// <summary>Several new records that share values and differ in their unique fields.</summary>
    public class MultiDtsRecord
    {
        private readonly VNProject m_oProject;
        private readonly List<DtsFieldValue> m_lstCommon;
        private readonly int[] m_aUniqueFields;

        public MultiDtsRecord(VNProject oProject, List<DtsFieldValue> lstCommonValues, int[] aUniqueFields)
        {
            m_oProject = oProject;
            m_lstCommon = lstCommonValues;
            m_aUniqueFields = aUniqueFields ?? new int[0];
        }

        /// <summary>The shared values, with the unique fields set from one line: its tab-separated parts in the order of the fields.</summary>
        public FieldValueCollection GetFieldValues(string sUniqueValue)
        {
            FieldValueCollection oValues = m_oProject.FieldValuesToSave();
            oValues.Add(m_lstCommon);
            string[] aParts = sUniqueValue.Split('\t');
            for (int i = 0; i < m_aUniqueFields.Length && i < aParts.Length; i++)
            {
                oValues.Add(new FieldValue(m_aUniqueFields[i], aParts[i].Trim()));
            }
            return oValues;
        }
    }

    /// <summary>An asset that holds other assets (its Track_As is Container); each held asset names it in its Container field.</summary>
    public class Container
    {
        public enum Track_As_Options
        {
            Asset = 1,
            Container = 2
        }

        private readonly DtsRecord m_oRecord;

        public Container(DtsRecord oRecord)
        {
            m_oRecord = oRecord;
        }

        /// <summary>Puts in the container each asset that an item of the list (lines, or items separated by ";" or ",") names by serial number or tag.</summary>
        public void ConvertTextListToContainedRecords(string sList)
        {
            int[] aKeys = { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
            foreach (string sItem in (sList ?? "").Split(new[] { '\n', '\r', ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != ""))
            {
                DtsRecord oAsset = m_oRecord.Project.Records.GetRecordWithAnyKey(sItem, aKeys);
                if (oAsset == null)
                {
                    MqEventLog.LogWarning("Container " + m_oRecord.ID + ": no asset has the serial number or tag " + sItem);
                    continue;
                }
                oAsset.UpdateField(Asset.DtsFields.Container.ID, m_oRecord.ID);
            }
        }
    }

    /// <summary>Fields that every project's requests may carry.</summary>
    public class GlobalDtsRecord
    {
        public static partial class DtsFields
        {
            /// <summary>A list of items as text (one per line); not a column of the records.</summary>
            public static readonly DeclaredDtsField List_Text = new DeclaredDtsField(166, "List_Text");
        }
    }

    public static class ConfigConstants
    {
        /// <summary>What a lookup gives when it finds nothing (as ChoiceValueCollection.IDFromName does).</summary>
        public const int NotFoundAsMinus_5555 = -5555;
    }

    /// <summary>Reads records of the session's current project.</summary>
    public class MqIssueManager
    {
        private readonly MqCensusSessionCore m_oSession;

        public MqIssueManager(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>
        /// The record's values of the fields that sFieldIDs names (record information, "fieldID=value;…", whose values
        /// are not used), as record information; "" when the current project has no such record.
        /// </summary>
        public string GetInfo(long lRecordID, string sFieldIDs)
        {
            VNProject oProject = (VNProject)m_oSession.CurrentProject;
            DtsRecord oRecord = oProject.Records.GetRecord((int)lRecordID);
            int[] aIDs = sFieldIDs.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => MqCenUtilsNET.MqCenUtils.IfNullL(p.Split('=')[0])).ToArray();
            return oRecord == null ? "" : oRecord.GetFieldValues(aIDs).ToStringIDs();
        }
    }

    public partial class UserAccount
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(2, "tTitle");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(61, "ExternalID");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(82, "Email");
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(83, "LogonName");
            /// <summary>A student's school ID.</summary>
            public static readonly DeclaredDtsField Lunch_ID = new DeclaredDtsField(167, "Lunch_ID");
            public static readonly DeclaredDtsField Grade_Level = new DeclaredDtsField(168, "Grade_Level");
            public static readonly DeclaredDtsField DisplayPic = new DeclaredDtsField(169, "DisplayPic");
            public static readonly DeclaredDtsField NumberOfRepairs = new DeclaredDtsField(170, "NumberOfRepairs");
        }
    }

    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(171, "MailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(172, "MailSecret");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(173, "Scope");
        }
    }
}
