using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CensusCore;
using MqDBTools404;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A list of a project's records to show: the records of a stored query (tblSystemCustomQueries), the columns of a
    /// layout and the order of a sort (the query's default ones when none is given), at most TopN rows.
    /// </summary>
    public partial class DataListInfo
    {
        private readonly VNProject m_oProject;

        public DataListInfo(VNProject oProject, int iQueryID, int iLayoutID, int iSortID)
        {
            m_oProject = oProject;
            QueryID = iQueryID;
            DataRow oQuery = oProject.ExecuteQuery("SELECT [nDefaultLayout], [nDefaultSort] FROM [tblSystemCustomQueries] WHERE [nID] = ?", cenDataStoreType.cenDat, iQueryID).Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
            LayoutID = iLayoutID > 0 || oQuery == null ? iLayoutID : MqCenUtilsNET.MqCenUtils.IfNullL(oQuery[0]);
            SortID = iSortID > 0 || oQuery == null ? iSortID : MqCenUtilsNET.MqCenUtils.IfNullL(oQuery[1]);
            Layout = oProject.ListLayouts.Get(LayoutID) ?? new ListLayout();
            FieldColumnsTemplate = MqQueryEngine.FieldAliasTemplateEnum.Caption;
        }

        public int QueryID { get; private set; }
        public int LayoutID { get; private set; }
        public int SortID { get; private set; }
        public ListLayout Layout { get; private set; }
        public MqQueryEngine.FieldAliasTemplateEnum FieldColumnsTemplate { get; set; }
        public int TopN { get; set; }
        /// <summary>True adds to each row of a grid the URL of the record's page.</summary>
        public bool AddRecordURL { get; set; }

        /// <summary>The ORDER BY clause of the sort (rows of tblListSorts), or "".</summary>
        internal string OrderBy()
        {
            DataTable oRows = m_oProject.ExecuteQuery("SELECT [nFieldID], [bDescending] FROM [tblListSorts] WHERE [nSortID] = ? ORDER BY [nOrder]", cenDataStoreType.cenDat, SortID).Tables[0];
            var lstBy = new List<string>();
            foreach (DataRow oRow in oRows.Rows)
            {
                CMqField oField = m_oProject.MqProject.Fields.Item(Convert.ToInt32(oRow["nFieldID"]));
                if (oField != null)
                {
                    lstBy.Add("[" + oField.TableName + "].[" + oField.FieldName + "]" + (MqCenUtilsNET.MqCenUtils.IfNullL(oRow["bDescending"]) != 0 ? " DESC" : ""));
                }
            }
            return lstBy.Count == 0 ? "" : " ORDER BY " + string.Join(", ", lstBy);
        }

        /// <summary>The name of the field's column in the list's rows.</summary>
        internal string ColumnAlias(CMqField oField)
        {
            switch (FieldColumnsTemplate)
            {
                case MqQueryEngine.FieldAliasTemplateEnum.Name:
                    return oField.FieldName;
                case MqQueryEngine.FieldAliasTemplateEnum.ID:
                    return oField.FieldID.ToString();
                default:
                    return oField.Caption;
            }
        }
    }

    /// <summary>The query engine as the web app names it.</summary>
    public partial class MqQueryEngine : QueryEngine
    {
        /// <summary>What names a list's columns: the fields' captions, column names or IDs.</summary>
        public enum FieldAliasTemplateEnum
        {
            Caption = 1,
            Name = 2,
            ID = 3
        }

        public MqQueryEngine(MqCensusSessionCore oSession, VNProject oProject) : base(oSession, oProject)
        {
        }
    }

    /// <summary>The columns of a list: rows of the project's tblListLayouts.</summary>
    public class ListLayout
    {
        public ListLayout()
        {
            Columns = new List<ListLayoutColumn>();
        }

        public List<ListLayoutColumn> Columns { get; private set; }

        public int[] GetFieldIDs()
        {
            return Columns.Select(c => c.FieldID).ToArray();
        }
    }

    public class ListLayoutColumn
    {
        public enum AlignEnum
        {
            none,
            left,
            center,
            right
        }

        public int FieldID { get; set; }
        public string Title { get; set; }
        public int Width { get; set; }
        public AlignEnum Align { get; set; }
    }

    public class ListLayoutCollection
    {
        private readonly VNProject m_oProject;

        internal ListLayoutCollection(VNProject oProject)
        {
            m_oProject = oProject;
        }

        /// <summary>The layout, or null when the project has none with this ID. A column without a title shows the field's caption.</summary>
        public ListLayout Get(int iLayoutID)
        {
            DataTable oRows = m_oProject.ExecuteQuery("SELECT * FROM [tblListLayouts] WHERE [nLayoutID] = ? ORDER BY [nOrder]", cenDataStoreType.cenDat, iLayoutID).Tables[0];
            if (oRows.Rows.Count == 0)
            {
                return null;
            }
            var oLayout = new ListLayout();
            foreach (DataRow oRow in oRows.Rows)
            {
                var oColumn = new ListLayoutColumn
                {
                    FieldID = Convert.ToInt32(oRow["nFieldID"]),
                    Title = MqCenUtilsNET.MqCenUtils.IfNull(oRow["tTitle"]),
                    Width = MqCenUtilsNET.MqCenUtils.IfNullL(oRow["nWidth"]),
                    Align = (ListLayoutColumn.AlignEnum)MqCenUtilsNET.MqCenUtils.IfNullL(oRow["nAlign"])
                };
                CMqField oField = m_oProject.MqProject.Fields.Item(oColumn.FieldID);
                if (oColumn.Title == "" && oField != null)
                {
                    oColumn.Title = oField.Caption;
                }
                oLayout.Columns.Add(oColumn);
            }
            return oLayout;
        }
    }

    /// <summary>The data stores of a project by type.</summary>
    public class VNDataStoreCollection
    {
        private readonly VNProject m_oProject;

        internal VNDataStoreCollection(VNProject oProject)
        {
            m_oProject = oProject;
        }

        public VNDataStore Get(VNDataStore.DataStoreType eType)
        {
            return m_oProject.DataStore(eType);
        }
    }

    public partial class VNProject
    {
        public ListLayoutCollection ListLayouts
        {
            get { return new ListLayoutCollection(this); }
        }

        public VNDataStoreCollection VNDataStores
        {
            get { return new VNDataStoreCollection(this); }
        }

        /// <summary>The record ID field.</summary>
        public Field GetIDField()
        {
            return Fields.GetField(Asset.DtsFields.ID);
        }
    }

    public static class WebViewURL
    {
        /// <summary>
        /// The URL of the record's page in the census web: the public URL, then "&lt;project&gt;_Main/&lt;class ID&gt;/&lt;record ID&gt;"
        /// (a path only, as grids write it into their XML as it is).
        /// </summary>
        public static string GetBaseURLForDtsRecord(VNProject oProject, int iRecordID, int iClassID)
        {
            string sBase = oProject.Session.PublicURL();
            return sBase + (sBase.EndsWith("/") || sBase == "" ? "" : "/") + Uri.EscapeDataString(oProject.Name) + "_Main/" + iClassID + "/" + iRecordID;
        }
    }
}
