using System.Data;

namespace MqUtilsNET
{
    /// <summary>
    /// Extension methods for System.Data tables and rows.
    /// </summary>
    public static class DataExtensions
    {
        /// <summary>Trims the spaces around every string value of the table.</summary>
        public static void TrimAllValues(this DataTable oTable)
        {
            foreach (DataRow oRow in oTable.Rows)
            {
                foreach (DataColumn oColumn in oTable.Columns)
                {
                    string sValue = oRow[oColumn] as string;
                    if (sValue != null && !oColumn.ReadOnly)
                    {
                        oRow[oColumn] = sValue.Trim();
                    }
                }
            }
        }

        /// <summary>The row's value of the column as text; "" for DBNull or a missing column.</summary>
        public static string Get(this DataRow oRow, string sColumn)
        {
            return VNDBUtils.VNDataRow.Get(oRow, sColumn);
        }
    }
}
