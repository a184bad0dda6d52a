// Stand-in for the ExcelDataReader.DataSet package (not served here): AsDataSet reads every sheet of an
// IExcelDataReader into a DataTable of object columns, the first row naming the columns when UseHeaderRow is set.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>Every sheet from the first one (the reader is reset first), one table each, named after the sheet.</summary>
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            DataSet oDataSet = new DataSet();
            self.Reset();
            do
            {
                ExcelDataTableConfiguration oConf = configuration?.ConfigureDataTable?.Invoke(self) ?? new ExcelDataTableConfiguration();
                oDataSet.Tables.Add(ReadSheet(self, oConf.UseHeaderRow));
            }
            while (self.NextResult());
            return oDataSet;
        }

        private static DataTable ReadSheet(IExcelDataReader oReader, bool bHeaderRow)
        {
            DataTable oTable = new DataTable(oReader.Name);
            while (oReader.Read())
            {
                if (bHeaderRow)
                {
                    for (int i = 0; i < oReader.FieldCount; i++)
                        AddColumn(oTable, Convert.ToString(oReader.GetValue(i)));
                    bHeaderRow = false;
                    continue;
                }
                while (oTable.Columns.Count < oReader.FieldCount)
                    AddColumn(oTable, null);
                object[] arrValues = new object[oTable.Columns.Count];
                for (int i = 0; i < arrValues.Length; i++)
                    arrValues[i] = (i < oReader.FieldCount ? oReader.GetValue(i) : null) ?? DBNull.Value;
                oTable.Rows.Add(arrValues);
            }
            return oTable;
        }

        // An empty header becomes "Column<n>" (n from 0, its position); a name already taken gets "_1", "_2", ...
        private static void AddColumn(DataTable oTable, string sName)
        {
            if (string.IsNullOrEmpty(sName))
                sName = "Column" + oTable.Columns.Count;
            string sUnique = sName;
            for (int n = 1; oTable.Columns.Contains(sUnique); n++)
                sUnique = sName + "_" + n;
            oTable.Columns.Add(sUnique, typeof(object));
        }
    }
}
