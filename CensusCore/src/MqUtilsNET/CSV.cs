/*
 * Turns the text of a comma-separated file into a DataTable of string columns. CSVFileToDataSet
 * reads the whole file at once and passes it to ReadRecords, a character-by-character state
 * machine that yields one list of fields per record. The first list either names the columns or
 * becomes a row, and the table widens whenever a row has more fields than there are columns.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// Reads comma-separated files.
    /// </summary>
    public static class CSV
    {
        /// <summary>
        /// The file as a table of string columns. Fields may be quoted ("a, b", "say ""hi"""), and a quoted field
        /// may hold line breaks. With bFirstRowIsHeader the first row names the columns, otherwise they are
        /// Column1, Column2, ...; empty lines are skipped.
        /// </summary>
        public static DataTable CSVFileToDataSet(string sPath, bool bFirstRowIsHeader)
        {
            DataTable oTable = new DataTable(Path.GetFileNameWithoutExtension(sPath));
            bool bHeader = bFirstRowIsHeader;
            foreach (List<string> lstFields in ReadRecords(File.ReadAllText(sPath)))
            {
                if (bHeader)
                {
                    foreach (string sName in lstFields)
                    {
                        // A blank header name becomes "Column" plus its position, so the header
                        // "a,,c" gives a, Column2, c.
                        oTable.Columns.Add(sName.Trim() == "" ? "Column" + (oTable.Columns.Count + 1) : sName.Trim(), typeof(string));
                    }
                    bHeader = false;
                    continue;
                }
                // Extra fields add columns named by their position; in a shorter row the cells it
                // lacks stay DBNull.
                while (oTable.Columns.Count < lstFields.Count)
                {
                    oTable.Columns.Add("Column" + (oTable.Columns.Count + 1), typeof(string));
                }
                oTable.Rows.Add(lstFields.ToArray());
            }
            return oTable;
        }

        private static IEnumerable<List<string>> ReadRecords(string sText)
        {
            List<string> lstFields = new List<string>();
            StringBuilder sbField = new StringBuilder();
            // bQuoted means commas and line breaks are field text; bAny marks a record that has a
            // comma or quote, so a line such as "," or "" still yields a record.
            bool bQuoted = false, bAny = false;
            for (int i = 0; i < sText.Length; i++)
            {
                char c = sText[i];
                if (bQuoted)
                {
                    if (c != '"')
                    {
                        sbField.Append(c);
                    }
                    else if (i + 1 < sText.Length && sText[i + 1] == '"')
                    {
                        // A doubled quote inside quotes is one literal quote, and i skips past the
                        // second.
                        sbField.Append(sText[++i]);
                    }
                    else
                    {
                        // Text after a closing quote joins the same field, so "ab"c reads abc.
                        bQuoted = false;
                    }
                }
                else if (c == '"')
                {
                    bQuoted = bAny = true;
                }
                else if (c == ',')
                {
                    lstFields.Add(sbField.ToString());
                    sbField.Clear();
                    bAny = true;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < sText.Length && sText[i + 1] == '\n')
                    {
                        i++;
                    }
                    // Empty lines yield nothing.
                    if (bAny || sbField.Length > 0)
                    {
                        lstFields.Add(sbField.ToString());
                        yield return lstFields;
                    }
                    lstFields = new List<string>();
                    sbField.Clear();
                    bAny = false;
                }
                else
                {
                    sbField.Append(c);
                }
            }
            // The last record needs no line break; an unclosed quote keeps everything to the end
            // in the final field.
            if (bAny || sbField.Length > 0)
            {
                lstFields.Add(sbField.ToString());
                yield return lstFields;
            }
        }
    }
}
