// Stand-in for the third-party VM.xPort DS2XL exporter: writes a DataSet as CSV or SpreadsheetML 2003 XML.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace VM.xPort
{
    public enum xpOutputFormat
    {
        CSV,
        Excel2003Xml
    }

    public class DS2XL
    {
        private const string SS = "urn:schemas-microsoft-com:office:spreadsheet";

        public Stream ExportToStream(DataSet ds, xpOutputFormat format, bool includeHeaders)
        {
            MemoryStream ms = new MemoryStream();
            Encoding enc = new UTF8Encoding(false);
            if (format == xpOutputFormat.Excel2003Xml)
            {
                using (XmlWriter xw = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = enc, Indent = true, CloseOutput = false }))
                {
                    WriteWorkbook(xw, ds, includeHeaders);
                }
            }
            else
            {
                using (StreamWriter sw = new StreamWriter(ms, enc, 4096, true))
                {
                    DataTable dt = ds.Tables.Count > 0 ? ds.Tables[0] : null;
                    if (dt != null)
                        WriteCsv(sw, dt, includeHeaders);
                }
            }
            ms.Position = 0;
            return ms;
        }

        private static void WriteCsv(TextWriter tw, DataTable dt, bool includeHeaders)
        {
            if (includeHeaders)
                tw.Write(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => CsvField(c.ColumnName))) + "\r\n");
            foreach (DataRow r in dt.Rows)
                tw.Write(string.Join(",", r.ItemArray.Select(o => CsvField(Text(o)))) + "\r\n");
        }

        private static string CsvField(string s)
        {
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private static void WriteWorkbook(XmlWriter xw, DataSet ds, bool includeHeaders)
        {
            xw.WriteStartDocument();
            xw.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
            xw.WriteStartElement("", "Workbook", SS);
            xw.WriteAttributeString("xmlns", "ss", null, SS);
            foreach (DataTable dt in ds.Tables)
            {
                xw.WriteStartElement("", "Worksheet", SS);
                xw.WriteAttributeString("ss", "Name", SS, SheetName(dt.TableName));
                xw.WriteStartElement("", "Table", SS);
                if (includeHeaders)
                {
                    xw.WriteStartElement("", "Row", SS);
                    foreach (DataColumn c in dt.Columns)
                        WriteCell(xw, "String", c.ColumnName);
                    xw.WriteEndElement();
                }
                foreach (DataRow r in dt.Rows)
                {
                    xw.WriteStartElement("", "Row", SS);
                    foreach (object o in r.ItemArray)
                        WriteCell(xw, IsNumber(o) ? "Number" : "String", Text(o));
                    xw.WriteEndElement();
                }
                xw.WriteEndElement();
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
            xw.WriteEndDocument();
        }

        private static void WriteCell(XmlWriter xw, string sType, string sValue)
        {
            xw.WriteStartElement("", "Cell", SS);
            xw.WriteStartElement("", "Data", SS);
            xw.WriteAttributeString("ss", "Type", SS, sType);
            xw.WriteString(sValue);
            xw.WriteEndElement();
            xw.WriteEndElement();
        }

        // Excel refuses sheet names longer than 31 characters or holding : \ / ? * [ ]
        private static string SheetName(string s)
        {
            string sName = new string(s.Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? '_' : ch).ToArray());
            return sName.Length > 31 ? sName.Substring(0, 31) : sName;
        }

        private static bool IsNumber(object o)
        {
            return o is byte || o is sbyte || o is short || o is ushort || o is int || o is uint
                || o is long || o is ulong || o is float || o is double || o is decimal;
        }

        private static string Text(object o)
        {
            return o == null || o == DBNull.Value ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }
    }
}
