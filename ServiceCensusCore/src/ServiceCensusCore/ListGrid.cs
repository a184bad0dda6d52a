/*
 * Turns a project's records into an XML grid document. Its head has one column per layout column,
 * with a record-ID column in front and an optional link column at the end. One row per record
 * follows, with cells in the same order. GetXMLList fetches the records for a DataListInfo and
 * combines the two parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using MqCenCore;
using VNDBUtils;
using ServiceCensusCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    public class ListGrid
    {
        private VNProject _project;
        /// <summary>
        /// Column ids of the leading record-ID column and the trailing link column.
        /// </summary>
        const string COL_ID_REC_ID = "RECID";
        const string COL_ID_URL_LINK = "LINK";
        private string _fieldIDCaption;

        /// <summary>
        /// Sort codes written into each column's sort attribute.
        /// </summary>
        private class SortTypes
        {
            public const string STRING = "str";
            public const string INT = "int";
            public const string DATE = "date";
            public const string NA = "na";
        }

        public ListGrid(VNProject project)
        {
            _project = project;
            // Caption of the project's ID field, the column name used to read each row's record
            // ID.
            _fieldIDCaption = project.GetIDField().Caption;
        }

        /// <summary>
        /// Returns an empty string when fetching or building fails; the error is only logged.
        /// </summary>
        public string GetXMLList(DataListInfo listInfo)
        {
            string gridXml = "";
            try {
                DataTable table = _project.Records.Get(listInfo);
                gridXml = GetXMLData(table, GetColumnsSchema(listInfo), listInfo);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return gridXml;

        }

        /// <summary>
        /// Each row starts with the record ID as the row id and first cell, then one encoded cell
        /// per table column, then the record URL if requested. For asset projects, the first
        /// non-zero value under the layout's asset class column goes into that URL. Exceptions are
        /// logged and rethrown.
        /// </summary>
        public string GetXMLData(DataTable table, string columnsSchema, DataListInfo listInfo)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<rows>");
            if (!string.IsNullOrEmpty(columnsSchema)) { sb.AppendLine(columnsSchema); }

            try
            {
                foreach (DataRow row in table.Rows)
                {
                    int id = VNDataRow.GetL(row, _fieldIDCaption);
                    int classID = 0;
                    sb.AppendFormat("<row id='{0}'>\n", id);
                    int gridColumnIndex = 0;
                    sb.AppendFormat("<cell>{0}</cell>\n", id);
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        sb.AppendFormat("<cell>{0}</cell>\n", VNString.EncodeXMLValueForDataGrid(VNDataRow.Get(row, col.ColumnName)));
                        // Assumes the table columns line up one to one with the layout columns; an
                        // extra table column overruns the layout, and GetXMLList then gives no list.
                        if (classID == 0 && _project.TemplateID == VNProject.ProjTemplate.Assets && listInfo.Layout.Columns[gridColumnIndex].FieldID == Asset.DtsFields.Asset_Class_ID.ID) {
                            classID = VNDataRow.GetL(row, col.ColumnName);
                        }
                        gridColumnIndex++;
                    }
                    // The link cell matches the LINK column that GetColumnsSchema adds under the
                    // same flag.
                    if (listInfo.AddRecordURL) {
                        sb.AppendFormat("<cell>{0}</cell>\n", WebViewURL.GetBaseURLForDtsRecord(_project, id, classID));
                    }
                    sb.AppendLine("</row>");
                }
            }catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
            sb.AppendLine("</rows>");
            MqEventLog.LogInformation("List created has " + table.Rows.Count + " rows. Table:" + table.TableName, MqEventLog.EventLogLevel.Information);
            return sb.ToString();
        }

        /// <summary>
        /// The head must list columns in the order GetXMLData writes cells: RECID first, then the
        /// layout columns, then LINK. RECID and LINK get width 0 and no alignment. On error,
        /// whatever part of the head was built so far is returned.
        /// </summary>
        public string GetColumnsSchema(DataListInfo listInfo)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("<head>");
                sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", COL_ID_REC_ID, ListLayoutColumn.AlignEnum.none, 0, SortTypes.INT, COL_ID_REC_ID);
                foreach(ListLayoutColumn col in listInfo.Layout.Columns)
                {
                    // The column id is the layout's field ID, and the sort code comes from that
                    // field's data type.
                    sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", col.Title, col.Align, col.Width, GetColumnSort(col), col.FieldID);
                }
                if(listInfo.AddRecordURL) {
                    sb.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", COL_ID_URL_LINK, ListLayoutColumn.AlignEnum.none, 0, SortTypes.STRING, COL_ID_URL_LINK);
                }

                // Column widths are read as percentages.
                sb.AppendLine("<settings><colwidth>%</colwidth></settings>");
                sb.AppendLine("</head>");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return sb.ToString();

    }

        /// <summary>
        /// Maps a field's data type to a sort code: Int, Number and Boolean sort as int, and Date,
        /// DateTime and Time sort as date. Any other type, or a field ID not found in the project,
        /// sorts as string.
        /// </summary>
        private string GetColumnSort(ListLayoutColumn col)
        {
            string sort = SortTypes.STRING;
            Field field = _project.Fields.GetField(col.FieldID);
            if (field!=null) {
                switch (field.DataType)
                {
                    case DataType.Int:
                    case DataType.Number:
                    case DataType.Boolean:
                        sort = SortTypes.INT;
                        break;
                    case DataType.Date:
                    case DataType.DateTime:
                    case DataType.Time:
                        sort = SortTypes.DATE;
                        break;
                    default:
                        break;
                }
            }
            return sort;
        }
    }
}
