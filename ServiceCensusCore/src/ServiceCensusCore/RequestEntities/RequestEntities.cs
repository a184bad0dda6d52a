using System.Collections.Generic;
using Entities.Request;
using MqUtilsNET;

namespace ServiceCensusCore.RequestEntities
{
    /// <summary>The values of a new record (or of the items of a container: the list in field List_Text).</summary>
    public class DtsRecordAdd
    {
        public List<DtsFieldValue> FieldValues { get; set; }
    }

    /// <summary>
    /// Assets to add: the values they share, and the values that differ, one asset per line (each line's tab-separated
    /// parts go to the UniqueFields in order).
    /// </summary>
    public class AddAssetItems
    {
        public List<DtsFieldValue> CommonFieldVals { get; set; }
        public int[] UniqueFields { get; set; }
        public string UniqueFieldVals { get; set; }
    }

    /// <summary>Records of a project that a user acts on.</summary>
    public class DtsRecordBatchRequest
    {
        public string Project { get; set; }
        public int UserID { get; set; }
        public int[] RecordIDs { get; set; }
    }

    /// <summary>A list of a stored query; 0 takes the query's default layout or sort, the captions as column names, 500 rows.</summary>
    public class GetListRequest
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int SortID { get; set; }
        public int FieldTemplate { get; set; }
        public int MaxRecords { get; set; }

        public override string ToString()
        {
            return VNString.JSON_Serialize(this);
        }
    }

    /// <summary>A record to find by a key in some fields; LayoutID names the fields to give back.</summary>
    public class FindDtsRecordRequest
    {
        public string MatchKey { get; set; }
        public int[] SearchInFields { get; set; }
        public int LayoutID { get; set; }
    }

    /// <summary>
    /// Assets (serial numbers or tags) to check in (CheckOption 1), out (2) or send to repair (3); DoApply 1 applies it,
    /// AllowAssign 1 passes the assignment limit, AllocatedTo is the user a checked-out asset goes to.
    /// </summary>
    public class DTSAssetsRequest
    {
        public string Project { get; set; }
        public int UserID { get; set; }
        public int CheckOption { get; set; }
        public string[] Values { get; set; }
        public int DoApply { get; set; }
        public int AllowAssign { get; set; }
        public int AllocatedTo { get; set; }
    }

    /// <summary>Where a device (serial number or tag) is and who uses it.</summary>
    public class DeviceMonitorRequest
    {
        public string Device { get; set; }
        public string User { get; set; }
        public decimal LocationLatitude { get; set; }
        public decimal LocationLongitude { get; set; }
    }

    /// <summary>A search in fields of the project of a template, shown through a web view.</summary>
    public class GetDataRequest
    {
        public int ProjID { get; set; }
        public int ViewID { get; set; }
        public string Srch { get; set; }
        public int[] SrchFlds { get; set; }
    }
}
