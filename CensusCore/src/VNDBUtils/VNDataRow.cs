using System.Data;

namespace VNDBUtils
{
    /// <summary>
    /// A row of a query result, read by column name; a missing column reads as "" (Get) or 0 (GetL).
    /// </summary>
    public class VNDataRow
    {
        public VNDataRow(DataRow oRow)
        {
            DataRow = oRow;
        }

        public DataRow DataRow { get; private set; }

        public string Get(string sColumn)
        {
            return Get(DataRow, sColumn);
        }

        public int GetL(string sColumn)
        {
            return GetL(DataRow, sColumn);
        }

        /// <summary>The row's value of the column as an int; 0 for DBNull or a missing column.</summary>
        public static int GetL(DataRow oRow, string sColumn)
        {
            return ColumnExists(oRow, sColumn) ? MqCenUtilsNET.MqCenUtils.IfNullL(oRow[sColumn]) : 0;
        }

        /// <summary>The row's value of the column as text; "" for DBNull or a missing column.</summary>
        public static string Get(DataRow oRow, string sColumn)
        {
            return ColumnExists(oRow, sColumn) ? MqCenUtilsNET.MqCenUtils.IfNull(oRow[sColumn]) : "";
        }

        public static bool ColumnExists(DataRow oRow, string sColumn)
        {
            return oRow != null && !string.IsNullOrEmpty(sColumn) && oRow.Table.Columns.Contains(sColumn);
        }
    }
}
